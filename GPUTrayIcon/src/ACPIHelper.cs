/*
 * Reads and sets fan and BIOS overclock states through native calls exported by WMIProc.dll. Each
 * public method opens the ACPI device and turns a four-letter method name into an int with
 * ParserMethodStr. It then passes a selector argument and reads flags from the single returned
 * int. Bit 16 marks support, and bit 19 or bit 0 carries the state. Failures come back as a false
 * return, not as exceptions, and set_gpu_fan_full_speed reads the current state through
 * gpu_fan_speed_status before it writes.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
// WMIProc.DLL definition

namespace GPUTrayIcon
{
    /// <summary>
    /// No device handle is stored, so every public method initializes the device again.
    /// </summary>
    public class ACPIHelper
    {
        [DllImport(@"WMIProc.dll")]
        static extern bool InitializeATKACPIDevice();
        [DllImport(@"WMIProc.dll")]
        static extern bool UninitializeATKACPIDevice();
        [DllImport(@"WMIProc.dll")]
        static extern bool One_Method_INT(int szMethod, int iArg, int[] pulReturnValue);
        [DllImport(@"WMIProc.dll")]
        static extern bool Two_WMIMethod_INT(int szMethod, int iArg0, int iArg1, int[] pulReturnValue);

        /// <summary>
        /// Packs the name's bytes into one int by writing them as hex digits in order. For example,
        /// "STSD" gives bytes 53 54 53 44, so the text "53545344" parses to 0x53545344. A name
        /// longer than four bytes overflows int.Parse and throws, and an empty name throws a
        /// FormatException.
        /// </summary>
        static int ParserMethodStr(string szMethod)
        {
            byte[] dataBytes = System.Text.Encoding.Default.GetBytes(szMethod);
            string result = "";
            foreach (byte b in dataBytes)
            {
                result += string.Format("{0:X2}", b);
            }
            return int.Parse(result, System.Globalization.NumberStyles.HexNumber);
        }

        static bool getBit(int num, int pos)
        {
            // Callers only test positions 0, 16 and 19, where the mask is positive and the > 0
            // check matches a set bit.
            int flag = 1 << pos;
            if ((num & flag) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static bool gpu_fan_speed_status(out bool isFullOn)
        {
            bool success = false;
            // Assigned before the try so the out value is defined on every path, including a
            // caught exception.
            isFullOn = false;
            try
            {
                if (InitializeATKACPIDevice())
                {
                    int[] retVal = new int[1];
                    // 0x00110014 = STSD(gpu,on/off)
                    One_Method_INT(ParserMethodStr("STSD"), 0x00110014, retVal);

                    bool isSupported = getBit(retVal[0], 16);
                    if (isSupported)
                    {
                        isFullOn = getBit(retVal[0], 19);
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter<ACPIHelper>.log_error(e.Message, e.HResult, "gpu_fan_speed_status");
            }
            return success;
        }
        /// <summary>
        /// fanSpeed keeps int.MinValue unless the device opens and bit 16 is set, so callers can
        /// tell there was no reading.
        /// </summary>
        public static bool get_gpu_fan_speed(out int fanSpeed)
        {
            fanSpeed = int.MinValue;
            bool success = false;
            try
            {
                if (InitializeATKACPIDevice())
                {
                    int[] retVal = new int[1];
                    // 0x00110014 = STSD
                    One_Method_INT(ParserMethodStr("STSD"), 0x00110014, retVal);

                    bool isSupported = getBit(retVal[0], 16);
                    if (isSupported)
                    {
                        fanSpeed = 0;
                        int mask = (int)Math.Pow(2, 16);
                        int mask2 = (int)Math.Pow(2, 19);
                        // Clears only the support bit (16) and the full-speed bit (19), and every
                        // other bit is kept as the speed. For example, 0x00090032 becomes 0x32,
                        // which is 50.
                        fanSpeed = retVal[0] & ~mask;
                        fanSpeed = fanSpeed & ~mask2;
                        success = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Exceptions are swallowed without logging, so on failure the caller only sees false
            // and int.MinValue.
            return success;
        }
        public static bool get_cpu_fan_speed(out int fanSpeed)
        {
            fanSpeed = int.MinValue;
            bool success = false;
            try
            {
                if (InitializeATKACPIDevice())
                {
                    int[] retVal = new int[1];
                    // Decoding matches get_gpu_fan_speed, but this call passes selector
                    // 0x00110013.
                    One_Method_INT(ParserMethodStr("STSD"), 0x00110013, retVal);

                    bool isSupported = getBit(retVal[0], 16);
                    if (isSupported)
                    {
                        fanSpeed = 0;
                        int mask = (int)Math.Pow(2, 16);
                        int mask2 = (int)Math.Pow(2, 19);
                        fanSpeed = retVal[0] & ~mask;
                        fanSpeed = fanSpeed & ~mask2;
                        success = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return success;
        }
        public static bool get_bios_overlock(out bool enable)
        {
            bool success = false;
            enable = false;
            try
            {

                if (InitializeATKACPIDevice())
                {
                    int[] retVal = new int[1];
                    // 0x00090014 = GPU_OCTABLE
                    One_Method_INT(ParserMethodStr("STSD"), 0x00090014, retVal);
                    // Bit 16 marks support here too, and bit 0 alone is read as the enable flag.
                    bool isSupported = getBit(retVal[0], 16);
                    if (isSupported)
                    {
                        // 如果发现支持bios的超频功能
                        enable = getBit(retVal[0], 0);
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter<ACPIHelper>.log_error(e.Message, e.HResult, "get_bios_overlock");
            }
            return success;
        }

        public static bool set_gpu_fan_full_speed( bool isFullSpeedOn)
        {
            bool success = false;
            bool isGPUFanSpeedOn = false;
            // If the current state can't be read, nothing is written and the method returns false.
            if(!gpu_fan_speed_status(out isGPUFanSpeedOn))
            {
                LogWriter< ACPIHelper>.log_info("gpu_fan_speed_status failed", "set_gpu_fan_full_speed");
                return success;
            }
            // No write happens when the fan is already in the requested state, and this still
            // counts as success.
            if(isGPUFanSpeedOn == isFullSpeedOn)
            {
                LogWriter< ACPIHelper>.log_info("isGPUFanSpeedOn == isOn,return true", "set_gpu_fan_full_speed");
                return true;
            }

            try
            {
                if (InitializeATKACPIDevice())
                {
                    int[] retVal = new int[1];
                    // 0x00110014 = GPU fan keys
                    int fanSpeed = isFullSpeedOn ? 1 : 0;
                    // Uses the same selector as the STSD read and passes 1 for full speed or 0 for
                    // off.
                    bool isCalled = Two_WMIMethod_INT(ParserMethodStr("SVED"), 0x00110014, fanSpeed, retVal);
                    if (isCalled)
                    {
                        // Success needs a true return from the native call and a 1 in retVal[0].
                        // Any other value is logged, and the method returns false.
                        if (retVal[0] == 1)
                        {
                            LogWriter<ACPIHelper>.log_info("Two_WMIMethod_INT true", "set_gpu_fan_full_speed");
                            success = true;
                        }
                        else
                        {
                            LogWriter<ACPIHelper>.log_info("Two_WMIMethod_INT failed", "set_gpu_fan_full_speed");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter<ACPIHelper>.log_error(e.Message, e.HResult, "set_gpu_fan_full_speed");
            }
            return success;
        }

    }
}
