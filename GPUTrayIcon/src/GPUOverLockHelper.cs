using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using NavpiWrapper;

namespace GPUTrayIcon
{
    /// <summary>
    /// Sets the GPU and memory clocks through the GPU provider, as offsets above the board's
    /// defaults. Each set returns true when the clocks were set and logs its failures.
    /// </summary>
    public class GPUOverLockHelper
    {
        /// <summary>
        /// The overclock configuration that the installer demands lies in a Data folder beside
        /// the program: GPUOverClockConfig.xml, or the same XML encrypted with SecurityHelper as
        /// GPUOverClockConfig.txt. The .xml is used when both are there.
        /// </summary>
        static readonly string _dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        static readonly string _settingXml = Path.Combine(_dataFolder, "GPUOverClockConfig.xml");
        static readonly string _settingTxt = Path.Combine(_dataFolder, "GPUOverClockConfig.txt");

        /// <summary>
        /// When the clocks were last set; MinValue until then.
        /// </summary>
        public static DateTime LastSettingOverClockTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Target clocks: each offset is the target less the board's default.
        /// </summary>
        public static bool set_overlock(int gpuClock, int memoryClock)
        {
            GPUDefaultData defaultData;
            if (!read_default_data(out defaultData))
            {
                return false;
            }
            return set_clock_offsets(gpuClock - defaultData.DefaultBoostClock, memoryClock - defaultData.DefaultMemoryClock);
        }

        /// <summary>
        /// The GPU clock only; the memory clock stays at its default.
        /// </summary>
        public static bool set_overlock(double gpuClock)
        {
            GPUDefaultData defaultData;
            if (!read_default_data(out defaultData))
            {
                return false;
            }
            return set_clock_offsets((int)gpuClock - defaultData.DefaultBoostClock, 0);
        }

        /// <summary>
        /// The clocks of that machine's row in the overclock configuration.
        /// </summary>
        public static bool set_overlock(string machineName)
        {
            Dictionary<string, GpuOverClockSetting> settings;
            GpuOverClockSetting setting;
            if (!read_overclock_config(out settings))
            {
                return false;
            }
            if (!settings.TryGetValue((machineName ?? string.Empty).ToUpper(), out setting))
            {
                LogWriter<GPUOverLockHelper>.log_info(string.Format("No overclock setting for {0}", machineName), "set_overlock");
                return false;
            }
            return set_overlock(setting.GPUOverClock, setting.MemoryClock);
        }

        public static bool set_default_clock()
        {
            return set_clock_offsets(0, 0);
        }

        static bool read_default_data(out GPUDefaultData defaultData)
        {
            defaultData = null;
            string info = string.Empty;
            if (!NavpiGPUProvider.read_gpu_info(ref info) || !GPUInfoParser.read_gpu_base_data(info, out defaultData))
            {
                LogWriter<GPUOverLockHelper>.log_info("read_gpu_info or read_gpu_base_data failed", "read_default_data");
                return false;
            }
            return true;
        }

        static bool set_clock_offsets(int gpuClockOffset, int memoryClockOffset)
        {
            NavpiGPUProvider provider = new NavpiGPUProvider();
            if (!provider.initialize())
            {
                LogWriter<GPUOverLockHelper>.log_info("NavpiGPUProvider::initialize failed", "set_clock_offsets");
                return false;
            }
            try
            {
                if (!provider.set_gpu_and_memory_clock_offset(0, gpuClockOffset, memoryClockOffset))
                {
                    LogWriter<GPUOverLockHelper>.log_info(string.Format("set_gpu_and_memory_clock_offset({0}, {1}) failed", gpuClockOffset, memoryClockOffset), "set_clock_offsets");
                    return false;
                }
                LastSettingOverClockTime = DateTime.Now;
                return true;
            }
            finally
            {
                provider.un_initialize();
            }
        }

        /// <summary>
        /// Model rows keyed by upper-cased name, from Model elements with Name, GpuClock and
        /// MemoryClock attributes under one root element, the shape of the EE test file.
        /// </summary>
        static bool read_overclock_config(out Dictionary<string, GpuOverClockSetting> settings)
        {
            settings = new Dictionary<string, GpuOverClockSetting>();
            try
            {
                string configData;
                if (File.Exists(_settingXml))
                {
                    configData = File.ReadAllText(_settingXml);
                }
                else if (File.Exists(_settingTxt))
                {
                    configData = SecurityHelper.create_decrypted_string(File.ReadAllText(_settingTxt).Trim());
                }
                else
                {
                    LogWriter<GPUOverLockHelper>.log_info("The overclock configuration is missing", "read_overclock_config");
                    return false;
                }

                XmlDocument configDoc = new XmlDocument();
                configDoc.XmlResolver = null;
                configDoc.LoadXml(configData);
                foreach (XmlElement model in configDoc.SelectNodes("/*/Model"))
                {
                    string name = model.GetAttribute("Name");
                    settings[name.ToUpper()] = new GpuOverClockSetting
                    {
                        ModelName = name,
                        GPUOverClock = int.Parse(model.GetAttribute("GpuClock")),
                        MemoryClock = int.Parse(model.GetAttribute("MemoryClock"))
                    };
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter<GPUOverLockHelper>.log_error(ex.Message, ex.HResult, "read_overclock_config");
                return false;
            }
        }
    }
} //namespace GPUTrayIcon
