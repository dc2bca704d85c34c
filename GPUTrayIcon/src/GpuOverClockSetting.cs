namespace GPUTrayIcon
{
    /// <summary>
    /// One model's target clocks, a Model row of the overclock configuration or of the EE test file.
    /// </summary>
    public class GpuOverClockSetting
    {
        public string ModelName { get; set; }
        public int GPUOverClock { get; set; }
        public int MemoryClock { get; set; }
    }
} //namespace GPUTrayIcon
