/*
 * Checks how DPIHelper.get_current_dpi picks the screen DPI from three values under Control
 * Panel\Desktop. It uses LogPixels when Win8DpiScaling is 1 and a DPI chosen by DesktopDPIOverride
 * when it is 0. With none of the values set, it gives false and 96.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace GPUTrayIcon.Tests
{
    /// <summary>
    /// Writes HKCU\Control Panel\Desktop in Mono's registry, as DPIHelper reads it, and puts the
    /// values that were there back afterwards.
    /// </summary>
    public class DPIHelperTests : IDisposable
    {
        static readonly string[] ValueNames = { "Win8DpiScaling", "LogPixels", "DesktopDPIOverride" };
        readonly object[] _savedValues = new object[ValueNames.Length];

        /// <summary>
        /// The constructor keeps each value and then deletes it, so every test starts with none of
        /// the three; DeleteValue with false ignores a name that is missing.
        /// </summary>
        public DPIHelperTests()
        {
            using (RegistryKey desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
            {
                for (int i = 0; i < ValueNames.Length; i++)
                {
                    _savedValues[i] = desktop.GetValue(ValueNames[i]);
                    desktop.DeleteValue(ValueNames[i], false);
                }
            }
        }

        public void Dispose()
        {
            using (RegistryKey desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
            {
                for (int i = 0; i < ValueNames.Length; i++)
                {
                    // GetValue gave null for a name that was absent, so that name is deleted again
                    // instead of being written back.
                    if (_savedValues[i] == null)
                        desktop.DeleteValue(ValueNames[i], false);
                    else
                        desktop.SetValue(ValueNames[i], _savedValues[i]);
                }
            }
        }

        /// <summary>
        /// Takes name and value pairs in turn, such as "LogPixels", 120; int values are written as
        /// DWORD values.
        /// </summary>
        static void set_values(params object[] namesAndValues)
        {
            using (RegistryKey desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    desktop.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        [Fact]
        public void Win8DpiScaling_on_takes_LogPixels()
        {
            // DesktopDPIOverride 2 would give 144, so reading 120 shows that LogPixels wins when
            // Win8DpiScaling is 1.
            set_values("Win8DpiScaling", 1, "LogPixels", 120, "DesktopDPIOverride", 2);
            int dpi;
            Assert.True(DPIHelper.get_current_dpi(out dpi));
            Assert.Equal(120, dpi);
        }

        [Theory]
        [InlineData(0, 96)]
        [InlineData(1, 120)]
        [InlineData(2, 144)]
        public void Otherwise_DesktopDPIOverride_picks_the_dpi(int desktopDPIOverride, int expectedDpi)
        {
            // LogPixels 192 is ignored here, and each step of DesktopDPIOverride adds 24 to 96.
            set_values("Win8DpiScaling", 0, "LogPixels", 192, "DesktopDPIOverride", desktopDPIOverride);
            int dpi;
            Assert.True(DPIHelper.get_current_dpi(out dpi));
            Assert.Equal(expectedDpi, dpi);
        }

        [Fact]
        public void No_values_give_false_and_96()
        {
            int dpi;
            // With no values the call fails but still hands back 96.
            Assert.False(DPIHelper.get_current_dpi(out dpi));
            Assert.Equal(96, dpi);
        }
    }
}
