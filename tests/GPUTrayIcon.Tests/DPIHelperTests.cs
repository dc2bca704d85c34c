using System;
using Microsoft.Win32;
using Xunit;

namespace GPUTrayIcon.Tests
{
    /// <summary>
    /// Writes HKCU\Control Panel\Desktop in Mono's registry, as DPIHelper reads it.
    /// </summary>
    public class DPIHelperTests : IDisposable
    {
        static readonly string[] ValueNames = { "Win8DpiScaling", "LogPixels", "DesktopDPIOverride" };

        public DPIHelperTests()
        {
            delete_values();
        }

        public void Dispose()
        {
            delete_values();
        }

        static void delete_values()
        {
            using (RegistryKey desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
            {
                foreach (string name in ValueNames)
                {
                    desktop.DeleteValue(name, false);
                }
            }
        }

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
            set_values("Win8DpiScaling", 0, "LogPixels", 192, "DesktopDPIOverride", desktopDPIOverride);
            int dpi;
            Assert.True(DPIHelper.get_current_dpi(out dpi));
            Assert.Equal(expectedDpi, dpi);
        }

        [Fact]
        public void No_values_give_false_and_96()
        {
            int dpi;
            Assert.False(DPIHelper.get_current_dpi(out dpi));
            Assert.Equal(96, dpi);
        }
    }
}
