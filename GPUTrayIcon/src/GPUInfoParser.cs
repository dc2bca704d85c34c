using System.Collections.Generic;

namespace GPUTrayIcon
{
    /// <summary>
    /// Reads the text that NavpiGPUProvider.read_gpu_info gives: Key=Value lines. Each method
    /// returns false, with its outputs left null or int.MinValue, when a field is missing or a
    /// number does not parse.
    /// </summary>
    public class GPUInfoParser
    {
        public static bool read_gpu_base_data(string info, out GPUDefaultData data)
        {
            data = null;
            Dictionary<string, string> fields = read_fields(info);
            string machineName, ramType;
            int[] numbers;
            if (!fields.TryGetValue("MachineName", out machineName) || !fields.TryGetValue("RamType", out ramType) ||
                !read_numbers(fields, out numbers, "GPURamSize", "DefaultBoostClock", "DefaultMemoryClock"))
            {
                return false;
            }
            data = new GPUDefaultData
            {
                MachineName = machineName,
                RamType = ramType,
                GPURamSize = numbers[0],
                DefaultBoostClock = numbers[1],
                DefaultMemoryClock = numbers[2]
            };
            return true;
        }

        /// <summary>
        /// The JM model's data reads the same fields in the same way.
        /// </summary>
        public static bool read_gpu_base_data_for_JM_model(string info, out GPUDefaultData data)
        {
            return read_gpu_base_data(info, out data);
        }

        /// <summary>
        /// The temperature and the GPU and memory clock offsets now set.
        /// </summary>
        public static bool read_gpu_variable_data(string info, out int temperature, out int gpuClockOffset, out int memoryClockOffset)
        {
            int[] numbers;
            bool success = read_numbers(read_fields(info), out numbers, "Temperature", "GpuClockOffset", "MemoryClockOffset");
            temperature = numbers[0];
            gpuClockOffset = numbers[1];
            memoryClockOffset = numbers[2];
            return success;
        }

        /// <summary>
        /// The current clocks, the temperature, the fan speed and the power limit.
        /// </summary>
        public static bool read_gpu_variable_data2(string info, out int gpuClock, out int memoryClock, out int temperature, out int fanSpeed, out int powerLimit)
        {
            int[] numbers;
            bool success = read_numbers(read_fields(info), out numbers, "GpuClock", "MemoryClock", "Temperature", "FanSpeed", "PowerLimit");
            gpuClock = numbers[0];
            memoryClock = numbers[1];
            temperature = numbers[2];
            fanSpeed = numbers[3];
            powerLimit = numbers[4];
            return success;
        }

        static Dictionary<string, string> read_fields(string info)
        {
            var fields = new Dictionary<string, string>();
            foreach (string line in (info ?? string.Empty).Split('\r', '\n'))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    fields[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return fields;
        }

        /// <summary>
        /// All of the keys' numbers, or false with every number int.MinValue.
        /// </summary>
        static bool read_numbers(Dictionary<string, string> fields, out int[] numbers, params string[] keys)
        {
            numbers = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                string text;
                if (!fields.TryGetValue(keys[i], out text) || !int.TryParse(text, out numbers[i]))
                {
                    for (int j = 0; j < numbers.Length; j++)
                    {
                        numbers[j] = int.MinValue;
                    }
                    return false;
                }
            }
            return true;
        }
    }
} //namespace GPUTrayIcon
