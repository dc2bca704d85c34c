using System;
using System.IO;
using Xunit;

// The tests share the board, the ACPI table, the configuration and the settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GPUTrayIcon.Tests
{
    /// <summary>
    /// The stand-ins' files and the overclock configuration, all beside the tests as beside GPUTweak.exe.
    /// </summary>
    static class TestFiles
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Board = Path.Combine(Folder, "NavpiBoard.txt");
        public static readonly string AcpiTable = Path.Combine(Folder, "ACPITable.txt");
        public static readonly string DataFolder = Path.Combine(Folder, "Data");

        public static void write_board(int gpuClockOffset = 0, int memoryClockOffset = 0)
        {
            File.WriteAllLines(Board, new[]
            {
                "MachineName=GeForce GTX 860M", "RamType=GDDR5", "GPURamSize=2048",
                "DefaultBoostClock=1029", "DefaultMemoryClock=2505", "Temperature=61",
                "GpuClockOffset=" + gpuClockOffset, "MemoryClockOffset=" + memoryClockOffset,
                "FanSpeed=45", "PowerLimit=100"
            });
        }

        public static void delete_all()
        {
            File.Delete(Board);
            File.Delete(AcpiTable);
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }
    }
}
