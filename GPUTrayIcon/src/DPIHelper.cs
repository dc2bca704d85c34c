/*
 * Works out the current user's logical DPI from values under HKCU\Control Panel\Desktop.
 * get_current_dpi first asks IsWin8DPIScalling whether Win8DpiScaling equals 1. If it does, the
 * result is LogPixels from GetLogPixels; otherwise DesktopDPIOverride from IsDesktopDPIOverride is
 * mapped onto 96, 120 or 144. Each reader opens the hive in the 64-bit registry view on a 64-bit
 * OS and reads one value, with the string "failed" as the missing-value default. Its bool says
 * whether the value existed, and the number comes back through the out parameter. The methods keep
 * no shared state, so they can be called in any order.
 */
using System;

using System.Windows;
using System.Windows.Forms;

namespace GPUTrayIcon
{
    /// <summary>
    /// Provides DPI helper functions.
    /// </summary>
    public class DPIHelper
    {
        /// <summary>
        /// Gets current Logical Pixels Per Inch.
        /// </summary>
        /// <param name="dpi">If bool return true, dpi will be a valid number.</param>
        /// <returns>If get current LogPixels value successfully.</returns>
        public static bool get_current_dpi(out int dpi)
        {
            // dpi holds 96 before any read, so every false return still leaves a usable value in
            // the out parameter.
            int Win7Default_DpiValue = 96;
            dpi = Win7Default_DpiValue;

            bool return_value = false;

            bool Win8DPIScalling = false;
            // A failed read of Win8DpiScaling ends the method at once, returning false with dpi
            // still 96; neither of the other values is consulted.
            if (false == IsWin8DPIScalling(out Win8DPIScalling))
            {
                LogWriter<DPIHelper>.log_info("IsWin8DPIScalling failed","get_current_dpi");
                return return_value;
            }

            // Win8DpiScaling of 1 selects LogPixels; a read failure there logs and returns false
            // with dpi left at 96.
            if (Win8DPIScalling)
            {
                int LogPixels = Win7Default_DpiValue;
                if(false == GetLogPixels(out LogPixels))
                {
                    LogWriter<DPIHelper>.log_info("GetLogPixels failed", "get_current_dpi");
                }
                else
                {
                    LogWriter<DPIHelper>.log_info(string.Format("Current LogPixel : {0}", LogPixels),"get_current_dpi");

                    // Whatever GetLogPixels passed out is taken as is, with no range check.
                    dpi = LogPixels;
                    return_value = true;
                }
            }
            else
            {
                // int.MinValue here means a value that exists but does not parse ends in the
                // default case below.
                int DesktopDPIOverride = int.MinValue;
                if (false == IsDesktopDPIOverride(out DesktopDPIOverride))
                {
                    LogWriter<DPIHelper>.log_info("IsDesktopDPIOverride failed", "get_current_dpi");
                }
                else
                {
                    LogWriter<DPIHelper>.log_info(string.Format("Current DesktopDPIOverride : {0}", DesktopDPIOverride), "get_current_dpi");


                    // Maps the override step to a DPI: 0 gives 96, 1 gives 120, 2 gives 144.
                    // Example: DesktopDPIOverride 1 returns true with dpi 120.
                    switch (DesktopDPIOverride)
                    {
                        case 0:
                            dpi = 96;
                            return_value = true;
                            break;
                        case 1:
                            dpi = 120;
                            return_value = true;
                            break;
                        case 2:
                            dpi = 144;
                            return_value = true;
                            break;
                        // Any other value returns false with dpi still 96, including negative ones
                        // and int.MinValue from an unparsable string.
                        default:
                            break;
                    }
                }
            }

            return return_value;
        }

        /// <summary>
        /// Reads the DesktopDPIOverride setting of the current user.
        /// </summary>
        public static bool IsDesktopDPIOverride(out int desktopOverriding)
        {
            bool return_value = false;
            // int.MinValue marks that no number was read; it stays there when the key or value is
            // missing or the value does not parse.
            desktopOverriding = int.MinValue;

            Microsoft.Win32.RegistryKey baseKey = null;

            // Picks the 64-bit registry view on a 64-bit OS whatever the bitness of this process,
            // and the 32-bit view otherwise.
            if (Environment.Is64BitOperatingSystem)
            {
                baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32);
            }

