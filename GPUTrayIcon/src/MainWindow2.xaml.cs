/*
 * Shows live GPU and fan readings in a small borderless window that is opened and closed from a
 * system-tray icon, and lets the user apply a GPU clock on one machine model. Once the native
 * handle exists, SourceInitialized creates the tray icon, removes the window from the taskbar,
 * registers for AC/DC power-source notifications, fills the fixed GPU fields from App and starts a
 * 3-second polling timer. Each tick reads fan speeds through ACPIHelper and a GPU info string
 * through NavpiGPUProvider, parses it with GPUInfoParser and pushes the values onto the UI thread.
 * The overclock checkbox mirrors App.UserOverLock and gates the Apply button, which passes the
 * slider value to GPUOverLockHelper on a background thread; OnClosed tears down the timer and tray
 * icon.
 */
using NavpiWrapper;
using System;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GPUTrayIcon;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GPUTrayIcon
{
    /// <summary>
    /// MainWindow2.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow2 : Window
    {

        
        const string targetExe = "VGATOOL10.exe";
        const string targetFile = "clock.ini";
        const string monitorExe = "NVAPIConsole.exe";
        /// <summary>
        /// Win32 codes: WndProc matches the message, OnPowerBroadcast matches the event type, and
        /// the zero flag tells RegisterPowerSettingNotification that the recipient is a window
        /// handle.
        /// </summary>
        const int WM_POWERBROADCAST = 0x0218;
        const int PBT_POWERSETTINGCHANGE = 0x8013;
        const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        /// <summary>
        /// 隐藏任务栏上的图标
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// SetWindowLong writes this as the whole extended style, so the window becomes a tool
        /// window with no taskbar button and every other extended-style bit is cleared.
        /// </summary>
        public const int WS_EX_TOOLWINDOW = 0x80;
        /// <summary>
        /// Raises Elapsed on a thread-pool thread, so every UI write in the handler goes through
        /// the Dispatcher.
        /// </summary>
        System.Timers.Timer _timer;



        bool _isACMode;
        /// <summary>
        /// true for AC power, false for battery power
        /// </summary>
        public bool IsACMode
        {
            get
            {
                return _isACMode;
            }
            set
            {
                // An unchanged value returns early, so the rest runs once per real switch between
                // AC and battery; beyond storing the value, the setter only writes a log line when
                // App.UserOverLock is false.
                if (_isACMode == value)
                    return;
                _isACMode = value;

                if (App.UserOverLock == false)
                {
                    LogWriter<MainWindow2>.log_info("!App.UserOverLock == true, force return", "Set_IsACMode");
                }
            }
        }

        /// <summary>
        /// Created in SourceInitialized and disposed in OnClosed; it lives as long as the window.
        /// </summary>
        public System.Windows.Forms.NotifyIcon _targetNotifyIcon;
        private void SetNotifyIcon(string iconPrefix)
        {
            var appIcon = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Images/" + iconPrefix + "Orb.ico")).Stream;
            _targetNotifyIcon.Icon = new System.Drawing.Icon(appIcon);
        }

        private void _targetNotifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Clicking the tray icon toggles the window, and polling runs only while the window is
            // visible.
            if (Visibility == System.Windows.Visibility.Hidden)
            {
                // Anchors the window near the bottom-right of the primary screen, 20 px from the
                // right edge and 40 px from the bottom; a 1920x1080 screen and a 300x200 window
                // give Left 1600 and Top 840.
                this.Left = SystemParameters.PrimaryScreenWidth - this.Width - 20;
                this.Top = SystemParameters.PrimaryScreenHeight - this.Height - 40;
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = System.Windows.WindowState.Normal;
                }
                this.Show();
                if (_timer != null)
                {
                    _timer.Start();
                }
            }
            else if (Visibility == System.Windows.Visibility.Visible)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                }
                this.Hide();
            }
        }

        Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");
        /// <summary>
        /// Passed by ref to RegisterPowerSettingNotification, which a readonly field would not
        /// allow outside a constructor.
        /// </summary>
        Guid GUID_ACDC_POWER_SOURCE = new Guid("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");
        Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid("A7AD8041-B45A-4CAE-87A3-EECBB468A9E1");





        /// <summary>
        /// 初始化<see cref="MainWindow2"/>类的新实例。
        /// </summary>
        public MainWindow2()
        {
            InitializeComponent();

            // Setup waits for SourceInitialized because SetWindowLong, the power registration and
            // the message hook all need the native window handle.
            this.SourceInitialized += MainWindow2_SourceInitialized;
            this.MouseDown += MainWindow2_MouseDown;
        }

        void MainWindow2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// 引发 <see cref="E:System.Windows.Window.Closed" /> 事件。
        /// </summary>
        /// <param name="e">包含事件数据的 <see cref="T:System.EventArgs" />。</param>
        protected override void OnClosed(EventArgs e)
        {
            if (_timer != null)
            {
                try
                {
                    _timer.Stop();
                    _timer.Elapsed -= _timer_Elapsed;
                    _timer.Close();
                }
                catch
                {
                }
            }
            if (_targetNotifyIcon != null)
            {
                // The handler is removed before disposal so a late tray click cannot show a
                // closing window.
                _targetNotifyIcon.MouseClick -= _targetNotifyIcon_MouseClick;
                // Hiding the icon first removes it from the tray at once instead of leaving it
                // until the mouse passes over it.
                _targetNotifyIcon.Visible = false;
                _targetNotifyIcon.Dispose();
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// 注册电源设置变化通知
        /// </summary>
        [DllImport("User32", EntryPoint = "RegisterPowerSettingNotification", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);



        /// <summary>
        /// 隐藏任务栏图标
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="nIndex"></param>
        /// <param name="dwWinLong"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwWinLong);


        /// <summary>
        /// 初始化窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void MainWindow2_SourceInitialized(object sender, EventArgs e)
        {
            //初始化带进程相关的图标
            try
            {
                _targetNotifyIcon = new System.Windows.Forms.NotifyIcon();
                SetNotifyIcon("Red");
                _targetNotifyIcon.MouseClick += _targetNotifyIcon_MouseClick;
                _targetNotifyIcon.Visible = true;

                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                SetWindowLong(hwnd, GWL_EXSTYLE, WS_EX_TOOLWINDOW);

                // The returned registration handle is discarded; notifications arrive at this
                // window as WM_POWERBROADCAST and reach WndProc through the hook added below.
                RegisterPowerSettingNotification(hwnd, ref GUID_ACDC_POWER_SOURCE, DEVICE_NOTIFY_WINDOW_HANDLE);
                var source = HwndSource.FromHwnd(hwnd);
                source.AddHook(WndProc);

                this.textBlockGPUModel.Text = App.GPUDefaultData.MachineName;
                this.textBlockGPUMemorySize.Text = string.Format(
                    "MemorySize : {0}{1}",
                    App.GPUDefaultData.GPURamSize / 1000,
                    App.GPUDefaultData.RamType);
                // The checkbox is set before its handlers are attached, so the initial state does
                // not fire them and write back to App.UserOverLock.
                this.checkBoxOverLock.IsChecked = App.UserOverLock;
                this.buttonApply.IsEnabled = App.UserOverLock;
                this.checkBoxOverLock.Unchecked += checkBoxOverLock_Unchecked;
                this.checkBoxOverLock.Checked += checkBoxOverLock_Checked;

                // Only this model gets the clock slider, ranging from the default boost clock up
                // to 110 percent of it; a boost clock of 1000 gives 1000 to 1100.
                if (App.MachineName.ToUpper() == "G750JM")
                {
                    this.stackPanelSliderControl.Visibility =
                    System.Windows.Visibility.Visible;
                    var min = App.GPUDefaultData.DefaultBoostClock;
                    var max = App.GPUDefaultData.DefaultBoostClock * 110 / 100;
                    this.textBlockMinimize.Text = min.ToString();
                    this.textBlockMaximize.Text = max.ToString();

                    this.sliderGPUClock.Value = min;
                    this.sliderGPUClock.Minimum = min;
                    this.sliderGPUClock.Maximum = max;
                }
                else
                {
                    this.stackPanelSliderControl.Visibility = System.Windows.Visibility.Hidden;
                }

                //隐藏窗体
                Hide();
            }
            catch
            {
            }

            // Created outside the try, so polling starts even when the UI setup throws; it also
            // runs while the window is hidden until the first tray click shows it and a later one
            // hides it.
            _timer = new System.Timers.Timer();
            _timer.Elapsed += _timer_Elapsed;
            _timer.Interval = 3000;
            _timer.Start();


        }

        void checkBoxOverLock_Unchecked(object sender, RoutedEventArgs e)
        {
            // Both checkbox handlers read IsChecked rather than trusting which event fired, and
            // treat null (indeterminate) as off, keeping App.UserOverLock and the Apply button in
            // step.
            if (this.checkBoxOverLock.IsChecked == null ||
                this.checkBoxOverLock.IsChecked.Value == false)
            {
                App.UserOverLock = false;
                this.buttonApply.IsEnabled = false;
                return;
            }

            App.UserOverLock = true;
            this.buttonApply.IsEnabled = true;

        }

        void checkBoxOverLock_Checked(object sender, RoutedEventArgs e)
        {
            if (this.checkBoxOverLock.IsChecked == null ||
                this.checkBoxOverLock.IsChecked.Value == false)
            {
                App.UserOverLock = false;
                this.buttonApply.IsEnabled = false;
                return;
            }

            App.UserOverLock = true;
            this.buttonApply.IsEnabled = true;
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer timer = sender as System.Timers.Timer;
            if (timer == null)
                return;

            // Stopping here and restarting at the end keeps a slow read from overlapping the next
            // tick, so the 3-second interval counts from the end of each tick.
            timer.Stop();
            try
            {

                //读取风扇转速
                {
                    try
                    {
                        // Each fan read has its own try, so a fan failure skips only that value
                        // and the GPU read still runs.
                        int cpuFanSpeed = int.MinValue;
                        if (!ACPIHelper.get_cpu_fan_speed(out cpuFanSpeed))
                        {
                            LogWriter<MainWindow2>.log_info("get_cpu_fan_speed failed", "_timer_Elapsed");
                        }
                        else
                        {
                            // Invoke is synchronous, so the UI is updated before the tick goes on.
                            this.textBlockCPUFanSpeed.Dispatcher.Invoke(
                            () =>
                            {
                                this.textBlockCPUFanSpeed.Text = cpuFanSpeed.ToString();
                            });
                        }
                    }
                    catch//ignore fan error
                    {
                    }

                    try
                    {
                        int gpuFanSpeed = int.MinValue;
                        if (!ACPIHelper.get_gpu_fan_speed(out gpuFanSpeed))
                        {
                            LogWriter<MainWindow2>.log_info("get_gpu_fan_speed failed", "_timer_Elapsed");
                        }
                        else
                        {
                            this.textBlockGPUFanSpeed.Dispatcher.Invoke(
                            () =>
                            {
                                this.textBlockGPUFanSpeed.Text = gpuFanSpeed.ToString();
                            });
                        }
                    }
                    catch//ignore fan error
                    {
                    }
                }

                string gpu_info = string.Empty;
                // Up to three attempts, 10 ms apart; the loop ends early on the first success.
                for (int i = 0; i < 3; i++)
                {
                    bool succeed = NavpiWrapper.NavpiGPUProvider.read_gpu_info(ref gpu_info);
                    if (succeed)
                        break;
                    System.Threading.Thread.Sleep(10);
                }

                // Emptiness of the string, not the returned flag, decides whether anything is
                // parsed, so failing all three attempts leaves it empty and only a log line is
                // written.
                if (string.IsNullOrEmpty(gpu_info))
                {
                    LogWriter<MainWindow2>.log_info(
                        "read_gpu_info failed",
                        "_timer_Elapsed");
                }
                else
                {
                    int cur_fan = int.MinValue;
                    int cur_powerlimit = int.MinValue;
                    //解析数据
                    int gpu_temperature = int.MinValue;
                    int cur_gpu_clock = int.MinValue;
                    int cur_memory_clock = int.MinValue;
                    if (!GPUInfoParser.read_gpu_variable_data2(
                            gpu_info,
                            out cur_gpu_clock,
                            out cur_memory_clock,
                            out gpu_temperature,
                            out cur_fan,
                            out cur_powerlimit))
                    {

                        LogWriter<MainWindow2>.log_info(
                            "read_gpu_variable_data2 failed",
                            "_timer_Elapsed");
                    }
                    else
                    {

                        // Only clock, memory clock and temperature are shown; the other parsed
                        // values are not displayed.
                        Action act = () =>
                        {

                            
                            this.textBlockGpuClock.Text = cur_gpu_clock.ToString();
                            this.textBlockGpuMemoryClock.Text = cur_memory_clock.ToString();
                            this.textBlockGpuTemprerature.Text = gpu_temperature.ToString();
                        };

                        try
                        {
                            // An exception from the UI update is swallowed so the timer is still
                            // restarted below.
                            this.Dispatcher.Invoke(act);
                        }
                        catch
                        {

                        }
                    }
                }



            }
            catch (Exception ex)
            {
                // Any other failure in the tick is logged, and the code after this block still
                // restarts the timer.
                LogWriter<MainWindow2>.log_error(
                        ex.Message,
                        ex.HResult,
                        "_timer_Elapsed");
            }

            if (timer != null)
            {
                timer.Start();
            }

        }
        #region WndProc

        /// <summary>
        /// Always returns zero and never sets handled, so WPF still processes every message after
        /// this hook.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                switch (msg)
                {

                    case WM_POWERBROADCAST:
                        {
                            this.OnPowerBroadcast(wParam, lParam);
                        }
                        break;
                }
            }
            catch
            {
            }

            return IntPtr.Zero;

        }


        private void OnPowerBroadcast(IntPtr wParam, IntPtr lParam)
        {
            if (wParam.ToInt32() == PBT_POWERSETTINGCHANGE)
            {
                // For a power-setting change, lParam points to a POWERBROADCAST_SETTING whose Data
                // follows the GUID and length.
                var settings = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
                if (settings.PowerSetting == GUID_ACDC_POWER_SOURCE)
                {
                    // Is AC Power Mode
                    this.IsACMode = (settings.Data == 0);
                }
            }
        }

        #endregion

        /// <summary>
        /// Mirrors the Win32 struct layout; Data is read as one byte, which on little-endian
        /// Windows is the low byte of the value, enough to tell the power-source values apart.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public Byte Data;
        }

        #region basic_func


        void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing runs OnClosed, which stops the timer and removes the tray icon.
            Close();
        }

        
        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            // The slider is read here on the UI thread, because the worker thread may not touch
            // WPF controls.
            double value = this.sliderGPUClock.Value;
            System.Threading.Thread thr = new System.Threading.Thread(
                (object data) =>
                {
                    try
                    {
                        GPUOverLockHelper.set_overlock((double)data);
                    }
                    catch
                    {
                    }
                });

            // A background thread does not keep the process alive after the window closes, and any
            // exception from set_overlock is swallowed on that thread.
            thr.IsBackground = true;
            thr.Start(value);
        }

        void buttonMinimize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same effect as hiding from the tray icon: polling pauses until the window is
                // shown again.
                _timer.Stop();
                Hide();
            }
            catch
            {
            }
        }
        #endregion
    }
}
