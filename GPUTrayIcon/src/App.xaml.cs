using System;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using GPUTrayIcon.Controls;
using GPUTrayIcon.Properties;
using Microsoft.Win32;
using NavpiWrapper;

namespace GPUTrayIcon
{
    /// <summary>
    /// Starts the program: one instance, the machine's model, the logged-on user, and the window.
    /// Arguments: TaskSchedulerArgument keeps the window hidden in the tray, and the name of one
    /// of the five windows opens that one instead of the model's own.
    /// </summary>
    public partial class App : Application
    {
        public const string TaskSchedulerArgument = "-TaskScheduler";
        public const string NotifyShowMsg = "GPUTweak_NotifyShowMsg";
        const string JMModelName = "G750JM";

        public static string MachineName = string.Empty;
        public static GPUDefaultData GPUDefaultData = null;
        public static bool StartFromTaskScheduler = false;
        public static bool IsLoggoned = false;
        public static cls_lan_string cls_lang = new GPUTrayIcon.cls_lang().m_lan_str;

        /// <summary>
        /// Held while the program runs; a second start finds it taken.
        /// </summary>
        static Mutex _singleInstance = null;

        public static bool UserOverLock
        {
            get { return Settings.Default.UserOverLock; }
            set { Settings.Default.UserOverLock = value; Settings.Default.Save(); }
        }

        public static bool UserGPUFanSpeedFullOn
        {
            get { return Settings.Default.UserGPUFanSpeedFullOn; }
            set { Settings.Default.UserGPUFanSpeedFullOn = value; Settings.Default.Save(); }
        }

        public static int UserGpuClock
        {
            get { return Settings.Default.UserGpuClock; }
            set { Settings.Default.UserGpuClock = value; Settings.Default.Save(); }
        }

        public double SwitchButtonWidth
        {
            get { return Power4GearStatusControl.SwitchButtonWidth; }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool createdNew;
            _singleInstance = new Mutex(true, "GPUTweak_SingleInstance", out createdNew);
            if (!createdNew)
            {
                // The running instance's window answers this message by showing itself.
                WindowHelper.PostMessage(WindowHelper.HWND_BROADCAST, WindowHelper.RegisterWindowMessage(NotifyShowMsg), IntPtr.Zero, IntPtr.Zero);
                Shutdown();
                return;
            }

            MachineName = (read_local_machine_value(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName") as string) ?? string.Empty;
            update_lastLoggedUserSid();

            string windowName = MachineName.ToUpper().Contains(JMModelName) ? "MainWindowJM" : "WindowWithoutFullFanSpeed";
            foreach (string arg in e.Args)
            {
                if (arg == TaskSchedulerArgument)
                    StartFromTaskScheduler = true;
                else
                    windowName = arg;
            }
            LogWriter<App>.log_info(string.Format("MachineName : {0}, window : {1}", MachineName, windowName), "OnStartup");

            Window window;
            switch (windowName)
            {
                case "MainWindowJM":
                    window = new MainWindowJM();
                    break;
                case "WindowEEDebug":
                    window = new WindowEEDebug();
                    break;
                case "MainWindow2":
                    // MainWindow2 reads the board's data as soon as its handle exists.
                    string info = string.Empty;
                    GPUDefaultData data;
                    if (NavpiGPUProvider.read_gpu_info(ref info) && GPUInfoParser.read_gpu_base_data(info, out data))
                        GPUDefaultData = data;
                    else
                        LogWriter<App>.log_info("read_gpu_info or read_gpu_base_data failed", "OnStartup");
                    window = new MainWindow2();
                    break;
                case "MainWindowConsole":
                    window = new MainWindowConsole();
                    break;
                default:
                    window = new WindowWithoutFullFanSpeed();
                    break;
            }
            MainWindow = window;
            window.Show();
        }

        /// <summary>
        /// A saved user clock outside the JM window's range, the default boost clock up to 100
        /// above it, as on a first start, becomes value.
        /// </summary>
        public void check_read_default_value_for_JM(int value)
        {
            int minimum = GPUDefaultData.DefaultBoostClock;
            if (UserGpuClock < minimum || UserGpuClock > minimum + 100)
            {
                UserGpuClock = value;
            }
        }

        /// <summary>
        /// IsLoggoned becomes whether the user running the program is the last one logged on.
        /// </summary>
        public static void update_lastLoggedUserSid()
        {
            try
            {
                string lastLoggedUserSid = read_local_machine_value(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", "LastLoggedOnUserSID") as string;
                IsLoggoned = string.Equals(lastLoggedUserSid, WindowsIdentity.GetCurrent().User.Value, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogWriter<App>.log_error(ex.Message, ex.HResult, "update_lastLoggedUserSid");
            }
        }

        /// <summary>
        /// Reads in the registry view of the OS's bitness, as DPIHelper does.
        /// </summary>
        static object read_local_machine_value(string keyPath, string valueName)
        {
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = baseKey.OpenSubKey(keyPath, false))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }
    }
} //namespace GPUTrayIcon
