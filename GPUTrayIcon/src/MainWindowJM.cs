using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using GPUTrayIcon.Controls;
using Microsoft.Win32;
using NavpiWrapper;
using System.Windows.Forms;
namespace GPUTrayIcon
{
    /// <summary>
    /// MainWindowJM.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindowJM : Window
    {
        #region ==Power message==
        /// <summary>
        /// WM_POWERBROADCAST arrives in WndProc; when its wParam equals PBT_POWERSETTINGCHANGE,
        /// lParam points at a POWERBROADCAST_SETTING block for a setting registered with
        /// RegisterPowerSettingNotification.
        /// </summary>
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        /// <summary>
        /// Flag for a window-handle recipient, which the registration call below passes.
        /// </summary>
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        // Structures
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            /// <summary>
            /// The layout follows the native block: a 16-byte GUID, a 4-byte length, then the
            /// payload. Data maps only the first byte of the payload, which is all that
            /// OnPowerBroadcast tests.
            /// </summary>
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }
        // Methods
        [DllImport("User32", EntryPoint = "RegisterPowerSettingNotification", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterPowerSettingNotification(
                    IntPtr hRecipient,
                    ref Guid PowerSettingGuid,
                    Int32 Flags);
        #endregion // ==Power message==

        /// <summary>
        /// The running App, used for SwitchButtonWidth when placing the slider label and for the JM
        /// default-value check at startup.
        /// </summary>
        private App app_ = (App)System.Windows.Application.Current;
        /// <summary>
        /// Starts at construction time, so the check timer's 8-second wait after entering AC mode
        /// also counts from window creation; the setter resets it on each switch to mains power.
        /// </summary>
        private DateTime _enterACModeTime = DateTime.Now;
        /// <summary>
        /// MinValue keeps the textBlockMark updates in _timer_Elapsed off until the power source
        /// first changes, because MinValue plus 8 seconds is already in the past.
        /// </summary>
        private DateTime _enterACModeChangeTime = DateTime.MinValue;
        /// <summary>
        /// Stamped by buttonApply_Click just before a new clock is written; the check timer skips
        /// its work for 10 seconds after that. MinValue means there is no pause before the first
        /// apply.
        /// </summary>
        private DateTime _userApplyGpuClockTime = DateTime.MinValue;

        /// <summary>
        /// Both timers fire on thread-pool threads. Each handler stops its timer on entry and
        /// restarts it on exit, so ticks never overlap and each 3000 ms gap is measured from the
        /// end of the previous run.
        /// </summary>
        private System.Timers.Timer _uiUpdateTimer;
        private System.Timers.Timer _DGPUCheckTimer;
        /// <summary>
        /// False at start, so a first report of battery power hits the early return in the setter
        /// and changes nothing; the battery-style UI is already set up in SourceInitialized.
        /// </summary>
        private bool _isACMode;
        public bool IsACMode
        {
            get { return _isACMode; }
            // Called from OnPowerBroadcast on the UI thread. A repeated report of the same source
            // returns early, so the UI and hardware are touched only on a real change. Each change
            // stamps _enterACModeChangeTime, which opens the 8-second window in which
            // _timer_Elapsed shows or collapses textBlockMark.
            set
            {
                if (_isACMode == value)
                    return;
                _isACMode = value;
                _enterACModeChangeTime = DateTime.Now;
                bool fanFullSpeedOn = false;
                // On mains power the boost switch, slider and fan switch are enabled and the boost
                // switch shows the saved App.UserOverLock. Apply and Cancel stay as they are until
                // the slider moves.
                if (value)
                {
                    _enterACModeTime = DateTime.Now;
                    Action showdel = delegate()
                        {
                            power4GearStatusControl.IsEnabled = true;
                            power4GearStatusControl.Power4GearON = App.UserOverLock;
                            power4GearStatusControl.Opacity = 1.0;

                            silderUserOverLock.IsEnabled = true;
                            silderUserOverLock.Opacity = 1.0;

                            textBlockACNotify.Visibility = Visibility.Hidden;

                            GPUFanSpeedFullOnControl.IsEnabled = true;
                            // The fan switch mirrors the saved choice only while the boost switch
                            // is on. fanFullSpeedOn carries the result to the thread below.
                            // Dispatcher.Invoke runs synchronously, so the value is set before
                            // that thread starts; if Invoke throws, it stays false and the checker
                            // is not started.
                            fanFullSpeedOn = GPUFanSpeedFullOnControl.Power4GearON = App.UserOverLock ? App.UserGPUFanSpeedFullOn : false;
                            GPUFanSpeedFullOnControl.Opacity = 1.0;

                            // textBlockMark sits in grid row 1 on mains power and in row 3 on
                            // battery.
                            Grid.SetRow(textBlockMark, 1);
                        };
                    try { Dispatcher.Invoke(showdel); }
                    catch { }
                }
                else
                {
                    // On battery every control is greyed to 0.3 opacity and disabled, both
                    // switches are shown off and the AC notice is made visible. This delegate does
                    // not assign App.UserOverLock or App.UserGPUFanSpeedFullOn.
                    Action showdel = delegate()
                        {
                            power4GearStatusControl.IsEnabled = false;
                            power4GearStatusControl.Power4GearON = false;
                            power4GearStatusControl.Opacity = 0.3;

                            silderUserOverLock.IsEnabled = false;
                            silderUserOverLock.Opacity = 0.3;

                            buttonApply.IsEnabled = false;
                            buttonCancel.IsEnabled = false;

                            textBlockACNotify.Visibility = Visibility.Visible;

                            GPUFanSpeedFullOnControl.IsEnabled = false;
                            GPUFanSpeedFullOnControl.Power4GearON = false;
                            GPUFanSpeedFullOnControl.Opacity = 0.3;

                            Grid.SetRow(textBlockMark, 3);
                        };
                    try { Dispatcher.Invoke(showdel); }
                    catch { }
                }

                // Hardware writes run on background threads so the UI thread, which runs this
                // setter, is not held while the clock and fan calls complete. IsBackground lets
                // the process exit without waiting for them.
                if (value)
                {
                    new Thread(delegate()
                    {
                        try
                        {
                            // The saved user clock is written each time mains power returns with
                            // the boost on, including a value that was applied while on battery.
                            if (App.UserOverLock)
                                GPUOverLockHelper.set_overlock(App.UserGpuClock);
                            // The check timer is started only 2 seconds after the clock write;
                            // once running, it still waits until 8 seconds after entering AC mode
                            // before changing the fan.
                            Thread.Sleep(2000);
                            if (fanFullSpeedOn)
                                this._DGPUCheckTimer.Start();
                        }
                        catch
                        {
                        }
                    }) { IsBackground = true }.Start();
                }
                else
                {
                    // Off mains power the default clock is restored and full fan speed is turned
                    // off, whatever the saved choices. After 2 seconds the check timer is stopped
                    // so it cannot turn the fan back on.
                    new Thread(delegate()
                    {
                        try
                        {
                            GPUOverLockHelper.set_default_clock();
                            ACPIHelper.set_gpu_fan_full_speed(false);
                            Thread.Sleep(2000);
                            this._DGPUCheckTimer.Stop();
                        }
                        catch { }
                    }) { IsBackground = true }.Start();
                }
            }
        }

        #region Notify control
        /// <summary>
        /// Loads the tray icon from the Images/Logo.ico application resource through a pack URI;
        /// this runs before the icon is made visible.
        /// </summary>
        private void SetNotifyIcon()
        {
            string fileName = "pack://application:,,,/Images/Logo.ico";
            System.Windows.Resources.StreamResourceInfo streamInfo = System.Windows.Application.GetResourceStream(new Uri(fileName));
            this._targetNotifyIcon.Icon = new System.Drawing.Icon(streamInfo.Stream);
        }
        /// <summary>
        /// Window handle taken in SourceInitialized; it is the recipient for power-setting
        /// notifications and for the show message.
        /// </summary>
        private IntPtr _curWindowHandle = System.IntPtr.Zero;
        #endregion // Notify
        Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid(0xba3e0f4d, 0xb817, 0x4094, 0xa2, 0xd1, 0xd5, 0x63, 0x79, 0xe6, 0xa0, 0xf3);
        /// <summary>
        /// A plain instance field rather than readonly, because RegisterPowerSettingNotification
        /// takes it by ref; OnPowerBroadcast compares each incoming notification against it.
        /// </summary>
        Guid GUID_ACDC_POWER_SOURCE = new Guid(0x5d3e9a59, 0xe9d5, 0x4b00, 0xa6, 0xbd, 0xff, 0x34, 0xff, 0x51, 0x65, 0x48);
        Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid(0xa7ad8041, 0xb45a, 0x4cae, 0x87, 0xa3, 0xee, 0xcb, 0xb4, 0x68, 0xa9, 0xe1);

        /// <summary>
        /// All further setup waits for SourceInitialized, the first point at which the window has
        /// an HWND to hook and register.
        /// </summary>
        public MainWindowJM()
        {
            InitializeComponent();
            SourceInitialized += new EventHandler(MainWindowJM_SourceInitialized);
        }

        /// <summary>
        /// Minimizing stops the sensor refresh and restoring to Normal restarts it; Maximized
        /// leaves the timer as it is. The null checks cover state changes that happen before
        /// SourceInitialized creates the timer.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                if (_uiUpdateTimer != null)
                {
                    _uiUpdateTimer.Stop();
                }
            }
            else if (this.WindowState == WindowState.Normal)
            {
                if (_uiUpdateTimer != null)
                    _uiUpdateTimer.Start();
            }
        }
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Around sleep the two native GPU providers are torn down and rebuilt. Suspend
        /// uninitializes each one and nulls it in finally, even on failure, so timer ticks see null
        /// and skip GPU reads. Resume creates fresh instances and only logs a false initialize,
        /// leaving that instance in place for the IsValid checks.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    {
                        try
                        {
                            _gpuProvider = new NavpiGPUProvider();
                            if (!_gpuProvider.initialize())
                                LogWriter<MainWindowJM>.log_info("NavpiGPUProvider::initialize failed", "SystemEvents_PowerModeChanged");

                            this._gpuProvider_for_DGPU_Detect = new NavpiGPUProvider();
                            if (!this._gpuProvider_for_DGPU_Detect.initialize())
                                LogWriter<MainWindowJM>.log_info("NavpiGPUProvider::initialize2 failed", "SystemEvents_PowerModeChanged");
                        }
                        catch (Exception x)
                        {
                            LogWriter<MainWindowJM>.log_error(x.Message, x.HResult, "SystemEvents_PowerModeChanged");
                        }
                    }
                    break;
                case PowerModes.Suspend:
                    {
                        try
                        {
                            try
                            {
                                // If Suspend arrives while the provider is already null, for
                                // example before the startup thread has built it, this call throws
                                // and the inner catch logs it; the finally still clears the field.
                                if (!this._gpuProvider.un_initialize())
                                    LogWriter<MainWindowJM>.log_info("NavpiGPUProvider::un_initialize failed", "SystemEvents_PowerModeChanged");
                            }
                            catch (Exception x)
                            {
                                LogWriter<MainWindowJM>.log_error(x.Message, x.HResult, "SystemEvents_PowerModeChanged");
                            }
                        }
                        finally
                        {
                            this._gpuProvider = null;
                        }

                        try
                        {
                            try
                            {
                                if (!this._gpuProvider_for_DGPU_Detect.un_initialize())
                                    LogWriter<MainWindowJM>.log_info("NavpiGPUProvider::un_initializ2e failed", "SystemEvents_PowerModeChanged");
                            }
                            catch (Exception x)
                            {
                                LogWriter<MainWindowJM>.log_error(x.Message, x.HResult, "SystemEvents_PowerModeChanged");
                            }
                        }
                        finally
                        {
                            this._gpuProvider_for_DGPU_Detect = null;
                        }
                    }
                    break;
                case PowerModes.StatusChange:
                    {
                    }
                    break;
            }
        }
        /// <summary>
        /// Runs once on the UI thread when the HWND exists. It builds the tray icon and menu, hooks
        /// WndProc, puts the controls in their battery-style disabled state, subscribes to system
        /// events and creates both timers. It then starts a background thread that reads GPU data
        /// and finishes setup through the dispatcher. An exception before that thread starts lands
        /// in the outer catch and skips every remaining step.
        /// </summary>
        private void MainWindowJM_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                #region Notify Init
                _targetNotifyIcon = new System.Windows.Forms.NotifyIcon();
                SetNotifyIcon();
                _targetNotifyIcon.Visible = true;
                this._contextMenu = new System.Windows.Forms.ContextMenu();
                // Menu item 0 shows the window. Item 1 closes it rather than hiding it, so
                // OnClosed runs its clean-up; the close button only hides to the tray.
                _contextMenu.MenuItems.Add(0, new System.Windows.Forms.MenuItem(App.cls_lang.TrayICON_Open,
                    (menuSender, menuArgs) =>
                    {
                        lock (this)
                        {
                            try
                            {
                                Dispatcher.Invoke(new Action(this.ThisShow));
                            }
                            catch { }
                        }
                    }));
                _contextMenu.MenuItems.Add(1, new System.Windows.Forms.MenuItem(App.cls_lang.TrayICON_Exit,
                    (menuSender, menuArgs) =>
                    {
                        lock (this)
                        {
                            Action delClose = delegate()
                                {
                                    this.Close();
                                };
                            try
                            {
                                Dispatcher.Invoke(delClose);
                            }
                            catch { }
                        }
                    }));
                _targetNotifyIcon.ContextMenu = this._contextMenu;
                #endregion // Notify Init

                #region Hwnd init
                // WndProc is hooked here so the show message and WM_POWERBROADCAST reach this
                // class.
                var hwnd = new WindowInteropHelper(this).Handle;
                HwndSource.FromHwnd(hwnd).AddHook(WndProc);
                this._curWindowHandle = hwnd;
                #endregion // Hwnd init

                #region UI Init
                // The controls start as they look on battery: switches off and disabled, slider
                // and boost switch at 0.3 opacity, Apply and Cancel disabled. The first
                // mains-power notification enables them.
                this.power4GearStatusControl.Power4GearON = false;
                this.power4GearStatusControl.IsEnabled = false;

                this.GPUFanSpeedFullOnControl.Power4GearON = false;
                this.GPUFanSpeedFullOnControl.Opacity = 0.3;
                this.GPUFanSpeedFullOnControl.IsEnabled = false;

                this.buttonApply.IsEnabled = false;
                this.buttonCancel.IsEnabled = false;

                this.silderUserOverLock.IsEnabled = false;
                this.silderUserOverLock.Opacity = this.power4GearStatusControl.Opacity = 0.3;

                // A left press anywhere on the window's surface starts a drag move.
                this.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.MainWindowMaster_MouseDown);
                this.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.MainWindowMaster_MouseLeftButtonUp);
                #endregion // UI Init
                // Monitor system events.
                Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(this.SystemEvents_PowerModeChanged);
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(this.SystemEvents_DisplaySettingsChanged);

                // Reads the private _thumbCenterOffset field of the slider's template Track by
                // reflection so the value label can follow the thumb. If no such field exists,
                // _horizontalOffSetOfTrack stays null and the later label moves throw into their
                // empty catches. If the template has no PART_Track, track is null and GetType
                // throws into the outer catch, skipping the timers and the startup thread.
                Track track = this.silderUserOverLock.Template.FindName("PART_Track", this.silderUserOverLock) as Track;
                System.Reflection.FieldInfo[] fieldInfos = track.GetType().GetFields(
                     System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                foreach (System.Reflection.FieldInfo fi in fieldInfos)
                {
                    if (fi.Name == "_thumbCenterOffset")
                    {
                        this._horizontalOffSetOfTrack = fi;
                    }
                }
                // Passes the handle together with App.NotifyShowMsg, the same string that WndProc
                // turns into a message id to bring the window up.
                WindowHelper.RegistrySpecialWindowMessage(_curWindowHandle, App.NotifyShowMsg);

                // Both timers are created stopped with a 3000 ms interval. The refresh timer is
                // started by ThisShow and OnStateChanged; the check timer only by the power-source
                // setter and the two switch handlers.
                this._uiUpdateTimer = new System.Timers.Timer();
                this._uiUpdateTimer.Elapsed += new ElapsedEventHandler(this._timer_Elapsed);
                this._uiUpdateTimer.Interval = 3000;
                this._uiUpdateTimer.Stop();

                this._DGPUCheckTimer = new System.Timers.Timer();
                this._DGPUCheckTimer.Elapsed += new ElapsedEventHandler(this._DGPUCheckTimer_Elapsed);
                this._DGPUCheckTimer.Interval = 3000;
                this._DGPUCheckTimer.Stop();
                // When started by the task scheduler, the window stays hidden and off the taskbar
                // and ThisShow is not called, so the refresh timer stays stopped until the window
                // is first shown.
                if (App.StartFromTaskScheduler)
                {
                    ShowInTaskbar = false;
                    Hide();
                }
                else
                    this.ThisShow();

                #region ==JM Model related==
                // Startup thread. It tries up to 10 rounds while App.GPUDefaultData is null, and
                // each round makes up to 3 read_gpu_info calls 10 ms apart, treating an exception
                // like a false result. A round that yields an empty string only logs. Otherwise
                // the text is parsed and the out value is stored, so a null result keeps the loop
                // going. There is no delay between rounds beyond those 10 ms sleeps.
                new Thread(delegate()
                {
                    int index = 0;
                    while (index++ < 10 && App.GPUDefaultData == null)
                    {
                        bool bResult = false;
                        int nRetryCount = 0;

                        String stringResult = String.Empty;
                        for (; nRetryCount < 3; nRetryCount++)
                        {
                            try
                            {
                                bResult = NavpiGPUProvider.read_gpu_info(ref stringResult);
                            }
                            catch { }
                            if (bResult)
                                break;
                            Thread.Sleep(10);
                        }
                        if (string.IsNullOrEmpty(stringResult))
                        {
                            LogWriter<MainWindowMaster>.log_info(string.Format("read_gpu_info failed with time count : {0}", index), "MainWindowMaster_SourceInitialized");
                        }
                        else
                        {
                            GPUDefaultData original = null;
                            // The parser is chosen by whether the upper-cased machine name
                            // contains G750JM. The slider range below uses an exact match instead,
                            // so a longer name containing G750JM gets the JM parser but the
                            // default range.
                            if (App.MachineName.ToUpper().Contains("G750JM"))
                            {
                                if (!GPUInfoParser.read_gpu_base_data_for_JM_model(stringResult, out original))
                                {
                                    LogWriter<MainWindowMaster>.log_info("read_gpu_base_data_for_JM_model failed", "MainWindowMaster_SourceInitialized");
                                }
                            }
                            else
                            {
                                if (!GPUInfoParser.read_gpu_base_data(stringResult, out original))
                                {
                                    LogWriter<MainWindowMaster>.log_info("read_gpu_base_data failed", "MainWindowMaster_SourceInitialized");
                                }
                            }
                            App.GPUDefaultData = original;
                        }
                    }
                    // After 10 failed rounds the app shows a message and shuts down with exit code
                    // -1. Shutdown goes through the application's dispatcher because this code
                    // runs on a background thread.
                    if (App.GPUDefaultData == null)
                    {
                        System.Windows.MessageBox.Show("BRIVERIA GPU Tweak Initialize Failed");
                        App currentApp = (App)App.Current;
                        currentApp.Dispatcher.Invoke(new Action(() => currentApp.Shutdown(-1)));
                        return;
                    }

                    // Passes the default boost clock plus 50, e.g. 1050 when the default is 1000.
                    app_.check_read_default_value_for_JM(App.GPUDefaultData.DefaultBoostClock + 50);

                    // _gpuProvider feeds the displayed readings and _gpuProvider_for_DGPU_Detect
                    // is read only by the check timer. A false initialize is only logged; an
                    // exception leaves any provider not yet assigned as null, and the timers skip
                    // a null provider.
                    try
                    {
                        this._gpuProvider = new NavpiWrapper.NavpiGPUProvider();
                        if (!this._gpuProvider.initialize())
                            LogWriter<MainWindowJM>.log_info("NavpiGPUProvider::initialize", "MainWindowJM_SourceInitialized");

                        this._gpuProvider_for_DGPU_Detect = new NavpiWrapper.NavpiGPUProvider();
                        if (!this._gpuProvider_for_DGPU_Detect.initialize())
                            LogWriter<MainWindowJM>.log_info("NavpiGPUProvider::initialize", "MainWindowJM_SourceInitialized");
                    }
                    catch (Exception x)
                    {
                        LogWriter<MainWindowJM>.log_error(x.Message, x.HResult, "MainWindowJM_SourceInitialized");
                    }

                    // Runs on the UI thread through Dispatcher.Invoke. It registers for
                    // power-source notifications, wires the two switch handlers, fills in the
                    // fixed GPU details and sets the slider range. The handlers exist only after
                    // GPU data has been read.
                    Action initJmModelDelAction = delegate()
                    {
                        #region == EventRegistry ==
                        // Only the AC/DC source is registered; its notifications reach WndProc and
                        // set IsACMode. The returned handle is not kept.
                        RegisterPowerSettingNotification(_curWindowHandle, ref GUID_ACDC_POWER_SOURCE, DEVICE_NOTIFY_WINDOW_HANDLE);
                        // Boost switch handler, which saves the new state as App.UserOverLock.
                        // Turning it on restores the fan switch from the saved choice; a
                        // background thread writes App.UserGpuClock, then starts the check timer
                        // or turns full speed off. Turning it off clears and disables the fan
                        // switch, restores the default clock, stops the timer and turns full speed
                        // off. The handler does not check IsACMode itself; the switch is enabled
                        // only on mains power.
                        this.power4GearStatusControl.Power4GearChangeEvent += new Power4GearStatusControl.Power4GearChangeHandler(
                            delegate()
                            {
                                try
                                {
                                    App.UserOverLock = power4GearStatusControl.Power4GearON;
                                    if (App.UserOverLock)
                                    {
                                        bool fanFullSpeedOn = false;
                                        // Turning the boost on restores the fan switch to its
                                        // saved choice. fanFullSpeedOn carries that choice into the
                                        // thread.
                                        fanFullSpeedOn = this.GPUFanSpeedFullOnControl.Power4GearON = App.UserGPUFanSpeedFullOn;
                                        this.GPUFanSpeedFullOnControl.IsEnabled = true;
                                        new Thread(delegate()
                                        {
                                            try
                                            {
                                                GPUOverLockHelper.set_overlock(App.UserGpuClock);
                                                if (fanFullSpeedOn)
                                                    _DGPUCheckTimer.Start();
                                                else
                                                    ACPIHelper.set_gpu_fan_full_speed(false);
                                            }
                                            catch { }
                                        }) { IsBackground = true }.Start();
                                    }
                                    else
                                    {
                                        this.GPUFanSpeedFullOnControl.Power4GearON = false;
                                        this.GPUFanSpeedFullOnControl.IsEnabled = false;
                                        new Thread(delegate()
                                        {
                                            try
                                            {
                                                GPUOverLockHelper.set_default_clock();
                                                this._DGPUCheckTimer.Stop();
                                                ACPIHelper.set_gpu_fan_full_speed(false);
                                            }
                                            catch { }
                                        }) { IsBackground = true }.Start();
                                    }

                                    Action changeEnable = delegate()
                                    {
                                        // The slider follows the boost switch, and Apply and
                                        // Cancel are disabled whenever the slider is.
                                        silderUserOverLock.IsEnabled = App.UserOverLock;
                                        if (!silderUserOverLock.IsEnabled)
                                        {
                                            buttonApply.IsEnabled = false;
                                            buttonCancel.IsEnabled = false;
                                        }
                                    };
                                    try
                                    {
                                        Dispatcher.Invoke(changeEnable);
                                    }
                                    catch { }
                                }
                                catch { }
                            });
                        // Set before the fan handler is attached, so any change event this
                        // assignment raises reaches no handler.
                        this.GPUFanSpeedFullOnControl.Power4GearON = false;
                        this.GPUFanSpeedFullOnControl.Opacity = 0.3;
                        // Fan switch handler, which saves the choice. Switching on only starts the
                        // check timer, which turns full speed on at its next eligible tick.
                        // Switching off turns full speed off at once and stops the timer.
                        this.GPUFanSpeedFullOnControl.Power4GearChangeEvent += new Power4GearStatusControl.Power4GearChangeHandler(
                            delegate()
                            {
                                try
                                {
                                    App.UserGPUFanSpeedFullOn = GPUFanSpeedFullOnControl.Power4GearON;
                                    if (App.UserGPUFanSpeedFullOn)
                                        this._DGPUCheckTimer.Start();
                                    else
                                    {
                                        ACPIHelper.set_gpu_fan_full_speed(false);
                                        this._DGPUCheckTimer.Stop();
                                    }
                                }
                                catch { }
                            });
                        #endregion // == EventRegistry ==

                        this.textBlockValueMemoryType.Text = App.GPUDefaultData.RamType;
                        // The memory size is shown as GPURamSize plus one, e.g. a stored 3 is
                        // displayed as 4.
                        this.textBlockValueMemorySize.Text = (App.GPUDefaultData.GPURamSize + 1).ToString();
                        textBlockGPUModelName.Text = App.GPUDefaultData.MachineName;

                        // The slider's lower bound is the default boost clock. On G750JM the upper
                        // bound is 100 above it and the thumb starts at the saved
                        // App.UserGpuClock. On other machines the range is 30 wide and the thumb
                        // starts 10 above the minimum, e.g. 1000 to 1030 with value 1010.
                        this.silderUserOverLock.Minimum = App.GPUDefaultData.DefaultBoostClock;
                        switch (App.MachineName.ToUpper())
                        {
                            case "G750JM":
                                this.silderUserOverLock.Value = App.UserGpuClock;
                                this.silderUserOverLock.Maximum = App.GPUDefaultData.DefaultBoostClock + 100;
                                {
                                    // Centres the value label over the thumb. halfWidth is half
                                    // the larger of the width of "99999" and half the switch
                                    // button width: with 40 and 60 that is max(40, 30) / 2 = 20.
                                    // The thumb position is the value's fraction of the range
                                    // times the slider width, e.g. (1050 - 1000) / 100 * 200 =
                                    // 100, giving a left margin of 80. Positions within halfWidth
                                    // of either edge are clamped, to 0 on the left and ActualWidth
                                    // - 2 * halfWidth on the right.
                                    Size size = MeasureString("99999", textBlockUserOverLockValue);
                                    double halfWidth = Math.Max(size.Width, app_.SwitchButtonWidth / 2) / 2;
                                    // Blocks the UI thread for 50 ms before ActualWidth is read.
                                    System.Threading.Thread.Sleep(50);
                                    double currentPos = (this.silderUserOverLock.Value - this.silderUserOverLock.Minimum) / (this.silderUserOverLock.Maximum - this.silderUserOverLock.Minimum) * this.silderUserOverLock.ActualWidth;
                                    if (currentPos < halfWidth)
                                    {
                                        currentPos = 0;
                                    }
                                    else if (currentPos >= this.silderUserOverLock.ActualWidth - halfWidth)
                                    {
                                        currentPos = this.silderUserOverLock.ActualWidth - 2 * halfWidth;
                                    }
                                    else
                                    {
                                        currentPos -= halfWidth;
                                    }
                                    this.textBlockUserOverLockValue.Margin = new Thickness() { Left = currentPos, Bottom = 0, Right = 0, Top = 0 };
                                }
                                break;
                            default:
                                this.silderUserOverLock.Maximum = this.silderUserOverLock.Minimum + 30;
                                this.silderUserOverLock.Value = this.silderUserOverLock.Minimum + 10;
                                break;
                        }
                    };
                    try
                    {
                        // Dispatcher.Invoke is synchronous, so the startup thread ends only after
                        // this UI setup has run; any exception from it is swallowed.
                        Dispatcher.Invoke(initJmModelDelAction);
                    }
                    catch { }

                }) { IsBackground = true }.Start();
                #endregion // JM Model Related
            }
            catch (Exception x)
            {
                LogWriter<MainWindowMaster>.log_error(x.Message, x.HResult, "MainWindowMaster_SourceInitialized");
            }
        }

        private void MainWindowMaster_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isPressed = false;
        }
        /// <summary>
        /// DragMove blocks until the left button is released.
        /// </summary>
        private void MainWindowMaster_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                _isPressed = true;
                DragMove();
            }
        }
        /// <summary>
        /// Check timer tick. It acts only when the window has been on mains power for at least 8
        /// seconds, at least 10 seconds have passed since the last Apply, and the detect provider
        /// is valid. A successful temperature read is the gate; its value is not used. Full fan
        /// speed is then set on only if mains power, boost and the saved fan choice are all on, and
        /// off otherwise. A failed read turns it off. While the gate is closed nothing is written,
        /// so the previous fan state stays.
        /// </summary>
        private void _DGPUCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer t = sender as System.Timers.Timer;
            if (t == null)
                return;
            t.Stop();
            try
            {
                // E.g. entering AC mode at t = 0, a tick at t = 6 s does nothing and one at t = 9
                // s can act; after an Apply at t = 20 s, ticks can act again from t = 30 s.
                if (this.IsACMode && this._enterACModeTime.AddSeconds(8) <= DateTime.Now && this._userApplyGpuClockTime.AddSeconds(10) <= DateTime.Now && this._gpuProvider_for_DGPU_Detect != null && this._gpuProvider_for_DGPU_Detect.IsValid)
                {
                    int thermal = 0;
                    if (this._gpuProvider_for_DGPU_Detect.get_cur_temperatue(0, ref thermal))
                    {
                        bool enablDgpuFanFullSpeed = this.IsACMode && App.UserOverLock && App.UserGPUFanSpeedFullOn;
                        ACPIHelper.set_gpu_fan_full_speed(enablDgpuFanFullSpeed);
                    }
                    else
                    {
                        ACPIHelper.set_gpu_fan_full_speed(false);
                    }
                }
            }
            catch { }
            if (t != null)
                t.Start();
        }
        /// <summary>
        /// Refresh tick. It reads the CPU and GPU fan speeds, then the GPU temperature and clocks,
        /// and writes each value to its text block through a synchronous Dispatcher.Invoke. When
        /// _gpuProvider is null or invalid, as after Suspend, temperature and clocks keep their
        /// last text.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer t = sender as System.Timers.Timer;
            if (t == null)
                return;
            t.Stop();
            try
            {
                #region ==OverLock Related==
                {
                    int cpuFanSpeed = Int32.MinValue;
                    try
                    {
                        // Fan readings outside 0 to 255 are dropped and the old text stays.
                        // Accepted values are shown multiplied by 100, e.g. 42 becomes 4200. A
                        // false result is only logged.
                        if (!ACPIHelper.get_cpu_fan_speed(out cpuFanSpeed))
                            LogWriter<MainWindow2>.log_info("get_cpu_fan_speed failed", "_timer_Elapsed");
                        else
                        {
                            if (cpuFanSpeed >= 0 && cpuFanSpeed <= 255)
                            {
                                Action showdel = delegate()
                                {
                                    this.textBlockValueCPUFanSpeed.Text = (cpuFanSpeed * 100).ToString();
                                };
                                this.textBlockValueCPUFanSpeed.Dispatcher.Invoke(showdel);
                            }
                        }
                    }
                    catch { }

                    int gpuFanSpeed = Int32.MinValue;
                    try
                    {
                        if (!ACPIHelper.get_gpu_fan_speed(out gpuFanSpeed))
                            LogWriter<MainWindow2>.log_info("get_gpu_fan_speed failed", "_timer_Elapsed");
                        else
                        {
                            if (gpuFanSpeed >= 0 && gpuFanSpeed <= 255)
                            {
                                Action showdel = delegate()
                                {
                                    this.textBlockValueGPUFanSpeed.Text = (gpuFanSpeed * 100).ToString();
                                };
                                this.textBlockValueGPUFanSpeed.Dispatcher.Invoke(showdel);

                            }
                        }
                    }
                    catch { }

                    if (this._gpuProvider != null && this._gpuProvider.IsValid)
                    {
                        int thermal = 0;
                        // A failed read shows App.cls_lang.DataNotAvailable in place of a number;
                        // the clocks below follow the same rule.
                        if (this._gpuProvider.get_cur_temperatue(0, ref thermal))
                        {
                            try
                            {
                                Action showdel = delegate()
                                {
                                    textBlockValueGPUTemp.Text = thermal.ToString();
                                };
                                this.textBlockValueGPUTemp.Dispatcher.Invoke(showdel);
                            }
                            catch { }
                        }
                        else
                        {
                            try
                            {
                                Action showdel = delegate()
                                {
                                    textBlockValueGPUTemp.Text = App.cls_lang.DataNotAvailable;
                                };
                                this.textBlockValueGPUTemp.Dispatcher.Invoke(showdel);
                            }
                            catch { }
                        }
                        int gpuClock = 0, memoryClock = 0;
                        if (this._gpuProvider.get_cur_gpu_and_memory_clock(0, ref gpuClock, ref memoryClock))
                        {
                            // Memory Clock
                            try
                            {
                                Action showdel = delegate()
                                {
                                    this.textBlockValueMemoryClock.Text = memoryClock.ToString();
                                };
                                this.textBlockValueMemoryClock.Dispatcher.Invoke(showdel);
                            }
                            catch { }
                            // GPU Clock
                            try
                            {
                                Action showdel = delegate()
                                {
                                    this.textBlockValueGPUClock.Text = gpuClock.ToString();
                                };
                                this.textBlockValueGPUClock.Dispatcher.Invoke(showdel);
                            }
                            catch { }

                            // textBlockMark is touched only within 8 seconds of a power-source
                            // change: it is made visible when the clocks read and collapsed when
                            // they don't. Outside that window its visibility is left alone.
                            if (this._enterACModeChangeTime.AddSeconds(8) > DateTime.Now)
                            {
                                try
                                {
                                    Action showdel = delegate()
                                    {
                                        this.textBlockMark.Visibility = Visibility.Visible;
                                    };
                                    this.textBlockMark.Dispatcher.Invoke(showdel);
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            // Memory Clock
                            try
                            {
                                Action showdel = delegate()
                                {
                                    this.textBlockValueMemoryClock.Text = App.cls_lang.DataNotAvailable;
                                };
                                this.textBlockValueMemoryClock.Dispatcher.Invoke(showdel);
                            }
                            catch { }
                            // GPU Clock
                            try
                            {
                                Action showdel = delegate()
                                {
                                    this.textBlockValueGPUClock.Text = App.cls_lang.DataNotAvailable;
                                };
                                this.textBlockValueGPUClock.Dispatcher.Invoke(showdel);
                            }
                            catch { }
                            if (this._enterACModeChangeTime.AddSeconds(8) > DateTime.Now)
                            {
                                try
                                {
                                    Action showdel = delegate()
                                    {
                                        this.textBlockMark.Visibility = Visibility.Collapsed;
                                    };
                                    this.textBlockMark.Dispatcher.Invoke(showdel);
                                }
                                catch { }
                            }
                        }
                    }
                    #endregion // OverLock Related
                }
            }
            catch (Exception x)
            {
                LogWriter<MainWindow2>.log_error(x.Message, x.HResult, "_timer_Elapsed");
            }
            if (t != null)
                t.Start();
        }
        /// <summary>
        /// Brings the window up from the tray or on a show message. It starts the refresh timer,
        /// makes a hidden window visible and puts it back on the taskbar, restores a minimized or
        /// maximized window to Normal and asks for the foreground. Topmost is set so the window
        /// rises above others, and CheckTopMostProperty then clears the topmost state.
        /// </summary>
        private void ThisShow()
        {
            if (_uiUpdateTimer != null)
                _uiUpdateTimer.Start();
            if (Visibility == Visibility.Hidden)
            {
                Visibility = Visibility.Visible;
                ShowInTaskbar = true;
            }
            if (this.WindowState != WindowState.Normal)
                this.WindowState = WindowState.Normal;
            Show();
            Topmost = true;
            Process currentProc = Process.GetCurrentProcess();
            Topmost = true;
            WindowHelper.SetForegroundWindow(currentProc.MainWindowHandle);
            CheckTopMostProperty(currentProc.MainWindowHandle, false);
        }
        private int setTopmostCount = 0;
        /// <summary>
        /// ThisShow calls this with false. While the window reports topmost, SetWindowPos with
        /// HWND_NOTOPMOST is retried up to 10 times, 100 ms apart, so the UI thread can wait about
        /// a second. Flag 3 combines SWP_NOSIZE and SWP_NOMOVE, so the position and size arguments
        /// are ignored. The counter is reset at the end so each call gets its own 10 tries.
        /// </summary>
        private void CheckTopMostProperty(IntPtr mainHandle, bool topmost)
        {
            if (topmost)
            {
                while (setTopmostCount < 10 && !WindowHelper.IsWindowTopMost(mainHandle))
                {
                    ++setTopmostCount;
                    WindowHelper.SetWindowPos(mainHandle, WindowHelper.HWND_NOTOPMOST, (Int32)this.Left, (Int32)this.Top, (Int32)this.Width, (Int32)this.Height, 3);
                    Thread.Sleep(100);
                }
            }
            else
            {
                while (setTopmostCount < 10 && WindowHelper.IsWindowTopMost(mainHandle))
                {
                    ++setTopmostCount;
                    WindowHelper.SetWindowPos(mainHandle, WindowHelper.HWND_NOTOPMOST, (Int32)this.Left, (Int32)this.Top, (Int32)this.Width, (Int32)this.Height, 3);
                    Thread.Sleep(100);
                }
            }
            setTopmostCount = 0;
        }
        /// <summary>
        /// Stops the refresh timer directly, before OnStateChanged also reacts to the Minimized
        /// state.
        /// </summary>
        private void ThisMinimize()
        {
            try
            {
                if (this._uiUpdateTimer != null)
                    this._uiUpdateTimer.Stop();
                WindowState = WindowState.Minimized;
            }
            catch { }
        }
        /// <summary>
        /// buttonClose_Click ends here: the window leaves the screen and the taskbar while the
        /// process keeps running with its tray icon.
        /// </summary>
        private void ThisHide()
        {
            try
            {
                ShowInTaskbar = false;
                Hide();
            }
            catch { }
        }
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so a
        /// message registered from App.NotifyShowMsg and sent to this window brings it up. Power
        /// broadcasts go to OnPowerBroadcast. handled is never set, so WPF still processes every
        /// message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == (int)WindowHelper.RegisterWindowMessage(App.NotifyShowMsg))
                {
                    try
                    {
                        this.ThisShow();
                    }
                    catch { }
                }
                switch (msg)
                {
                    case WM_POWERBROADCAST:
                        OnPowerBroadcast(wParam, lParam);
                        break;
                }
            }
            catch { }
            return (IntPtr.Zero);
        }
        /// <summary>
        /// Only power-setting changes for the AC/DC source are used. A payload whose first byte is
        /// 0 sets IsACMode to true; any other value sets it to false.
        /// </summary>
        private void OnPowerBroadcast(IntPtr wParam, IntPtr lParam)
        {
            if ((Int32)wParam == PBT_POWERSETTINGCHANGE)
            {
                try
                {
                    POWERBROADCAST_SETTING ps = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
                    if (ps.PowerSetting == GUID_ACDC_POWER_SOURCE)
                    {
                        this.IsACMode = ps.Data == 0;
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Created on the startup thread, replaced on Resume and nulled on Suspend; the timers read
        /// these fields from thread-pool threads.
        /// </summary>
        private NavpiGPUProvider _gpuProvider;
        private NavpiGPUProvider _gpuProvider_for_DGPU_Detect;
        /// <summary>
        /// Reflected private field of the slider's Track, read in ValueChanged and DragDelta to get
        /// the thumb centre in pixels.
        /// </summary>
        private FieldInfo _horizontalOffSetOfTrack;
        private bool _isPressed;
        /// <summary>
        /// True between DragStarted and DragCompleted; while it is set, ValueChanged only records
        /// the value and leaves the label and buttons alone.
        /// </summary>
        private bool _isSliderDrag;
        private System.Windows.Forms.NotifyIcon _targetNotifyIcon;
        private System.Windows.Forms.ContextMenu _contextMenu;
        /// <summary>
        /// Slider value, truncated to an integer, as last seen by the drag and ValueChanged
        /// handlers. It is compared with App.UserGpuClock to decide whether Apply and Cancel are
        /// enabled.
        /// </summary>
        private int _curUserClock = 0;
        /// <summary>
        /// Detaches the static SystemEvents handlers, which would otherwise keep the window
        /// reachable, and closes both timers. With mains power and boost on, it restores the
        /// default clock on a background thread, turns full fan speed off on the UI thread, and
        /// waits 2.5 seconds so the background thread has time to run before the process can end.
        /// Finally it disposes the tray menu and icon, which removes the icon from the tray.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(this.SystemEvents_PowerModeChanged);
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= new EventHandler(this.SystemEvents_DisplaySettingsChanged);
            if (_uiUpdateTimer != null)
            {
                try
                {
                    _uiUpdateTimer.Stop();
                    _uiUpdateTimer.Elapsed -= new ElapsedEventHandler(this._timer_Elapsed);
                    _uiUpdateTimer.Close();
                }
                catch { }
            }
            if (_DGPUCheckTimer != null)
            {
                try
                {
                    _DGPUCheckTimer.Stop();
                    _DGPUCheckTimer.Elapsed -= new ElapsedEventHandler(this._DGPUCheckTimer_Elapsed);
                    _DGPUCheckTimer.Close();
                }
                catch { }
            }
            if (this.IsACMode && App.UserOverLock)
            {
                new Thread(delegate()
                {
                    try
                    {
                        GPUOverLockHelper.set_default_clock();
                    }
                    catch { }
                }) { IsBackground = true }.Start();
                ACPIHelper.set_gpu_fan_full_speed(false);
                Thread.Sleep(2500);
            }
            try
            {
                try
                {
                    if (this._contextMenu != null)
                        this._contextMenu.Dispose();
                }
                catch { }
            }
            finally
            {
                this._contextMenu = null;
            }
            try
            {
                try
                {
                    if (_targetNotifyIcon != null)
                        this._targetNotifyIcon.Dispose();
                }
                catch { }
            }
            finally
            {
                this._targetNotifyIcon = null;
            }
            base.OnClosed(e);
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                try
                {
                    this.ThisHide();
                }
                catch { }
            }
        }

        private void buttonMinimize_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                try
                {
                    this.ThisMinimize();
                }
                catch { }
            }
        }

        /// <summary>
        /// Saves the slider value as App.UserGpuClock, truncated so 1012.7 becomes 1012, and
        /// disables both buttons. On mains power the clock is written at once on a background
        /// thread, with _userApplyGpuClockTime stamped first so the check timer pauses for 10
        /// seconds. Off mains power the value is only saved for the IsACMode setter to use later.
        /// </summary>
        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                App.UserGpuClock = (int)this.silderUserOverLock.Value;
                this.buttonApply.IsEnabled = false;
                this.buttonCancel.IsEnabled = false;
                if (this.IsACMode)
                {
                    new Thread(delegate()
                    {
                        try
                        {
                            this._userApplyGpuClockTime = DateTime.Now;
                            GPUOverLockHelper.set_overlock(App.UserGpuClock);
                        }
                        catch { }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex)
            {
                LogWriter<MainWindowJM>.log_error(ex.Message, ex.HResult, "buttonApply_Click");
            }
        }

        /// <summary>
        /// Only disables both buttons; neither the slider position nor App.UserGpuClock changes.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.buttonApply.IsEnabled = false;
                this.buttonCancel.IsEnabled = false;
            }
            catch (Exception ex)
            {
                LogWriter<MainWindowJM>.log_error(ex.Message, ex.HResult, "buttonCancel_Click");
            }
        }

        /// <summary>
        /// Records the value as a thumb drag begins; DragCompleted compares the final value with
        /// the saved clock.
        /// </summary>
        private void silderUserOverLock_DragStarted(object sender, DragStartedEventArgs e)
        {
            _isSliderDrag = true;
            _curUserClock = (int)this.silderUserOverLock.Value;
        }

        /// <summary>
        /// After a drag, Apply and Cancel are enabled only if the dragged value differs from
        /// App.UserGpuClock, so dragging back to the saved value leaves them disabled.
        /// </summary>
        private void silderUserOverLock_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _isSliderDrag = false;
            try
            {
                if (_curUserClock != App.UserGpuClock)
                {
                    this.buttonApply.IsEnabled = true;
                    this.buttonCancel.IsEnabled = true;
                }
                else
                {
                    this.buttonApply.IsEnabled = false;
                    this.buttonCancel.IsEnabled = false;
                }
            }
            catch { }
        }
        /// <summary>
        /// Measures the rendered size of a string in the text block's font family, style, weight,
        /// stretch and size, laid out left to right in the current culture; the callers pass
        /// "99999" to size the value label.
        /// </summary>
        private System.Windows.Size MeasureString(string input, TextBlock textBlock)
        {
            var formattedText = new System.Windows.Media.FormattedText(
                input,
                CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                textBlock.Foreground);

            return new System.Windows.Size(formattedText.Width, formattedText.Height);
        }
        /// <summary>
        /// Outside a drag, the label follows the thumb and the buttons are toggled against
        /// App.UserGpuClock. The label margin is the thumb centre minus halfWidth, or 0 when the
        /// centre is within halfWidth of the left edge: with a centre of 100 and halfWidth 20 the
        /// margin is 80. Any failure, such as a null reflected field, is swallowed and leaves the
        /// label and buttons as they were.
        /// </summary>
        private void silderUserOverLock_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isSliderDrag)
            {
                try
                {
                    _curUserClock = (int)e.NewValue;
                }
                catch { }
            }
            else
            {
                try
                {
                    Track track = this.silderUserOverLock.Template.FindName("PART_Track", this.silderUserOverLock) as Track;
                    double currentPos = (double)this._horizontalOffSetOfTrack.GetValue(track);
                    Size size = MeasureString("99999", this.textBlockUserOverLockValue);
                    double halfWidth = Math.Max(size.Width, app_.SwitchButtonWidth / 2) / 2;
                    if (currentPos < halfWidth)
                    {
                        currentPos = 0;
                    }
                    else
                    {
                        currentPos -= halfWidth;
                    }
                    this.textBlockUserOverLockValue.Margin = new Thickness() { Left = currentPos, Bottom = 0, Right = 0, Top = 0 };
                    _curUserClock = (int)e.NewValue;
                    if (_curUserClock != App.UserGpuClock)
                    {
                        this.buttonApply.IsEnabled = true;
                        this.buttonCancel.IsEnabled = true;
                    }
                    else
                    {
                        this.buttonApply.IsEnabled = false;
                        this.buttonCancel.IsEnabled = false;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// During a drag the label follows the thumb with the same left-edge rule as ValueChanged;
        /// the button state waits for DragCompleted.
        /// </summary>
        private void silderUserOverLock_DragDelta(object sender, DragDeltaEventArgs e)
        {
            try
            {
                Track track = this.silderUserOverLock.Template.FindName("PART_Track", this.silderUserOverLock) as Track;
                double currentPos = (double)this._horizontalOffSetOfTrack.GetValue(track);
                Size size = MeasureString("99999", this.textBlockUserOverLockValue);
                double halfWidth = Math.Max(size.Width, app_.SwitchButtonWidth / 2) / 2;
                if (currentPos < halfWidth)
                {
                    currentPos = 0;
                }
                else
                {
                    currentPos -= halfWidth;
                }
                this.textBlockUserOverLockValue.Margin = new Thickness() { Left = currentPos, Bottom = 0, Right = 0, Top = 0 };
            }
            catch { }
        }
    }
}
