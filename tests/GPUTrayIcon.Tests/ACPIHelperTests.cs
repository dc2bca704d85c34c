/*
 * Checks ACPIHelper against ACPITable.txt, whose Key=Value rows hold hexadecimal status words.
 * Calls give false when a word lacks bit 16 or the table is missing. Each test writes the rows it
 * needs.
 */
using System;
using System.IO;
using Xunit;

namespace GPUTrayIcon.Tests
{
    public class ACPIHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so the board,
        /// table and Data folder never carry over from one test to the next.
        /// </summary>
        public void Dispose()
        {
            TestFiles.delete_all();
        }

        static void write_table(params string[] lines)
        {
            File.WriteAllLines(TestFiles.AcpiTable, lines);
        }

        [Fact]
        public void Fan_speeds_bios_overlock_and_full_speed_read_the_status_words()
        {
            // GPU fan: supported (bit 16), full speed (bit 19), speed 0x32; CPU fan: supported, 0x28.
            write_table("00110014=00090032", "00110013=00010028", "00090014=00010001");

            int cpuFanSpeed, gpuFanSpeed;
            bool isFullOn, biosOverlock;
            Assert.True(ACPIHelper.get_cpu_fan_speed(out cpuFanSpeed));
            Assert.Equal(0x28, cpuFanSpeed);
            Assert.True(ACPIHelper.get_gpu_fan_speed(out gpuFanSpeed));
            Assert.Equal(0x32, gpuFanSpeed);
            Assert.True(ACPIHelper.gpu_fan_speed_status(out isFullOn));
            Assert.True(isFullOn);
            // The third word, 0x00010001, has bit 16 and its lowest bit set, and that reads as
            // BIOS overclock on.
            Assert.True(ACPIHelper.get_bios_overlock(out biosOverlock));
            Assert.True(biosOverlock);

            // Turning full speed off and then on again changes what gpu_fan_speed_status reads
            // next, so the setting is kept in the table between calls.
            Assert.True(ACPIHelper.set_gpu_fan_full_speed(false));
            Assert.True(ACPIHelper.gpu_fan_speed_status(out isFullOn));
            Assert.False(isFullOn);
            Assert.True(ACPIHelper.set_gpu_fan_full_speed(true));
            Assert.True(ACPIHelper.gpu_fan_speed_status(out isFullOn));
            Assert.True(isFullOn);
        }

        [Fact]
        public void A_word_without_the_supported_bit_gives_false()
        {
            // Each word drops only bit 16: 0x00080032 still has the full-speed bit 19 and a speed,
            // yet every read gives false.
            write_table("00110014=00080032", "00110013=00000028", "00090014=00000001");

            int fanSpeed;
            bool flag;
            Assert.False(ACPIHelper.get_gpu_fan_speed(out fanSpeed));
            // A failed read sets the speed to int.MinValue rather than to the speed bits in the
            // word.
            Assert.Equal(int.MinValue, fanSpeed);
            Assert.False(ACPIHelper.get_cpu_fan_speed(out fanSpeed));
            Assert.False(ACPIHelper.gpu_fan_speed_status(out flag));
            Assert.False(ACPIHelper.get_bios_overlock(out flag));
            // Setting full speed also needs the supported bit and fails without it.
            Assert.False(ACPIHelper.set_gpu_fan_full_speed(true));
        }

        [Fact]
        public void Without_the_table_file_every_call_gives_false()
        {
            TestFiles.delete_all();

            int fanSpeed;
            bool flag;
            Assert.False(ACPIHelper.get_gpu_fan_speed(out fanSpeed));
            Assert.False(ACPIHelper.get_cpu_fan_speed(out fanSpeed));
            Assert.False(ACPIHelper.gpu_fan_speed_status(out flag));
            Assert.False(ACPIHelper.get_bios_overlock(out flag));
            Assert.False(ACPIHelper.set_gpu_fan_full_speed(false));
        }
    }
}
