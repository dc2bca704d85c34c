// Stand-in for NavpiWrapper, the wrapper around the GPU driver's library, which is a device that
// is not here. It simulates one board, GPU 0, whose data lies in the plain text file
// NavpiBoard.txt beside the program: Key=Value lines with MachineName, RamType, GPURamSize,
// DefaultBoostClock, DefaultMemoryClock, Temperature, GpuClockOffset, MemoryClockOffset, FanSpeed
// and PowerLimit. The current clocks are the defaults plus the offsets, and setting offsets writes
// them back to the file. With no board file every call fails.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NavpiWrapper
{
    public class NavpiGPUProvider
    {
        static readonly string _boardFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NavpiBoard.txt");
        static readonly object _syncRoot = new object();

        public bool IsValid { get; private set; }

        /// <summary>
        /// The board's data as Key=Value lines, with GpuClock and MemoryClock added.
        /// </summary>
        public static bool read_gpu_info(ref string info)
        {
            Dictionary<string, string> board;
            int gpuClock, memoryClock;
            if (!read_board(out board) || !read_current_clocks(board, out gpuClock, out memoryClock))
            {
                return false;
            }
            board["GpuClock"] = gpuClock.ToString();
            board["MemoryClock"] = memoryClock.ToString();
            info = string.Join(Environment.NewLine, board.Select(item => item.Key + "=" + item.Value));
            return true;
        }

        public bool initialize()
        {
            IsValid = File.Exists(_boardFile);
            return IsValid;
        }

        public bool un_initialize()
        {
            bool wasValid = IsValid;
            IsValid = false;
            return wasValid;
        }

        public bool get_cur_temperatue(int gpuIndex, ref int temperature)
        {
            Dictionary<string, string> board;
            int value;
            if (!IsValid || gpuIndex != 0 || !read_board(out board) || !read_number(board, "Temperature", out value))
            {
                return false;
            }
            temperature = value;
            return true;
        }

        public bool get_cur_gpu_and_memory_clock(int gpuIndex, ref int gpuClock, ref int memoryClock)
        {
            Dictionary<string, string> board;
            int gpu, memory;
            if (!IsValid || gpuIndex != 0 || !read_board(out board) || !read_current_clocks(board, out gpu, out memory))
            {
                return false;
            }
            gpuClock = gpu;
            memoryClock = memory;
            return true;
        }

        /// <summary>
        /// Sets the GPU and memory clock offsets, in MHz above the defaults, and keeps them in the
        /// board file.
        /// </summary>
        public bool set_gpu_and_memory_clock_offset(int gpuIndex, int gpuClockOffset, int memoryClockOffset)
        {
            lock (_syncRoot)
            {
                Dictionary<string, string> board;
                if (!IsValid || gpuIndex != 0 || !read_board(out board))
                {
                    return false;
                }
                board["GpuClockOffset"] = gpuClockOffset.ToString();
                board["MemoryClockOffset"] = memoryClockOffset.ToString();
                try
                {
                    File.WriteAllLines(_boardFile, board.Select(item => item.Key + "=" + item.Value));
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }

        static bool read_board(out Dictionary<string, string> board)
        {
            board = new Dictionary<string, string>();
            lock (_syncRoot)
            {
                try
                {
                    foreach (string line in File.ReadAllLines(_boardFile))
                    {
                        int separator = line.IndexOf('=');
                        if (separator > 0)
                        {
                            board[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                        }
                    }
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }

        static bool read_current_clocks(Dictionary<string, string> board, out int gpuClock, out int memoryClock)
        {
            int gpuDefault = 0, gpuOffset = 0, memoryDefault = 0, memoryOffset = 0;
            bool success = read_number(board, "DefaultBoostClock", out gpuDefault) && read_number(board, "GpuClockOffset", out gpuOffset)
                && read_number(board, "DefaultMemoryClock", out memoryDefault) && read_number(board, "MemoryClockOffset", out memoryOffset);
            gpuClock = gpuDefault + gpuOffset;
            memoryClock = memoryDefault + memoryOffset;
            return success;
        }

        static bool read_number(Dictionary<string, string> board, string key, out int value)
        {
            value = 0;
            string text;
            return board.TryGetValue(key, out text) && int.TryParse(text, out value);
        }
    }
}
