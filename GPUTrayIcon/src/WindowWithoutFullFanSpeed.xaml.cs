/*
 * Runs a small always-on-top-capable monitor window with a tray icon that shows CPU and GPU fan
 * speeds, GPU clocks, temperature and memory details, and switches the GPU between an overclocked
 * and a default clock when the machine moves between AC and battery power. The SourceInitialized
 * handler does the setup: it hooks WndProc, builds the tray menu and timer, then on a background
 * thread loads App.GPUDefaultData, opens the NavpiGPUProvider and registers for AC/DC
 * notifications. WndProc routes power broadcasts to IsACMode, WM_COPYDATA text to
 * do_copy_data_action and a named show message to ThisShow. A 3-second timer polls sensors through
 * ACPIHelper and _gpuProvider, and App.UserOverLock is the shared overclock preference that the
 * toggle, copy-data commands, the AC/DC setter and OnClosed all read or write.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using NavpiWrapper;

using System.Diagnostics;

namespace GPUTrayIcon
{
    public partial class WindowWithoutFullFanSpeed : Window
    {
        #region API for power settings events
        /// <summary>
        /// Managed mirror of the payload that WM_POWERBROADCAST carries in lParam for a
        /// power-setting change; sequential layout with 4-byte packing keeps the fields at the
        /// offsets the native struct uses. Data holds only the first byte of the variable-length
        /// value, which is all OnPowerBroadcast compares.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }
        /// <summary>
        /// WM_POWERBROADCAST is the window message id, PBT_POWERSETTINGCHANGE the wParam that marks
        /// a power-setting change, and DEVICE_NOTIFY_WINDOW_HANDLE tells
        /// RegisterPowerSettingNotification that the recipient is a window handle, so notifications
        /// arrive through WndProc.
        /// </summary>
        const int WM_POWERBROADCAST = 0x0218;
        const int PBT_POWERSETTINGCHANGE = 0x8013;
        const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        /// <summary>
        /// Asks Windows to send this window WM_POWERBROADCAST messages whenever the power setting
        /// with the given GUID changes; the Guid is passed by ref because the native function takes
        /// a pointer.
        /// </summary>
        [DllImport(@"User32", EntryPoint = "RegisterPowerSettingNotification", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);
        #endregion

        /// <summary>
        /// Built once from the action key: for a key K the pattern reads K:(?&lt;K&gt;[\w]+), a
        /// named group with the same name as the key that captures the word characters after "K:".
        /// For K:1 the group value is "1".
        /// </summary>
        private static readonly string _gpuOverClockPattern = string.Format ("{0}:(?<{0}>{1})", GAMING_CENTER_ACTION.GPU_OVERCLOCK, "[\\w]+");

        /// <summary>
        /// Polling timer; Elapsed runs on a thread-pool thread, so every UI update from it goes
        /// through Dispatcher.Invoke.
        /// </summary>
        private System.Timers.Timer _timer = null;
        /// <summary>
        /// Starts false, so the window behaves as on battery until the first AC/DC notification
        /// flips it through IsACMode.
        /// </summary>
        private bool _isACMode = false;
        /// <summary>
        /// Replaced with a fresh instance on resume and set to null on suspend; the timer checks it
        /// for null and IsValid before each read.
        /// </summary>
        private NavpiGPUProvider _gpuProvider = null;
        private System.Windows.Forms.NotifyIcon _targetNotifyIcon = null;
        private System.Windows.Forms.ContextMenu _contextMenu = null;
        /// <summary>
        /// Set true on a left press that starts DragMove and cleared on left button release.
        /// </summary>
        private bool _isPressed = false;

        /// <summary>
        /// Setting this moves the UI between AC and battery layouts and, when the user has enabled
        /// overclocking, applies the matching GPU clock. Re-assigning the current value does
        /// nothing, so repeated identical notifications cause no clock changes.
        /// </summary>
        public bool IsACMode
        {
            get
            {return _isACMode;}
            set
            {
                // Equal values return before the timestamp and UI are touched; this also means an
                // initial battery notification, matching the starting false, changes nothing.
                if (_isACMode == value)
                {
                    return;
                }
                _isACMode = value;
                // Read by the timer, which waits 8 seconds after this moment before it changes
                // textBlockMark visibility, giving the clock change time to take effect.
                _enterACModeChangeTime = DateTime.Now;
                if (value)
                {
                    _enterACModeTime = DateTime.Now;
                    try
                    {
                        // On AC the toggle becomes usable and shows the stored preference; called
                        // from WndProc on the UI thread, Invoke runs the delegate inline, and any
                        // exception is swallowed.
                        Dispatcher.Invoke (new Action (() =>
                                    {
                                        power4GearStatusControl.IsEnabled = true;
                                        power4GearStatusControl.Power4GearON = App.UserOverLock;
                                        power4GearStatusControl.Opacity = 1;
                                        textBlockACNotify.Visibility = System.Windows.Visibility.Visible;
                                        // textBlockMark moves to row 1 on AC and row 2 on battery,
                                        // so the AC notice takes its place in the grid.
                                        Grid.SetRow (textBlockMark, 1);
                                    }), null);
                    }
                    catch
                    {
                    }

                }
                else
                {
                    try
                    {
                        Dispatcher.Invoke (new Action (() =>
                                    {
                                        power4GearStatusControl.IsEnabled = false;
                                        power4GearStatusControl.Power4GearON = false;
                                        power4GearStatusControl.Opacity = 0.3;
                                        textBlockACNotify.Visibility = System.Windows.Visibility.Collapsed;
                                        Grid.SetRow (textBlockMark, 2);
                                    }), null);
                    }
                    catch
                    {
                    }
                }
                // With overclocking off in the preference, only the UI changes; no clock is
                // written in either direction.
                if (App.UserOverLock == false)
                {
                    LogWriter<MainWindow2>.log_info ("!App.UserOverLock == true, force return", "Set_IsACMode");
                    return;
                }
                if (value)
                {
                    // Clock writes run on background threads so the UI thread is not blocked, and
                    // background threads do not keep the process alive; failures are swallowed.
                    new Thread (() =>
                    {
                        try
                        {
                            GPUOverLockHelper.set_overlock (App.MachineName);
                        }
                        catch
                        {
                        }
                    })
                    { IsBackground = true }.Start ();
                }
                else
                {
                    new Thread (() =>
                    {
                        try
                        {
                            GPUOverLockHelper.set_default_clock ();
                        }
                        catch
                        {
                        }
                    })
                    { IsBackground = true }.Start ();
                }
            }
        }

        /// <summary>
        /// Loads Logo.ico from the application's resources through a pack URI and hands the stream
        /// to a System.Drawing.Icon for the tray icon.
        /// </summary>
        private void SetNotifyIcon()
        {
            var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Images/Logo.ico")).Stream;
            _targetNotifyIcon.Icon = new System.Drawing.Icon(iconStream);
        }

        /// <summary>
        /// Tears down the GPU provider before sleep and builds a new one on wake, so the timer
        /// never uses a handle that spanned a suspend.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    try
                    {
                        // A new provider is created even if initialize fails; the timer then skips
                        // it through its IsValid check.
                        _gpuProvider = new NavpiGPUProvider ();
                        if (_gpuProvider.initialize() == false)
                        {
                            LogWriter<MainWindowMaster>.log_info ("NavpiGPUProvider::initialize failed", "SystemEvents_PowerModeChanged");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter<MainWindowMaster>.log_error (ex.Message, ex.HResult, "SystemEvents_PowerModeChanged");
                    }
                    break;
                case Microsoft.Win32.PowerModes.Suspend:
                    try
                    {
                        try
                        {
                            // If _gpuProvider is already null the resulting exception is caught
                            // and logged by the inner catch, and the finally still clears the
                            // field.
                            if (_gpuProvider.un_initialize() == false)
                            {
                                LogWriter<MainWindowMaster>.log_info ("NavpiGPUProvider::un_initialize failed", "SystemEvents_PowerModeChanged");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter<MainWindowMaster>.log_error (ex.Message, ex.HResult, "SystemEvents_PowerModeChanged");
                        }
                    }
                    finally
                    {
                        // Clearing the field makes the timer's null check skip all GPU reads until
                        // Resume creates a new provider.
                        _gpuProvider = null;
                    }
                    break;
                case Microsoft.Win32.PowerModes.StatusChange:
                default:
                    break;
            }
        }

        /// <summary>
        /// _enterACModeChangeTime starts at DateTime.MinValue so the 8-second wait in the timer is
        /// already over before the first AC/DC change.
        /// </summary>
        private DateTime _enterACModeTime = DateTime.Now;
        private DateTime _enterACModeChangeTime = DateTime.MinValue;
        /// <summary>
        /// Saved once the HWND exists; the background setup needs it to register power
        /// notifications and the special show message.
        /// </summary>
        private IntPtr _curWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Power-setting GUIDs kept as mutable fields because RegisterPowerSettingNotification
        /// takes them by ref; GUID_ACDC_POWER_SOURCE is the one registered and the one
        /// OnPowerBroadcast compares against.
        /// </summary>
        Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid (0xBA3E0F4D, 0xB817, 0x4094, 0xA2, 0xD1, 0xD5, 0x63, 0x79, 0xE6, 0xA0, 0xF3);
        Guid GUID_ACDC_POWER_SOURCE = new Guid (0x5D3E9A59, 0xE9D5, 0x4B00, 0xA6, 0xBD, 0xFF, 0x34, 0xFF, 0x51, 0x65, 0x48);
        Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid (0xA7AD8041, 0xB45A, 0x4CAE, 0x87, 0xA3, 0xEE, 0xCB, 0xB4, 0x68, 0xA9, 0xE1);

        /// <summary>
        /// Setup that needs the native window handle is deferred to SourceInitialized, the first
        /// point where the HWND exists.
        /// </summary>
        public WindowWithoutFullFanSpeed()
        {
            this.InitializeComponent();
            this.SourceInitialized += new System.EventHandler(MainWindowMaster_SourceInitialized);
        }

        /// <summary>
        /// Pauses polling while minimized and resumes it when restored to Normal; a Maximized state
        /// leaves the timer as it is.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                }
            }
            else
            {
                if (WindowState == WindowState.Normal)
                {
                    if (_timer != null)
                    {
                        _timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here: the WndProc hook is added before anything can send messages, the
        /// timer is created stopped so only ThisShow starts it, and the GPU work runs on a
        /// background thread so the window can appear before the device is read. The whole body is
        /// wrapped so a setup failure is logged instead of crashing.
        /// </summary>
        private void MainWindowMaster_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                IntPtr handle = (new WindowInteropHelper(this)).Handle;
                // Without this hook WM_COPYDATA, WM_POWERBROADCAST and the show message would
                // never reach WndProc.
                HwndSource.FromHwnd(handle).AddHook(new HwndSourceHook(WndProc));
                _curWindowHandle = handle;
                // The toggle starts off, dimmed and disabled; it is enabled only once IsACMode
                // becomes true.
                power4GearStatusControl.Power4GearON = false;
                power4GearStatusControl.Opacity = 0.3;
                power4GearStatusControl.IsEnabled = false;

                this.MouseLeftButtonDown += MainWindowMaster_MouseDown;
                this.MouseLeftButtonUp += MainWindowMaster_MouseLeftButtonUp;
                // These are static events, so OnClosed must remove the handlers or they would keep
                // this window referenced.
                Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

                _targetNotifyIcon = new System.Windows.Forms.NotifyIcon();
                SetNotifyIcon();
                _targetNotifyIcon.Visible = true;

                _contextMenu = new System.Windows.Forms.ContextMenu();
                // Open shows and restores the window; it takes the same lock on this as the
                // minimize and close buttons so these actions do not interleave.
                _contextMenu.MenuItems.Add(0, new System.Windows.Forms.MenuItem(App.cls_lang.TrayICON_Open, (x, y) =>
                {
                    bool isTaked = false;
                    try
                    {
                        // Monitor.Enter with the ref flag lets the finally release the lock only
                        // if it was actually taken.
                        Monitor.Enter(this, ref isTaked);
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                ThisShow();
                            }), null);
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        if (isTaked)
                        {
                            Monitor.Exit(this);
                        }
                    }
                }));
                // Exit is the only path in this window that calls Close and so reaches OnClosed;
                // the close button only hides.
                _contextMenu.MenuItems.Add(1, new System.Windows.Forms.MenuItem(App.cls_lang.TrayICON_Exit, (x, y) =>
                {
                    bool isTaked = false;
                    try
                    {
                        Monitor.Enter(this, ref isTaked);
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                this.Close();
                            }));
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        if (isTaked)
                        {
                            Monitor.Exit(this);
                        }
                    }
                }));
                _targetNotifyIcon.ContextMenu = _contextMenu;

                // Fires every 3000 ms, but each handler stops it at entry and restarts it in
                // finally, so the gap is measured from the end of one read to the start of the
                // next.
                _timer = new System.Timers.Timer();
                _timer.Elapsed += _timer_Elapsed;
                _timer.Interval = 3000;
                _timer.Stop();

                // When launched by the task scheduler the window starts hidden with no taskbar
                // entry, and the timer stays stopped until the user opens it from the tray or a
                // show message arrives.
                if (App.StartFromTaskScheduler)
                {
                    ShowInTaskbar = false;
                    this.Hide();
                }
                else
                {
                    ThisShow();
                }
                // Loads the GPU baseline off the UI thread; the process shuts down if it cannot be
                // loaded.
                new Thread (() =>
                {
                    var tCount = 0;
                    // Up to 10 outer attempts, since tCount runs 0 through 9 before the
                    // post-increment test fails; the loop also ends early once App.GPUDefaultData
                    // is set.
                    while (tCount++ < 10 && App.GPUDefaultData == null)
                    {
                        var isSuccess = false;
                        var retryCount = 0;
                        var gpuInfoData = string.Empty;
                        // Each outer attempt tries read_gpu_info up to 3 times, 10 ms apart,
                        // stopping at the first success; exceptions count as failures.
                        while (retryCount < 3)
                        {
                            try
                            {
                                isSuccess = NavpiGPUProvider.read_gpu_info (ref gpuInfoData);
                            }
                            catch
                            {
                            }
                            if (isSuccess)
                            {
                                break;
                            }
                            Thread.Sleep(10);
                            retryCount++;
                        }
                        // An empty buffer skips parsing and moves on to the next outer attempt
                        // without any extra delay.
                        if (string.IsNullOrEmpty(gpuInfoData))
                        {
                            LogWriter<MainWindowMaster>.log_info(string.Format("read_gpu_info failed with time count : {0}", tCount), "MainWindowMaster_SourceInitialized");
                            continue;
                        }
                        GPUDefaultData gpuDefaultData = null;
                        // Machines whose name contains a particular model tag use a separate
                        // base-data parser; all others use read_gpu_base_data.
                        if (App.MachineName.ToUpper().Contains("G750JM"))
                        {
                            if (GPUInfoParser.read_gpu_base_data_for_JM_model(gpuInfoData, out gpuDefaultData) == false)
                            {
                                LogWriter<MainWindowMaster>.log_info("read_gpu_base_data_for_JM_model failed", "MainWindowMaster_SourceInitialized");
                            }
                        }
                        else
                        {
                            if (GPUInfoParser.read_gpu_base_data(gpuInfoData, out gpuDefaultData) == false)
                            {
                                LogWriter<MainWindowMaster>.log_info("read_gpu_base_data failed", "MainWindowMaster_SourceInitialized");
                            }
                        }
                        // A failed parse leaves gpuDefaultData null, so this assignment keeps the
                        // outer loop going for another attempt.
                        App.GPUDefaultData = gpuDefaultData;

                    }
                    // After all 10 attempts with no data, the user is told and the application
                    // exits with code -1; Shutdown is marshalled to the UI thread because this is
                    // a worker thread.
                    if (App.GPUDefaultData == null)
                    {
                        MessageBox.Show("BRIVERIA GPU Tweak Initialize Failed");
                        var curApp = (App)Application.Current;
                        curApp.Dispatcher.Invoke(new Action(() => curApp.Shutdown(-1)));
                        return;
                    }
                    try
                    {
                        // The provider is stored even when initialize fails; the timer's IsValid
                        // check decides whether it is used.
                        _gpuProvider = new NavpiGPUProvider();
                        if (_gpuProvider.initialize() == false)
                        {
                            LogWriter<MainWindowJM>.log_info ("NavpiGPUProvider::initialize", "MainWindowJM_SourceInitialized");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter<MainWindowJM>.log_error (ex.Message, ex.HResult, "MainWindowJM_SourceInitialized");
                    }
                    try
                    {
                        // UI-bound setup runs on the dispatcher: default-value check, power
                        // notification registration, the toggle handler and the static GPU
                        // details. AC/DC messages reach WndProc only after the registration inside
                        // this block.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            var curApp = (App)Application.Current;
                            curApp.check_read_default_value_for_JM(App.GPUDefaultData.DefaultBoostClock);
                            // register power events
                            RegisterPowerSettingNotification(_curWindowHandle, ref GUID_ACDC_POWER_SOURCE, DEVICE_NOTIFY_WINDOW_HANDLE);

                            power4GearStatusControl.Power4GearON = false;
                            power4GearStatusControl.Opacity = 0.3;
                            // When the user flips the toggle, the new state becomes
                            // App.UserOverLock and is applied at once on a background thread; the
                            // toggle is only enabled on AC, so this path runs in AC mode.
                            power4GearStatusControl.Power4GearChangeEvent += () =>
                                {
                                    try
                                    {
                                        App.UserOverLock = power4GearStatusControl.Power4GearON;
                                        if (App.UserOverLock)
                                        {
                                            new Thread (() =>
                                            {
                                                try
                                                {
                                                    GPUOverLockHelper.set_overlock(App.MachineName);
                                                }
                                                catch
                                                {
                                                }
                                            })
                                            { IsBackground = true }.Start();
                                        }
                                        else
                                        {
                                            new Thread (() =>
                                            {
                                                try
                                                {
                                                    GPUOverLockHelper.set_default_clock();
                                                }
                                                catch
                                                {
                                                }
                                            })
                                            { IsBackground = true }.Start();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                };
                            textBlockValueMemoryType.Text = App.GPUDefaultData.RamType;
                            // The displayed memory size is the stored value plus one, so a
                            // GPURamSize of 3 shows as "4".
                            textBlockValueMemorySize.Text = (App.GPUDefaultData.GPURamSize + 1).ToString();
                            textBlockGPUModelName.Text = App.GPUDefaultData.MachineName;
                            MouseDown += MainWindowMaster_MouseDown;
                            // Uses the same App.NotifyShowMsg name that WndProc compares each
                            // incoming message against to call ThisShow.
                            WindowHelper.RegistrySpecialWindowMessage(_curWindowHandle, App.NotifyShowMsg);
                        }), null);
                    }
                    catch
                    {
                    }

                })
                { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                LogWriter<MainWindowMaster>.log_error (ex.Message, ex.HResult, "MainWindowMaster_SourceInitialized");
            }
        }

        /// <summary>
        /// Refreshes the last logged-on user's SID in App on every session change; the reason cases
        /// themselves take no action, and any exception is swallowed.
        /// </summary>
        void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            try
            {
                App.update_lastLoggedUserSid();
                switch (e.Reason)
                {
                    case Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect:
                        break;
                    case Microsoft.Win32.SessionSwitchReason.ConsoleConnect:
                        break;
                    case Microsoft.Win32.SessionSwitchReason.RemoteDisconnect:
                        break;
                    case Microsoft.Win32.SessionSwitchReason.RemoteConnect:
                        break;
                    case Microsoft.Win32.SessionSwitchReason.SessionLogoff:
                        break;
                    case Microsoft.Win32.SessionSwitchReason.SessionLogon:
                        break;
                    case Microsoft.Win32.SessionSwitchReason.SessionLock:
                        break;
                    case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                        break;
                }

            }
            catch
            {
            }
        }

        private void MainWindowMaster_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isPressed = false;
        }

        /// <summary>
        /// A left press starts a native window drag, so the borderless window can be moved by
        /// dragging anywhere on it.
        /// </summary>
        private void MainWindowMaster_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                _isPressed = true;
                this.DragMove();
            }
        }

        private void _DGPUCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// Polls fan speeds, then in AC mode reads the raw GPU info string and parses clocks and
        /// temperature from it; fan values are shown without range checks or scaling. It stops and
        /// restarts its timer the same way _timer_Elapsed does.
        /// </summary>
        private void _timer_Elapsed_Org(object sender, ElapsedEventArgs e)
        {
            var timer = sender as System.Timers.Timer;
            if (timer == null)
            {
                return;
            }
            // Stopping first keeps a slow read from overlapping the next tick.
            timer.Stop();
            try
            {
                // cpu and gpu fan.
                var cpuFanSpeed = int.MinValue;
                try
                {
                    if (ACPIHelper.get_cpu_fan_speed(out cpuFanSpeed) == false)
                    {
                        LogWriter<MainWindow2>.log_info("get_cpu_fan_speed failed", "_timer_Elapsed");
                    }
                    else
                    {
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                textBlockValueCPUFanSpeed.Text = cpuFanSpeed.ToString();
                            }));
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                var gpuFanSpeed = int.MinValue;
                try
                {
                    if (ACPIHelper.get_gpu_fan_speed(out gpuFanSpeed) == false)
                    {
                        LogWriter<MainWindow2>.log_info("get_gpu_fan_speed failed", "_timer_Elapsed");
                    }
                    else
                    {
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                textBlockValueGPUFanSpeed.Text = gpuFanSpeed.ToString();
                            }));
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                
                // On battery only the fan speeds are refreshed; the return still passes through
                // finally, which restarts the timer.
                if (IsACMode == false)
                {
                    return;
                }

                var buffer = string.Empty;
                var retryCount = 0;
                var isSuccess = false;
                // Up to 3 reads 10 ms apart; unlike the startup loop, an exception here is not
                // caught inside the loop and ends the whole tick in the outer catch.
                while(retryCount < 3)
                {
                    isSuccess =  NavpiGPUProvider.read_gpu_info (ref buffer);
                    if (isSuccess)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                    retryCount++;
                }
                if (string.IsNullOrEmpty(buffer))
                {
                    LogWriter<MainWindow2>.log_info("read_gpu_info failed", "_timer_Elapsed");
                    return;
                }
                var fanSpeed = int.MinValue;
                var powerLimit = int.MinValue;
                var gpuTemperature = int.MinValue;
                var curGpuClock = int.MinValue;
                var curMemoryClock = int.MinValue;
                // The parser also returns fan speed and power limit, but only clock, memory clock
                // and temperature reach the UI.
                if (GPUInfoParser.read_gpu_variable_data2(buffer, out curGpuClock, out curMemoryClock, out gpuTemperature, out fanSpeed, out powerLimit) == false)
                {
                    LogWriter<MainWindow2>.log_info("read_gpu_variable_data2 failed", "_timer_Elapsed");
                    return;
                }
                try
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        textBlockValueGPUClock.Text = curGpuClock.ToString();
                        textBlockValueMemoryClock.Text = curMemoryClock.ToString();
                        textBlockValueGPUTemp.Text = gpuTemperature.ToString();
                    }));
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                LogWriter<MainWindow2>.log_error(ex.Message, ex.HResult, "_timer_Elapsed");
            }
            finally
            {
                // Restarting in finally means every exit path, including early returns and
                // exceptions, schedules the next tick.
                if (timer != null)
                {
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// The active poll: stops the timer, reads sensors only while App.IsLoggoned is true,
        /// pushes each value to the UI with its own Invoke, and restarts the timer in finally.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timer = sender as System.Timers.Timer;
            if (timer == null)
            {
                return;
            }
            // Stopping here and restarting in finally prevents overlapping ticks when a read takes
            // longer than the interval.
            timer.Stop();
            try
            {
                // cpu and gpu fan.
                if (App.IsLoggoned)
                {
                    var cpuFanSpeed = int.MinValue;
                    try
                    {
                        // Only readings from 1 to 255 are displayed, scaled by 100; a reading of
                        // 42 shows as "4200". A zero, negative or larger value leaves the previous
                        // text unchanged.
                        if (ACPIHelper.get_cpu_fan_speed(out cpuFanSpeed) == false)
                        {
                            LogWriter<MainWindow2>.log_info("get_cpu_fan_speed failed", "_timer_Elapsed");
                        }
                        else if (cpuFanSpeed >0 && cpuFanSpeed <= 255)
                        {
                            try
                            {
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    // Each value is marshalled separately, so a failure in one UI
                                    // update does not stop the others.
                                    textBlockValueCPUFanSpeed.Text = (cpuFanSpeed * 100).ToString();
                                }));
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    var gpuFanSpeed = int.MinValue;
                    try
                    {
                        if (ACPIHelper.get_gpu_fan_speed(out gpuFanSpeed) == false)
                        {
                            LogWriter<MainWindow2>.log_info("get_gpu_fan_speed failed", "_timer_Elapsed");
                        }
                        else if (gpuFanSpeed > 0 && gpuFanSpeed <= 255)
                        {
                            try
                            {
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueGPUFanSpeed.Text = (gpuFanSpeed * 100).ToString();
                                }));
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    // No provider, or one that failed to initialize, skips all GPU reads for this
                    // tick; finally still restarts the timer.
                    if (_gpuProvider == null || _gpuProvider.IsValid == false)
                    {
                        return;
                    }
                    var thermal = 0;
                    // Reads the temperature of GPU index 0; on failure the label shows the
                    // localized "data not available" text instead of a stale number.
                    var isSuccess = _gpuProvider.get_cur_temperatue(0, ref thermal);
                    if (isSuccess)
                    {
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueGPUTemp.Text = thermal.ToString();
                                }));
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                textBlockValueGPUTemp.Text = App.cls_lang.DataNotAvailable;
                            }));
                        }
                        catch
                        {
                        }
                    }

                    var gpuClock = 0;
                    var memoryClock = 0;
                    // Both clocks come from one call for GPU index 0, so they are shown or
                    // replaced by the unavailable text together.
                    var ret = _gpuProvider.get_cur_gpu_and_memory_clock(0, ref gpuClock, ref memoryClock);
                    if (ret)
                    {
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                textBlockValueMemoryClock.Text = memoryClock.ToString();
                            }));
                        }
                        catch
                        {
                        }

                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                textBlockValueGPUClock.Text = gpuClock.ToString();
                            }));
                        }
                        catch
                        {
                        }

                        try
                        {
                            var curTime = DateTime.Now;
                            // Success hides textBlockMark, but only after 8 seconds have passed
                            // since the last AC/DC change; before that its visibility is left
                            // alone.
                            if (curTime >= _enterACModeChangeTime.AddSeconds(8))
                            {
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockMark.Visibility = System.Windows.Visibility.Hidden;
                                }));
                            }
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                textBlockValueMemoryClock.Text = App.cls_lang.DataNotAvailable;
                            }));
                        }
                        catch
                        {
                        }

                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                textBlockValueGPUClock.Text = App.cls_lang.DataNotAvailable;
                            }));
                        }
                        catch
                        {
                        }

                        try
                        {
                            var curTime = DateTime.Now;
                            // Failure shows textBlockMark again, under the same 8-second wait
                            // after an AC/DC change.
                            if (curTime >= _enterACModeChangeTime.AddSeconds(8))
                            {
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockMark.Visibility = System.Windows.Visibility.Visible;
                                }));
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter<MainWindow2>.log_error(ex.Message, ex.HResult, "_timer_Elapsed");
            }
            finally
            {
                if (timer != null)
                {
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Brings the window up from hidden, minimized or background: starts polling, restores
        /// visibility and the taskbar entry, shows and raises it, then drops the native topmost
        /// flag so it comes to the front without staying pinned above other windows.
        /// </summary>
        private void ThisShow()
        {
            if (_timer != null)
            {
                _timer.Start();
            }

            if (Visibility == Visibility.Hidden)
            {
                Visibility = Visibility.Visible;
                ShowInTaskbar = true;
            }

            if (this.WindowState != WindowState.Normal)
            {
                this.WindowState = WindowState.Normal;
            }
            Show();
            Topmost = true;

            // The foreground and topmost calls use the process's main window handle, which is
            // expected to be this window.
            var ps = Process.GetCurrentProcess();
            Topmost = true;
            WindowHelper.SetForegroundWindow(ps.MainWindowHandle);
            CheckTopMostProperty(ps.MainWindowHandle, false);
        }

        /// <summary>
        /// Retry counter shared by both branches of CheckTopMostProperty and reset to 0 at the end
        /// of every call, so each call gets its own 10 attempts.
        /// </summary>
        private int setTopmostCount = 0;
        /// <summary>
        /// Repeats SetWindowPos with HWND_NOTOPMOST and checks IsWindowTopMost until it reports the
        /// expected state, at most 10 times with 100 ms sleeps; this blocks the calling thread for
        /// up to about one second.
        /// </summary>
        private void CheckTopMostProperty(IntPtr mainHandle, bool topmost)
        {
            if (topmost)
            {
                while (!WindowHelper.IsWindowTopMost(mainHandle))
                {
                    if (this.setTopmostCount >= 10)
                    {
                        break;
                    }
                    this.setTopmostCount++;
                    WindowHelper.SetWindowPos(mainHandle, WindowHelper.HWND_NOTOPMOST, (int)this.Left, (int)this.Top, (int)this.Width, (int)this.Height, 3U);
                    Thread.Sleep(100);
                }
            }
            else
            {
                // With topmost false the loop clears the native topmost state set in ThisShow,
                // stopping as soon as the window reports it is no longer topmost.
                while (WindowHelper.IsWindowTopMost(mainHandle) && this.setTopmostCount < 10)
                {
                    this.setTopmostCount++;
                    WindowHelper.SetWindowPos(mainHandle, WindowHelper.HWND_NOTOPMOST, (int)this.Left, (int)this.Top, (int)this.Width, (int)this.Height, 3U);
                    Thread.Sleep(100);
                }
            }
            // Resetting here lets the next call start counting from zero even after it ran out of
            // attempts.
            this.setTopmostCount = 0;
        }

        /// <summary>
        /// Stops polling before minimizing; OnStateChanged would also stop it, so either path
        /// leaves the timer stopped.
        /// </summary>
        private void ThisMinimize()
        {
            try
            {
                if (_timer != null)
                {
                    _timer.Stop();
                }
                WindowState = WindowState.Minimized;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hides the window and its taskbar entry but leaves the timer running, so readings keep
        /// refreshing while hidden; ThisShow undoes both.
        /// </summary>
        private void ThisHide()
        {
            try
            {
                ShowInTaskbar = false;
                Hide();
            }
            catch
            {
            }
        }

        //WndProc method
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                // RegisterWindowMessage returns the same id for the same name within a session, so
                // looking it up on each message finds the id another process uses to ask this
                // window to show itself.
                var wmShowMsg = WindowHelper.RegisterWindowMessage(App.NotifyShowMsg);
                if (msg == (int)wmShowMsg)
                {
                    try
                    {
                        ThisShow();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    switch (msg)
                    {
                        // The sender's CopyDataStruct is read from lParam, and its text is logged
                        // and passed to do_copy_data_action.
                        case WindowHelper.WM_COPYDATA:
                            CopyDataStruct cds = (CopyDataStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
                            string strMsg = cds.lpData;
                            LogWriter<MainWindowMaster>.log_info(String.Format("[WM_COPYDATA]Get Msg : {0}", strMsg), "WndProc");
                            do_copy_data_action(strMsg);
                            break;
                       // this msg is for power setting
                        case WM_POWERBROADCAST:
                            OnPowerBroadcast (wParam, lParam);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch
            {
            }
            // handled is never set, so WPF continues its normal processing of every message,
            // including the ones acted on here.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Sends text to another top-level window found by exact title, as WM_COPYDATA. Returns
        /// false for empty text or a missing window, and true when SendMessage returns without
        /// throwing, whatever the receiver did with the data.
        /// </summary>
        public static bool send_copy_data_msg_to_window(string windowName, string msg)
        {
            var bRet = false;
            if (string.IsNullOrEmpty(msg))
            {
                return bRet;
            }
            // FindWindow with a null class name matches on the window title alone.
            var windowHwnd = WindowHelper.FindWindow(null, windowName);
            if (windowHwnd == IntPtr.Zero)
            {
                LogWriter<MainWindow>.log_info("Can't find " + windowName, "send_copy_data_msg_to_window");
                return bRet;
            }
            CopyDataStruct cds;
            cds.dwData = IntPtr.Zero;
            cds.lpData = msg;
            // cbData counts the bytes of the text in the system default code page plus one for the
            // terminating null, so "abc" gives 4.
            cds.cbData = Encoding.Default.GetBytes(msg).Length + 1;

            try
            {
                // SendMessage is synchronous and returns only after the target window has
                // processed the message.
                WindowHelper.SendMessage(windowHwnd, WindowHelper.WM_COPYDATA, 0, ref cds);
                bRet = true;
            }
            catch (Exception ex)
            {
                LogWriter<MainWindow>.log_error (ex.Message, ex.HResult, "send_copy_data_msg_to_window");
            }
            return bRet;
        }

        /// <summary>
        /// Handles commands of the form Description,K:v from WM_COPYDATA: the first comma field
        /// must equal GAMING_CENTER_ACTION.Description, the second must carry the GPU overclock
        /// key, and a value of "1" turns overclocking on while anything else turns it off. Fields
        /// after the second are ignored.
        /// </summary>
        private void do_copy_data_action(string input)
        {
            if (string.IsNullOrEmpty (input))
            {
                return;
            }
            // Input with no comma gives a one-element array, so items[0] is always present and the
            // length check below guards items[1].
            var items = input.Split (new char[] { ',' });
            if (items [0] == GAMING_CENTER_ACTION.Description)
            {
                if (items.Length < 2)
                {
                    LogWriter<MainWindowMaster>.log_info ("items.Length < 2", "do_copy_data_action");
                    return;
                }
                // The pattern is unanchored, so the key may appear anywhere within the second
                // field.
                var isGpuOverClockMatched = System.Text.RegularExpressions.Regex.IsMatch (items [1], _gpuOverClockPattern);
                if (isGpuOverClockMatched == false)
                {
                    LogWriter<MainWindowMaster>.log_info ("gpuOVerClockPattern not matched", "do_copy_data_action");
                    return;
                }
                var gpuOverClockMatch = System.Text.RegularExpressions.Regex.Match (items [1], _gpuOverClockPattern);
                var gpuOVerClockStr = gpuOverClockMatch.Groups [GAMING_CENTER_ACTION.GPU_OVERCLOCK].Value;
                // Only the exact text "1" means on; "0", "true" or any other word means off.
                var gpuOverClockOn = (gpuOVerClockStr == "1");

                // On battery only the preference is stored; the IsACMode setter applies it when
                // the machine next switches to AC.
                if (IsACMode == false)
                {
                    App.UserOverLock = gpuOverClockOn;
                }
                else
                {
                    try
                    {
                        // On AC the toggle and App.UserOverLock are updated together on the UI
                        // thread so they stay in step, then the clock is written on a background
                        // thread.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            App.UserOverLock = power4GearStatusControl.Power4GearON = gpuOverClockOn;
                            if (App.UserOverLock)
                            {
                                new Thread (() =>
                                {
                                    try
                                    {
                                        GPUOverLockHelper.set_overlock(App.MachineName);
                                    }
                                    catch
                                    {
                                    }
                                })
                                { IsBackground = true }.Start();
                            }
                            else
                            {
                                new Thread (() =>
                                {
                                    try
                                    {
                                        GPUOverLockHelper.set_default_clock();
                                    }
                                    catch
                                    {
                                    }
                                    Thread.Sleep(500);
                                })
                                { IsBackground = true }.Start();
                            }
                        }));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps an AC/DC power-source notification onto IsACMode; other power settings and
        /// broadcast types are ignored.
        /// </summary>
        private void OnPowerBroadcast (IntPtr wParam, IntPtr lParam)
        {
            if ((int)wParam == PBT_POWERSETTINGCHANGE)
            {
                var setting = (POWERBROADCAST_SETTING) Marshal.PtrToStructure (lParam, typeof (POWERBROADCAST_SETTING));
                if (setting.PowerSetting == GUID_ACDC_POWER_SOURCE)
                {
                    // A Data value of 0 sets AC mode and any other value clears it; the setter
                    // ignores repeats.
                    IsACMode = setting.Data == 0;
                }
            }
        }

        /// <summary>
        /// Cleanup on exit: detaches static events, restores default clocks if overclocking is
        /// active, and disposes the tray menu, tray icon and timer before the base close.
        /// </summary>
        protected override void OnClosed (EventArgs e)
        {
            // Removing these handlers drops the static SystemEvents references to this window.
            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            // The default-clock write runs on a background thread, which does not keep the process
            // alive, so the UI thread sleeps 2.5 seconds to give it time to finish before shutdown
            // continues.
            if (IsACMode && App.UserOverLock)
            {
                new Thread (() => {
                    try
                    {
                        GPUOverLockHelper.set_default_clock ();
                    }
                    catch
                    {
                    }
                })
                { IsBackground = true }.Start();
                Thread.Sleep(2500);
            }

            try
            {
                try
                {
                    // Each disposal is wrapped separately so a failure in one does not skip the
                    // other, and the finally clears the field either way; disposing the NotifyIcon
                    // removes it from the tray.
                    if (_contextMenu != null)
                    {
                        _contextMenu.Dispose();
                    }
                }
                catch
                {
                }
            }
            finally
            {
                _contextMenu = null;
            }

            try
            {
                try
                {
                    if (_targetNotifyIcon != null)
                    {
                        _targetNotifyIcon.Dispose();
                    }
                }
                catch
                {
                }
            }
            finally
            {
                _targetNotifyIcon = null;
            }

            // Stopping and unhooking before Close keeps a pending tick from running against a
            // closing window.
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
            base.OnClosed(e);
        }

        /// <summary>
        /// Minimizes under the same lock on this that the tray Open and Exit items take, so these
        /// window actions run one at a time.
        /// </summary>
        private void buttonMinimize_Click(object sender, RoutedEventArgs e)
        {
            bool isTaked = false;
            try
            {
                Monitor.Enter(this, ref isTaked);
                try
                {
                    ThisMinimize();
                }
                catch
                {
                }
            }
            finally
            {
                if (isTaked)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// The close button only hides the window to the tray; the process keeps running and the
        /// application ends only through the tray's Exit item.
        /// </summary>
        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            bool isTaked = false;
            try
            {
                Monitor.Enter(this, ref isTaked);
                try
                {
                    ThisHide();
                }
                catch
                {
                }
            }
            finally
            {
                if (isTaked)
                {
                    Monitor.Exit(this);
                }
            }
        }
    }
}
