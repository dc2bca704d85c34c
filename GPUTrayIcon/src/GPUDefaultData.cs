namespace GPUTrayIcon
{
    /// <summary>
    /// The board's fixed data. MachineName is the GPU's name, which the windows show as the model.
    /// </summary>
    public class GPUDefaultData
    {
        public string MachineName { get; set; }
        public string RamType { get; set; }
        public int GPURamSize { get; set; }
        public int DefaultBoostClock { get; set; }
        public int DefaultMemoryClock { get; set; }
    }
} //namespace GPUTrayIcon
