/*
 * A console window that follows AC/DC power changes and, on request, logs sensor readings every
 * three seconds. Once the window has a native handle, SourceInitialized registers it for
 * power-source notifications and hooks WndProc. WndProc passes WM_POWERBROADCAST to
 * OnPowerBroadcast, which decodes the setting and writes IsACMode. The IsACMode setter switches
 * clocks: on a real change, and only while App.UserOverLock is set, it starts a background thread
 * that applies the overclock on AC or the default clocks otherwise. The enable and disable buttons
 * start and stop one shared timer. Each tick reads fan and GPU values and appends a line to
 * _listBox through the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Timers;

namespace GPUTrayIcon
{
    public partial class MainWindowConsole : Window
    {
        /// <summary>
        /// Message id and wParam code that the hook looks for; other power broadcast codes are
        /// ignored.
        /// </summary>
        private const Int32 WM_POWERBROADCAST = 0x0218;
        private const Int32 PBT_POWERSETTINGCHANGE = 0x8013;

        Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid(0xBA3E0F4D, 0xB817, 0x4094, 0xA2, 0xD1, 0xD5, 0x63, 0x79, 0xE6, 0xA0, 0xF3);
        /// <summary>
        /// Passed by ref to RegisterPowerSettingNotification, so it has to be a writable field
        /// rather than readonly; it is also compared with each notification's PowerSetting.
        /// </summary>
        Guid GUID_ACDC_POWER_SOURCE = new Guid(0x5D3E9A59, 0xE9D5, 0x4B00, 0xa6, 0xbd, 0xff, 0x34, 0xff, 0x51, 0x65, 0x48);
        Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid(0xA7AD8041, 0xB45A, 0x4CAE, 0x87, 0xA3, 0xEE, 0xCB, 0xB4, 0x68, 0xA9, 0xE1);

        [DllImport("User32",
          EntryPoint = "RegisterPowerSettingNotification",
          CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient,
          ref Guid PowerSettingGuid, Int32 Flags);

        /// <summary>
        /// Tells Windows that hRecipient is a window handle, so notifications arrive as
        /// WM_POWERBROADCAST messages to this window.
        /// </summary>
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;


        /// <summary>
        /// Mirrors the native notification layout: a 16-byte GUID, a 4-byte length, then the data.
        /// Pack = 4 places Data at offset 20.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public UInt32 DataLength;
            /// <summary>
            /// Only the first data byte is read. For the AC/DC setting the value is 0 on AC, 1 on
            /// battery and 2 on short-term power, which fits in that low byte.
            /// </summary>
            public Byte Data;
        }


        /// <summary>
        /// Created on the first enable click and reused after that; it stays null until then, which
        /// the disable handler checks.
        /// </summary>
        private System.Timers.Timer _timer;
        public MainWindowConsole()
        {
            InitializeComponent();
            // Registration needs the native window handle, which exists only from
            // SourceInitialized on, not yet in the constructor.
            this.SourceInitialized += MainWindowConsole_SourceInitialized;
        }

        void MainWindowConsole_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                // As in MainWindow2: AC/DC changes reach this window only once it is registered.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                RegisterPowerSettingNotification(hwnd, ref GUID_ACDC_POWER_SOURCE, DEVICE_NOTIFY_WINDOW_HANDLE);
                // The hook sees every message of the window. A failure in registration or hooking
                // is swallowed and leaves the window without power updates.
                HwndSource.FromHwnd(hwnd).AddHook(WndProc);
            }
            catch
            {
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                // Exceptions here are swallowed, so a bad notification cannot break the window's
                // message loop.
                if (msg == WM_POWERBROADCAST)
                    this.OnPowerBroadcast(wParam, lParam);
            }
            catch
            {
            }
            // Returns zero without setting handled, so WPF still processes every message normally.
            return IntPtr.Zero;
        }

        private void OnPowerBroadcast(IntPtr wParam, IntPtr lParam)
        {
            // Other power broadcast events carry no POWERBROADCAST_SETTING in lParam and are
            // skipped.
            if (wParam.ToInt32() == PBT_POWERSETTINGCHANGE)
            {
                // lParam points to the native POWERBROADCAST_SETTING; it is copied into the
                // managed struct before the GUID is checked.
                var settings = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
                // Data 0 means AC, so battery (1) and short-term power (2) both set IsACMode
                // false.
                if (settings.PowerSetting == GUID_ACDC_POWER_SOURCE)
                    this.IsACMode = (settings.Data == 0);
            }
        }

        private void buttonEnableTimer_Click(object sender, RoutedEventArgs e)
        {
            if (_timer == null)
            {
                _timer = new System.Timers.Timer();
                _timer.Elapsed += _timer_Elapsed;
                // Interval in milliseconds, one tick every 3 seconds. Elapsed runs on a
                // thread-pool thread, not the UI thread.
                _timer.Interval = 3000;
            }
            // The Elapsed handler is attached only at creation, so repeated clicks never add a
            // second handler. Starting a running timer has no further effect.
            _timer.Start();
        }

        private void buttonDisableTimer_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if the timer was never enabled.
            if (_timer != null)
                _timer.Stop();
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick adds one line; a value whose read fails shows DataNotAvailable.
            string na = App.cls_lang.DataNotAvailable;
            string cpuFan = na, gpuFan = na, gpuClock = na, memoryClock = na, temperature = na;
            int value;
            if (ACPIHelper.get_cpu_fan_speed(out value))
                cpuFan = value.ToString();
            else
                LogWriter<MainWindow2>.log_info("get_cpu_fan_speed failed", "_timer_Elapsed");
            if (ACPIHelper.get_gpu_fan_speed(out value))
                gpuFan = value.ToString();
            else
                LogWriter<MainWindow2>.log_info("get_gpu_fan_speed failed", "_timer_Elapsed");

            string gpu_info = string.Empty;
            int cur_gpu_clock, cur_memory_clock, gpu_temperature, cur_fan, cur_powerlimit;
            // Clock and temperature are shown only when both the read and the parse succeed; a
            // failure at either step keeps all three at the fallback text.
            if (!NavpiWrapper.NavpiGPUProvider.read_gpu_info(ref gpu_info))
                LogWriter<MainWindow2>.log_info("read_gpu_info failed", "_timer_Elapsed");
            else if (!GPUInfoParser.read_gpu_variable_data2(gpu_info, out cur_gpu_clock, out cur_memory_clock,
                         out gpu_temperature, out cur_fan, out cur_powerlimit))
                LogWriter<MainWindow2>.log_info("read_gpu_variable_data2 failed", "_timer_Elapsed");
            else
            {
                gpuClock = cur_gpu_clock.ToString();
                memoryClock = cur_memory_clock.ToString();
                temperature = gpu_temperature.ToString();
            }

            // {0:T} formats the current time with the current culture's long time pattern, for
            // example 14:05:09.
            string line = string.Format("{0:T}  CPU fan {1}  GPU fan {2}  GPU clock {3}  Memory clock {4}  Temperature {5}",
                DateTime.Now, cpuFan, gpuFan, gpuClock, memoryClock, temperature);
            try
            {
                // The dispatcher may already be shutting down when the window closes.
                this.Dispatcher.Invoke(() => { _listBox.Items.Add(line); });
            }
            catch
            {
            }
        }

        private bool _isACMode;
        public bool IsACMode
        {
            get
            {
                return _isACMode;
            }
            set
            {
                // An unchanged value returns early, so repeated notifications for the same power
                // source never trigger another clock change.
                if (_isACMode == value) return;
                _isACMode = value;
                // The new value is stored before this check, so later changes are compared with it
                // even when no clock action ran.
                if (!App.UserOverLock)
                {
                    LogWriter<MainWindow2>.log_info("!App.UserOverLock == true, force return", "Set_IsACMode");
                    return;
                }
                if (value)
                {
                    // Clock changes run off the UI thread that delivers power notifications. As
                    // background threads they do not keep the process alive at exit, and their
                    // errors are swallowed.
                    new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                        try
                        {
                            // On AC power, applies the overclock for App.MachineName.
                            GPUOverLockHelper.set_overlock(App.MachineName);
                        }
                        catch
                        {
                        }
                    }))
                    {
                        IsBackground = true
                    }.Start();
                }
                else
                {
                    new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                        try
                        {
                            // Off AC power, restores the default clocks.
                            GPUOverLockHelper.set_default_clock();
                        }
                        catch
                        {
                        }
                    }))
                    {
                        IsBackground = true
                    }.Start();
                }
            }
        }

    }
} //namespace GPUTrayIcon
