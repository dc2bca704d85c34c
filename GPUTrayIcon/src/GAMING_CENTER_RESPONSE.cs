/*
 * Holds the response status strings; Description evaluates to the class's own name,
 * "GAMING_CENTER_RESPONSE".
 */
namespace GPUTrayIcon
{
    public class GAMING_CENTER_RESPONSE
    {
        public const string SUCCESS = "SUCCESS";
        public const string OPERATION_ERROR = "OPERATION_ERROR";
        public const string REJECT = "REJECT";
        public static readonly string Description = typeof(GAMING_CENTER_RESPONSE).Name;
    }
} //namespace GPUTrayIcon
