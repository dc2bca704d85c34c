/*
 * Feeds the Key=Value text from NavpiGPUProvider.read_gpu_info through each GPUInfoParser method
 * and checks the values against the board file and the provider's own reads. A parse succeeds only
 * when every key it needs is present and numbers parse. On failure the parse sets its outs to null
 * or int.MinValue.
 */
using System;
using NavpiWrapper;
using Xunit;

namespace GPUTrayIcon.Tests
{
    public class GPUInfoParserTests : IDisposable
    {
        public void Dispose()
        {
            TestFiles.delete_all();
        }

        [Fact]
        public void Board_data_reads_back_through_each_parse()
        {
            // Offsets 100 and 200 make the current clocks 1029 + 100 = 1129 and 2505 + 200 = 2705,
            // which read_gpu_info adds as GpuClock and MemoryClock.
            TestFiles.write_board(100, 200);
            string info = string.Empty;
            Assert.True(NavpiGPUProvider.read_gpu_info(ref info));

            GPUDefaultData data;
            Assert.True(GPUInfoParser.read_gpu_base_data(info, out data));
            Assert.Equal("GeForce GTX 860M", data.MachineName);
            Assert.Equal("GDDR5", data.RamType);
            Assert.Equal(2048, data.GPURamSize);
            Assert.Equal(1029, data.DefaultBoostClock);
            Assert.Equal(2505, data.DefaultMemoryClock);

            GPUDefaultData jmData;
            Assert.True(GPUInfoParser.read_gpu_base_data_for_JM_model(info, out jmData));
            Assert.Equal(1029, jmData.DefaultBoostClock);

            int temperature, gpuOffset, memoryOffset;
            // read_gpu_variable_data reads the offsets as written, not the clocks that follow from
            // them.
            Assert.True(GPUInfoParser.read_gpu_variable_data(info, out temperature, out gpuOffset, out memoryOffset));
            Assert.Equal(new[] { 61, 100, 200 }, new[] { temperature, gpuOffset, memoryOffset });

            int gpuClock, memoryClock, temperature2, fanSpeed, powerLimit;
            Assert.True(GPUInfoParser.read_gpu_variable_data2(info, out gpuClock, out memoryClock, out temperature2, out fanSpeed, out powerLimit));
            Assert.Equal(new[] { 1129, 2705, 61, 45, 100 }, new[] { gpuClock, memoryClock, temperature2, fanSpeed, powerLimit });

            NavpiGPUProvider provider = new NavpiGPUProvider();
            // Without initialize the provider's IsValid stays false and both reads below fail.
            Assert.True(provider.initialize());
            int providerTemperature = 0, providerGpuClock = 0, providerMemoryClock = 0;
            Assert.True(provider.get_cur_temperatue(0, ref providerTemperature));
            Assert.True(provider.get_cur_gpu_and_memory_clock(0, ref providerGpuClock, ref providerMemoryClock));
            Assert.Equal(new[] { 61, 1129, 2705 }, new[] { providerTemperature, providerGpuClock, providerMemoryClock });
        }

        [Fact]
        public void A_missing_field_or_a_word_for_a_number_gives_false()
        {
            GPUDefaultData data;
            // The first text has no RamType row and the second has a word for GPURamSize; either
            // way data comes back null.
            Assert.False(GPUInfoParser.read_gpu_base_data("MachineName=GTX\nGPURamSize=2048\nDefaultBoostClock=1029\nDefaultMemoryClock=2505", out data));
            Assert.Null(data);
            Assert.False(GPUInfoParser.read_gpu_base_data("MachineName=GTX\nRamType=GDDR5\nGPURamSize=two\nDefaultBoostClock=1029\nDefaultMemoryClock=2505", out data));
            Assert.Null(data);

            int temperature, gpuOffset, memoryOffset;
            Assert.False(GPUInfoParser.read_gpu_variable_data("Temperature=61\nGpuClockOffset=0", out temperature, out gpuOffset, out memoryOffset));
            // MemoryClockOffset is missing, and all three outs become int.MinValue, even the two
            // that were present.
            Assert.Equal(new[] { int.MinValue, int.MinValue, int.MinValue }, new[] { temperature, gpuOffset, memoryOffset });

            int gpuClock, memoryClock, fanSpeed, powerLimit;
            Assert.False(GPUInfoParser.read_gpu_variable_data2("GpuClock=1029\nMemoryClock=2505\nTemperature=hot\nFanSpeed=45\nPowerLimit=100",
                out gpuClock, out memoryClock, out temperature, out fanSpeed, out powerLimit));
            // Only Temperature fails to parse, yet GpuClock, which parsed, still comes back as
            // int.MinValue.
            Assert.Equal(int.MinValue, gpuClock);
        }

        [Fact]
        public void Without_a_board_file_reading_and_initialize_fail()
        {
            TestFiles.delete_all();
            string info = string.Empty;
            Assert.False(NavpiGPUProvider.read_gpu_info(ref info));
            // read_gpu_info assigns info only on success, so the caller's empty string is left as
            // it was.
            Assert.Equal(string.Empty, info);
            Assert.False(new NavpiGPUProvider().initialize());
        }
    }
}
