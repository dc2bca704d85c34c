using System.Configuration;

namespace GPUTrayIcon.Properties
{
    /// <summary>
    /// The user's settings, kept in user.config: the saved language ID that cls_lang reads (empty
    /// by default, so the system UI language is used) and the choices that App keeps.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string STRING_DC_MODE_UPDATE
        {
            get { return (string)this["STRING_DC_MODE_UPDATE"]; }
            set { this["STRING_DC_MODE_UPDATE"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UserOverLock
        {
            get { return (bool)this["UserOverLock"]; }
            set { this["UserOverLock"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UserGPUFanSpeedFullOn
        {
            get { return (bool)this["UserGPUFanSpeedFullOn"]; }
            set { this["UserGPUFanSpeedFullOn"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int UserGpuClock
        {
            get { return (int)this["UserGpuClock"]; }
            set { this["UserGpuClock"] = value; }
        }
    }
}