            Microsoft.Win32.RegistryKey desktopKey = baseKey.OpenSubKey(@"Control Panel\Desktop", false);

            // Without the Desktop key the method returns false before the try, so the finally
            // block has nothing to close.
            if (desktopKey == null)
            {
                return return_value;
            }

            int tempDesktopOverriding = int.MinValue;

            try
            {
                // The "failed" default stands for a missing value. GetValue returns a boxed int
                // for a DWORD, so ToString gives its decimal form. A stored value that is
                // literally "failed" counts as missing too.
                string keyValue = desktopKey.GetValue("DesktopDPIOverride", "failed").ToString();
                if (keyValue != "failed")
                {
                    if (int.TryParse(keyValue, out tempDesktopOverriding))
                    {
                        desktopOverriding = tempDesktopOverriding;
                    }

                    // Returns true whenever the value exists, even if it did not parse, so callers
                    // must check the number as well as the bool.
                    return_value = true;
                }
            }
            catch
            {
            }
            finally
            {
                // Closes the subkey on every path after it was opened, including when reading
                // throws and the empty catch swallows the exception.
                if (desktopKey != null)
                {
                    desktopKey.Close();
                    desktopKey = null;
                }
            }

            return return_value;
        }

        /// <summary>
        /// Gets if Win8DpiScaling is enabled. - 0 is disabled, 1 is enabled.
        /// </summary>
        public static bool IsWin8DPIScalling(out bool win8DPIScalling)
        {
            bool return_value = false;
            win8DPIScalling = false;

            Microsoft.Win32.RegistryKey baseKey = null;

            if (Environment.Is64BitOperatingSystem)
            {
                baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32);
            }

            Microsoft.Win32.RegistryKey desktopKey = baseKey.OpenSubKey(@"Control Panel\Desktop", false);

            if (desktopKey == null)
            {
                return return_value;
            }

            int DWORD_Win8DPI = 0;

            try
            {
                string keyValue = desktopKey.GetValue("Win8DpiScaling", "failed").ToString();
                if (keyValue != "failed")
                {
                    // A non-numeric value leaves DWORD_Win8DPI at 0 and so reports scaling as off,
                    // yet the method still returns true.
                    int.TryParse(keyValue, out DWORD_Win8DPI);
                    // Only exactly 1 counts as enabled; 0, 2 or any other number gives false.
                    win8DPIScalling = (DWORD_Win8DPI == 1);
                    return_value = true;
                }
            }
            catch
            {
            }
            finally
            {
                if (desktopKey != null)
                {
                    desktopKey.Close();
                    desktopKey = null;
                }
            }

            return return_value;
        }

        /// <summary>
        /// Gets LogPixels.
        /// </summary>
        public static bool GetLogPixels(out int logPixels)
        {
            bool return_value = false;
            logPixels = 96;

            Microsoft.Win32.RegistryKey baseKey = null;

            if (Environment.Is64BitOperatingSystem)
            {
                baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32);
            }

            Microsoft.Win32.RegistryKey desktopKey = baseKey.OpenSubKey(@"Control Panel\Desktop", false);

            if (desktopKey == null)
            {
                return return_value;
            }

            try
            {
                string keyValue = desktopKey.GetValue("LogPixels", "failed").ToString();
                if (keyValue != "failed")
                {
                    // On a failed parse int.TryParse writes 0 into logPixels, replacing the 96
                    // default, and the method still returns true.
                    int.TryParse(keyValue, out logPixels);
                    return_value = true;
                }
            }
            catch
            {
            }
            finally
            {
                if (desktopKey != null)
                {
                    desktopKey.Close();
                    desktopKey = null;
                }
            }

            return return_value;
        }

    }
}
