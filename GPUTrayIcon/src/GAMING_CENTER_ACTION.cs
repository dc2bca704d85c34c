/*
 * Holds action name constants; Description evaluates to the class name, "GAMING_CENTER_ACTION".
 */
namespace GPUTrayIcon
{
    public class GAMING_CENTER_ACTION
    {
        public const string GPU_OVERCLOCK = "GPU_OVERCLOCK";
        public static readonly string Description = typeof(GAMING_CENTER_ACTION).Name;
    }
} //namespace GPUTrayIcon
