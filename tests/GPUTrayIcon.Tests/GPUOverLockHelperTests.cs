/*
 * Checks that GPUOverLockHelper turns target clocks into offsets from the board's default clocks
 * and writes them through the provider. The targets come either from given numbers or from a
 * model's row in Data\GPUOverClockConfig.xml or in an encrypted GPUOverClockConfig.txt.
 */
using System;
using System.IO;
using NavpiWrapper;
using Xunit;

namespace GPUTrayIcon.Tests
{
    public class GPUOverLockHelperTests : IDisposable
    {
        const string TwoModels = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<GPUOverClockConfig>\n" +
            "<Model Name=\"G750JM\" GpuClock=\"1129\" MemoryClock=\"2605\" />\n" +
            "<Model Name=\"G750JS\" GpuClock=\"1079\" MemoryClock=\"2555\" />\n</GPUOverClockConfig>";

        /// <summary>
        /// Each test starts with an empty Data folder for the configuration files and a board with
        /// zero offsets, so the defaults 1029 and 2505 are the current clocks.
        /// </summary>
        public GPUOverLockHelperTests()
        {
            TestFiles.write_board();
            Directory.CreateDirectory(TestFiles.DataFolder);
        }

        public void Dispose()
        {
            TestFiles.delete_all();
        }

        static int[] current_clocks()
        {
            // A new provider rereads the board file, so the clocks show what the helper last wrote
            // to it.
            NavpiGPUProvider provider = new NavpiGPUProvider();
            int gpuClock = 0, memoryClock = 0;
            Assert.True(provider.initialize());
            Assert.True(provider.get_cur_gpu_and_memory_clock(0, ref gpuClock, ref memoryClock));
            return new[] { gpuClock, memoryClock };
        }

        [Fact]
        public void Target_clocks_are_set_as_offsets_and_the_default_clock_restores_them()
        {
            DateTime before = DateTime.Now;
            Assert.True(GPUOverLockHelper.set_overlock(1100, 2600));
            Assert.True(GPUOverLockHelper.LastSettingOverClockTime >= before);
            Assert.Equal(new[] { 1100, 2600 }, current_clocks());

            string info = string.Empty;
            int temperature, gpuOffset, memoryOffset;
            Assert.True(NavpiGPUProvider.read_gpu_info(ref info));
            Assert.True(GPUInfoParser.read_gpu_variable_data(info, out temperature, out gpuOffset, out memoryOffset));
            // The targets are stored as offsets: 1100 - 1029 = 71 and 2600 - 2505 = 95.
            Assert.Equal(new[] { 71, 95 }, new[] { gpuOffset, memoryOffset });

            Assert.True(GPUOverLockHelper.set_overlock(1080.0));
            // Giving only a GPU clock also puts the memory offset back to 0, so memory returns to
            // 2505 rather than keeping 2600.
            Assert.Equal(new[] { 1080, 2505 }, current_clocks());

            Assert.True(GPUOverLockHelper.set_default_clock());
            Assert.Equal(new[] { 1029, 2505 }, current_clocks());
        }

        [Fact]
        public void A_machine_gets_its_row_from_the_xml_or_the_encrypted_txt()
        {
            File.WriteAllText(Path.Combine(TestFiles.DataFolder, "GPUOverClockConfig.xml"), TwoModels);
            // The lowercase name still finds the G750JS row.
            Assert.True(GPUOverLockHelper.set_overlock("g750js"));
            Assert.Equal(new[] { 1079, 2555 }, current_clocks());

            File.Delete(Path.Combine(TestFiles.DataFolder, "GPUOverClockConfig.xml"));
            // With the XML gone, the TXT holds the same rows in the form that
            // create_encrypted_string gives.
            File.WriteAllText(Path.Combine(TestFiles.DataFolder, "GPUOverClockConfig.txt"), SecurityHelper.create_encrypted_string(TwoModels));
            Assert.True(GPUOverLockHelper.set_overlock("G750JM"));
            Assert.Equal(new[] { 1129, 2605 }, current_clocks());
        }

        [Fact]
        public void An_unknown_machine_or_a_plain_txt_changes_nothing()
        {
            // A first setting of 1100 and 2600 lets the checks below show that failed calls leave
            // the clocks as they were.
            GPUOverLockHelper.set_overlock(1100, 2600);
            File.WriteAllText(Path.Combine(TestFiles.DataFolder, "GPUOverClockConfig.xml"), TwoModels);
            Assert.False(GPUOverLockHelper.set_overlock("G751JY"));
            Assert.Equal(new[] { 1100, 2600 }, current_clocks());

            File.Delete(Path.Combine(TestFiles.DataFolder, "GPUOverClockConfig.xml"));
            // The TXT is read only as encrypted text, so the same rows in plain form give false
            // rather than an exception.
            File.WriteAllText(Path.Combine(TestFiles.DataFolder, "GPUOverClockConfig.txt"), TwoModels);
            Assert.False(GPUOverLockHelper.set_overlock("G750JM"));
            Assert.Equal(new[] { 1100, 2600 }, current_clocks());
        }
    }
}
