/*
 * A plain holder for one language's user-facing texts and two layout flags; cls_lang assigns them,
 * and every property is null or false until it does.
 */
namespace GPUTrayIcon
{
    public class cls_lan_string
    {
        public string TrayICON_Open { get; set; }
        public string TrayICON_Exit { get; set; }
        public string DataNotAvailable { get; set; }

        // admin notify string
        public string ToastAdminMust { get; set; }


        public string ToastConfigNotFound { get; set; }
        public string ACModeNotify { get; set; }
        public string DgpuNotify { get; set; }

        public bool NotifyStringTooLong { get; set; }
        public bool NotifyStringHorizontalRight { get; set; }
    }
}
