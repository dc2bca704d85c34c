/*
 * A tray-resident WPF window that shows live fan speeds, GPU temperature and clocks, and turns GPU
 * overclocking and a full-speed GPU fan on or off depending on AC power. When the window handle
 * appears, it hooks WndProc, builds the tray icon and menu, and creates two stopped 3-second
 * timers. It then starts a background thread that reads the GPU default clocks with retries, loads
 * or creates a per-model XML file of target clocks, derives clock deltas from it, and creates two
 * GPU providers. Back on the UI thread, it registers for AC/DC power notifications and wires the
 * two toggle controls. From then on, power broadcasts set IsACMode, and that setter, the toggles,
 * WM_COPYDATA requests and the Apply button all apply clocks from the shared delta fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Diagnostics;
using NavpiWrapper;
using Microsoft.Win32;
using System.IO;
using System.Text;

namespace GPUTrayIcon
{
    /// <summary>
    /// Interaction logic for WindowEEDebug.xaml
    /// </summary>
    public partial class WindowEEDebug : Window
    {

        /// <summary>
        /// Builds a regex of the form NAME:(?&lt;NAME&gt;[\w]+), where NAME is
        /// GAMING_CENTER_ACTION.GPU_OVERCLOCK. The capture group has the same name, so
        /// do_copy_data_action can read the value by that key. The pattern is not anchored, so it
        /// matches the name anywhere inside the item.
        /// </summary>
        static readonly string _gpuOverClockPattern = string.Format("{0}:(?<{0}>{1})",
                                                                                                    GAMING_CENTER_ACTION.GPU_OVERCLOCK,
                                                                                                    @"[\w]+");

        /// <summary>
        /// Takes the common documents folder and moves up to its parent directory. The test
        /// configuration file is kept in that parent folder.
        /// </summary>
        static readonly string _appPath = new DirectoryInfo(
                                                                                        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)).Parent.FullName;

        /// <summary>
        /// The one XML file that both read_test_mode_setting and write_test_mode_setting work on.
        /// Every access to it is serialized through _syncRoot.
        /// </summary>
        static readonly string _gpuClockConfigForTestFile = System.IO.Path.Combine(
                                                                                                   _appPath,
                                                                                                   "GPUOverClockConfigForTest.xml");

        /// <summary>
        /// WM_POWERBROADCAST is matched in WndProc, and PBT_POWERSETTINGCHANGE is matched on its
        /// wParam in OnPowerBroadcast. DEVICE_NOTIFY_WINDOW_HANDLE is the flag passed when
        /// registering, so notifications arrive as window messages.
        /// </summary>
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        /// <summary>
        /// The display timer that drives _timer_Elapsed. ThisShow starts it and so does restoring
        /// the window to Normal; minimizing stops it, and OnClosed closes it.
        /// </summary>
        System.Timers.Timer _timer = null;
        /// <summary>
        /// Drives _DGPUCheckTimer_Elapsed, which decides whether the GPU fan runs at full speed. It
        /// is started only when overclocking is on and the full-speed fan option is chosen, and it
        /// is stopped whenever either is turned off or power switches to battery.
        /// </summary>
        System.Timers.Timer _DGPUCheckTimer = null;

        /// <summary>
        /// Target clocks keyed by the upper-cased machine name. It is filled from the XML file or
        /// seeded with default clocks on the startup thread, and the Apply button updates it and
        /// writes it back.
        /// </summary>
        Dictionary<string, GpuOverClockSetting> _gpuClockOverClockSetting = null;
        /// <summary>
        /// MHz above the default boost clock and default memory clock. These are added to
        /// App.GPUDefaultData whenever overclocking is applied. They are never negative, because
        /// targets below the defaults are clamped to a delta of 0.
        /// </summary>
        int _curGpuDeltaValue = 0;
        int _curMemoryClockDeltaValue = 0;
        int _curGPUVoltage = 0;
        /// <summary>
        /// Backing field for IsACMode. Use the property setter rather than this field, because the
        /// setter also drives the UI and the hardware.
        /// </summary>
        bool _isACMode = false;

        /// <summary>
        /// _gpuProvider feeds the temperature and clock readings in _timer_Elapsed, and
        /// _gpuProvider_for_DGPU_Detect feeds the temperature probe in _DGPUCheckTimer_Elapsed.
        /// Both are released and set to null on suspend and recreated on resume, so every reader
        /// checks for null and IsValid first.
        /// </summary>
        NavpiGPUProvider _gpuProvider = null;
        NavpiGPUProvider _gpuProvider_for_DGPU_Detect = null;

        /// <summary>
        /// The tray icon and its menu. The menu offers the only way to exit, because the close
        /// button only hides the window. Both are disposed in OnClosed.
        /// </summary>
        NotifyIcon _targetNotifyIcon = null;
        System.Windows.Forms.ContextMenu _contextMenu = null;

        bool _isPressed = false;

        /// <summary>
        /// A static lock, so concurrent reads and writes of the XML file cannot interleave.
        /// </summary>
        static object _syncRoot = new object();

        /// <summary>
        /// Asks Windows to send WM_POWERBROADCAST messages for one power-setting GUID to the given
        /// window handle. The GUID must be passed by ref, so the GUID fields below are plain
        /// instance fields.
        /// </summary>
        [DllImport("User32", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);
        /// <summary>
        /// Returns early when the value does not change, so repeated broadcasts of the same power
        /// source do nothing. Each change first updates the controls synchronously and then, only
        /// if the user has overclocking on, changes the hardware on a background thread. Entering
        /// AC applies the default clocks plus the deltas and may start the fan check timer. Leaving
        /// AC stops that timer, restores the default clocks and turns the full-speed fan off.
        /// </summary>
        public bool IsACMode
        {
            set
            {
                if (_isACMode == value)
                {
                    return;
                }

                _isACMode = value;
                // _enterACModeChangeTime is stamped on both transitions, and _timer_Elapsed waits
                // 8 s after it before showing or hiding textBlockMark. _enterACModeTime is stamped
                // only when entering AC, and the fan check waits 8 s after it.
                _enterACModeChangeTime = DateTime.Now;

                bool fanFullSpeedOn = false;
                if (value)
                {
                    _enterACModeTime = DateTime.Now;
                    Action act = new Action(() =>
                    {
                        power4GearStatusControl.IsEnabled = true;
                        // On AC, the toggle shows the user's saved overclocking choice again. The
                        // fan toggle shows its saved choice only if overclocking is on, otherwise
                        // false.
                        power4GearStatusControl.Power4GearON = App.UserOverLock;
                        power4GearStatusControl.Opacity = 1;
                        textBlockACNotify.Visibility = System.Windows.Visibility.Hidden;
                        GPUFanSpeedFullOnControl.IsEnabled = true;
                        fanFullSpeedOn = GPUFanSpeedFullOnControl.Power4GearON = (App.UserOverLock ? App.UserGPUFanSpeedFullOn : false);
                        GPUFanSpeedFullOnControl.Opacity = 1;
                        // textBlockMark sits in grid row 1 on AC and in row 2 on battery, while
                        // the AC notice becomes visible on battery.
                        Grid.SetRow(textBlockMark, 1);
                    });
                    try
                    {
                        // Dispatcher.Invoke is synchronous, so fanFullSpeedOn is assigned before it
                        // is read below. With an asynchronous call it would still be false there,
                        // and the DGPU timer would never start from this setter.
                        Dispatcher.Invoke(act);
                    }
                    catch
                    {

                    }
                }
                else
                {
                    // On battery, both toggles are switched off, disabled and dimmed to 0.3
                    // opacity, so the user cannot turn overclocking on without AC power.
                    Action act = new Action(() =>
                    {
                        power4GearStatusControl.IsEnabled = false;
                        power4GearStatusControl.Power4GearON = false;
                        power4GearStatusControl.Opacity = 0.3;
                        textBlockACNotify.Visibility = System.Windows.Visibility.Visible;
                        GPUFanSpeedFullOnControl.IsEnabled = false;
                        GPUFanSpeedFullOnControl.Power4GearON = false;
                        GPUFanSpeedFullOnControl.Opacity = 0.3;
                        Grid.SetRow(textBlockMark, 2);
                    });
                    try
                    {
                        Dispatcher.Invoke(act);
                    }
                    catch
                    {

                    }
                }

                // The controls were already updated above. With overclocking off, a power change
                // touches no clocks or fan, so going to battery does not call set_default_clock.
                if (!App.UserOverLock)
                {
                    LogWriter<MainWindow2>.log_info(
                                                                    "!App.UserOverLock == true, force return",
                                                                    "Set_IsACMode");
                    return;
                }

                if (value)
                {
                    if (fanFullSpeedOn)
                    {
                        _DGPUCheckTimer.Start();
                    }
                    // The hardware call runs on a background thread so that the message-handling
                    // thread is not blocked, and any exception in it is swallowed. For example, a
                    // default boost of 1000 with a delta of 50, and a default memory clock of 2500
                    // with a delta of 0, requests 1050 and 2500.
                    System.Threading.Thread overClockThread = new System.Threading.Thread(new ThreadStart(() =>
                    {
                        try
                        {
                            GPUOverLockHelper.set_overlock(App.GPUDefaultData.DefaultBoostClock + _curGpuDeltaValue,
                                                                         App.GPUDefaultData.DefaultMemoryClock + _curMemoryClockDeltaValue);
                        }
                        catch
                        {

                        }
                    }));
                    overClockThread.IsBackground = true;
                    overClockThread.Start();
                }
                else
                {
                    // The fan check timer is stopped before the defaults are restored, so its
                    // ticks no longer set the fan while the clocks go back to default.
                    _DGPUCheckTimer.Stop();
                    System.Threading.Thread defaultThread = new System.Threading.Thread(new ThreadStart(() =>
                    {
                        try
                        {
                            GPUOverLockHelper.set_default_clock();
                            ACPIHelper.set_gpu_fan_full_speed(false);
                        }
                        catch
                        {

                        }
                        
                    }));
                    defaultThread.IsBackground = true;
                    defaultThread.Start();
                }
            }
            get
            {
                return _isACMode;
            }
        }

        /// <summary>
        /// Loads Logo.ico from the application's own resources through a pack URI and makes it the
        /// tray icon image.
        /// </summary>
        void SetNotifyIcon()
        {
            System.IO.Stream stream = System.Windows.Application.GetResourceStream(
                                                            new Uri("pack://application:,,,/Images/Logo.ico")).Stream;
            _targetNotifyIcon.Icon = new System.Drawing.Icon(stream);
        }

        /// <summary>
        /// On Resume, both providers are created and initialized again. A failed initialize is only
        /// logged and the object is kept, so readers depend on IsValid. On Suspend, each provider
        /// is released in its own try block, so a failure in the first still lets the second be
        /// released. Each is set to null in finally, and the timers then skip GPU reads until
        /// resume.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    {
                        try
                        {
                            _gpuProvider = new NavpiGPUProvider();
                            if (!_gpuProvider.initialize())
                            {
                                LogWriter<MainWindowMaster>.log_info(
                                                                "NavpiGPUProvider::initialize failed",
                                                                "SystemEvents_PowerModeChanged");
                            }

                            _gpuProvider_for_DGPU_Detect = new NavpiGPUProvider();
                            if (!_gpuProvider_for_DGPU_Detect.initialize())
                            {
                                LogWriter<MainWindowJM>.log_info(
                                                                "NavpiGPUProvider::initialize2 failed",
                                                                "SystemEvents_PowerModeChanged");
                            }
                        }
                        catch(Exception ex)
                        {
                            LogWriter<MainWindowMaster>.log_error(
                                                        ex.Message,ex.HResult,
                                                        "SystemEvents_PowerModeChanged");
                        }
                    }
                    break;
                case PowerModes.Suspend:
                    {
                        try
                        {
                            if (!_gpuProvider.un_initialize())
                            {
                                    LogWriter<MainWindowMaster>.log_info(
                                                                "NavpiGPUProvider::un_initialize failed",
                                                                "SystemEvents_PowerModeChanged");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter<MainWindowMaster>.log_error(
                                                        ex.Message,ex.HResult,
                                                        "SystemEvents_PowerModeChanged");
                        }
                        finally
                        {
                            _gpuProvider = null;
                        }

                        try
                        {
                            if (!_gpuProvider_for_DGPU_Detect.un_initialize())
                            {
                                LogWriter<MainWindowJM>.log_info(
                                                                "NavpiGPUProvider::un_initializ2e failed",
                                                                "SystemEvents_PowerModeChanged");
                            }
                        }
                        catch(Exception ex)
                        {
                            LogWriter<MainWindowJM>.log_error(
                                                        ex.Message,ex.HResult,
                                                        "SystemEvents_PowerModeChanged");
                        }
                        finally
                        {
                            _gpuProvider_for_DGPU_Detect = null;
                        }

                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Set to the current time at construction, so the 8-second delay before the fan check acts
        /// also applies right after startup, not only after a switch to AC.
        /// </summary>
        DateTime _enterACModeTime = DateTime.Now;
        /// <summary>
        /// Starts at MinValue, so until the first AC/battery change the 8-second test in
        /// _timer_Elapsed always passes and textBlockMark follows every clock reading.
        /// </summary>
        DateTime _enterACModeChangeTime = DateTime.MinValue;

        /// <summary>
        /// Set in MainWindowMaster_SourceInitialized. The registration call later uses it as the
        /// recipient of power notifications.
        /// </summary>
        IntPtr _curWindowHandle = IntPtr.Zero;

        /// <summary>
        /// Power-setting GUIDs. These are instance fields rather than readonly fields because
        /// RegisterPowerSettingNotification takes its GUID by ref.
        /// </summary>
        Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid(0xBA3E0F4D, 0xB817, 0x4094, 0xA2, 0xD1, 0xD5, 0x63, 0x79, 0xE6, 0xA0, 0xF3);
        Guid GUID_ACDC_POWER_SOURCE = new Guid(0x5D3E9A59, 0xE9D5, 0x4B00, 0xA6, 0xBD, 0xFF, 0x34, 0xFF, 0x51, 0x65, 0x48);
        Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid(0xA7AD8041, 0xB45A, 0x4CAE, 0x87, 0xA3, 0xEE, 0xCB, 0xB4, 0x68, 0xA9, 0xE1);

        /// <summary>
        /// Most setup waits for SourceInitialized, because the hook and the power registration both
        /// need a native window handle, which only exists from that event on.
        /// </summary>
        public WindowEEDebug()
        {
            InitializeComponent();
            textBlockCurMachineValue.Text = App.MachineName;
            this.SourceInitialized += new EventHandler(MainWindowMaster_SourceInitialized);
        } 

        /// <summary>
        /// Pauses the display timer while the window is minimized and resumes it when the window is
        /// restored to Normal. A Maximized state leaves the timer as it is.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                }
            }
            else if (this.WindowState == WindowState.Normal)
            {
                if (_timer != null)
                {
                    _timer.Start();
                }
            }
        }
       
        /// <summary>
        /// Everything that needs no GPU data runs here on the UI thread: the hook, the disabled
        /// controls, the event subscriptions, the tray icon, the menu and the timers. Reading GPU
        /// data can take many retries, so it moves to readThread, which marshals the final UI
        /// wiring back through Dispatcher.Invoke.
        /// </summary>
        void MainWindowMaster_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                //Add hook process function
                IntPtr mainWindowPrt = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Hooking the HwndSource routes every native message for this window through
                // WndProc, which handles the show request, WM_COPYDATA and WM_POWERBROADCAST.
                System.Windows.Interop.HwndSource hWndSource =System.Windows.Interop.HwndSource.FromHwnd(mainWindowPrt);
                hWndSource.AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));
                _curWindowHandle = mainWindowPrt;

                // Both toggles, the target fields and Apply start disabled. readThread enables the
                // target fields and Apply once the default clocks are known, and the IsACMode
                // setter enables the toggles on AC.
                power4GearStatusControl.Power4GearON = false;
                power4GearStatusControl.Opacity = 0.3;
                power4GearStatusControl.IsEnabled = false;

                GPUFanSpeedFullOnControl.Power4GearON = false;
                GPUFanSpeedFullOnControl.Opacity = 0.3;
                GPUFanSpeedFullOnControl.IsEnabled = false;


                textBlockTargetMaxGPUOverClock.IsEnabled = false;
                textBlockTargetMaxGPUVoltage.IsEnabled = false;
                textBlockTargetMaxMemoryClock.IsEnabled = false;
                buttonSettingApply.IsEnabled = false;

                //Register mouse left button event, for drag window.
                this.MouseLeftButtonDown += new MouseButtonEventHandler(MainWindowMaster_MouseDown);
                this.MouseLeftButtonUp += new MouseButtonEventHandler(MainWindowMaster_MouseLeftButtonUp);

                //Register power event
                SystemEvents.PowerModeChanged +=new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                // SystemEvents are static events, so these handlers are removed again in OnClosed.
                // Otherwise they would keep this window reachable and keep firing after it closes.
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);

                _targetNotifyIcon = new NotifyIcon();

                //Set notifyIcon
                SetNotifyIcon();
                _targetNotifyIcon.Visible = true;

                //Create ContextMenu, for notifyIcon.
                _contextMenu = new System.Windows.Forms.ContextMenu();
                // The Open item shows the window through the WPF dispatcher. The Monitor with a
                // lockTaken flag releases the lock only if it was acquired, and it shares the lock
                // on this with the minimize, close and Apply handlers, so those actions do not
                // overlap.
                _contextMenu.MenuItems.Add(0, new System.Windows.Forms.MenuItem(App.cls_lang.TrayICON_Open, (s, evt) =>
                {
                    bool b = false;

                    //the monitor class is used to prevent the further windows be create.
                    try
                    {
                        System.Threading.Monitor.Enter(this, ref b);

                        try
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                ThisShow();
                            }));
                        }
                        catch
                        {

                        }
                    }
                    finally
                    {
                        if (b)
                        {
                            System.Threading.Monitor.Exit(this);
                        }
                    }
                }));

                // The Exit item really closes the window, which runs the hardware restore and
                // cleanup in OnClosed. The close button only hides the window.
                _contextMenu.MenuItems.Add(1, new System.Windows.Forms.MenuItem(App.cls_lang.TrayICON_Exit, (s, evt) =>
                {
                    //the monitor class is used to prevent the further windows be create.
                    bool b = false;
                    try
                    {
                        System.Threading.Monitor.Enter(this, ref b);

                        try
                        {
                            this.Dispatcher.Invoke(new Action(() =>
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
                        if (b)
                        {
                            System.Threading.Monitor.Exit(this);
                        }
                    }
                }));
                _targetNotifyIcon.ContextMenu = _contextMenu;

                //Create timer on _timer for update frequently
                _timer = new System.Timers.Timer();
                _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
                _timer.Interval = 3000;
                _timer.Stop();

                _DGPUCheckTimer = new System.Timers.Timer();
                _DGPUCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(_DGPUCheckTimer_Elapsed);
                _DGPUCheckTimer.Interval = 3000;
                _DGPUCheckTimer.Stop();

                // A launch from the task scheduler starts hidden and out of the taskbar, with the
                // display timer still stopped. Otherwise ThisShow shows the window and starts the
                // timer.
                if (App.StartFromTaskScheduler)
                {
                    this.ShowInTaskbar = false;
                    this.Hide();
                }
                else
                {
                    ThisShow();
                }

                // Makes up to 10 rounds, stopping as soon as App.GPUDefaultData is set. Each round
                // tries read_gpu_info up to 3 times, sleeping 10 ms after each failure. If every
                // read fails, that is 30 reads with about 300 ms of sleep before the failure path
                // below.
                System.Threading.Thread readThread = new System.Threading.Thread(new ThreadStart(() =>
                {
                    int index = 0;
                    string gpu_info_data = string.Empty;
                    while (index++ < 10 && App.GPUDefaultData == null)
                    {
                        bool read_gpu_info_ret = false;
                        int max_try_count = 3;
                        int count = 0;
                        gpu_info_data = string.Empty;

                        // Any exception from read_gpu_info is treated like a false return. The
                        // loop stops at the first success.
                        for (; count < max_try_count; count++)
                        {
                            try
                            {
                                read_gpu_info_ret = NavpiGPUProvider.read_gpu_info(ref gpu_info_data);
                            }
                            catch
                            {

                            }


                            if (read_gpu_info_ret)
                            {
                                break;
                            }

                            System.Threading.Thread.Sleep(10);
                        }

                        // Success is judged by whether the text is non-empty, not by the return
                        // value. gpu_info_data is cleared at the start of each round, so only text
                        // from this round counts.
                        if (string.IsNullOrEmpty(gpu_info_data))
                        {
                            LogWriter<MainWindowMaster>.log_info(
                                                                string.Format("read_gpu_info failed with time count : {0}",index),
                                                                "MainWindowMaster_SourceInitialized");

                            continue;
                        }

                        GPUDefaultData gpu_default_data = null;
                        // The machine name is upper-cased, so the model check is case-insensitive.
                        // A name containing that model string uses its own parser.
                        if (App.MachineName.ToUpper().Contains("G750JM"))
                        {
                            if (!GPUInfoParser.read_gpu_base_data_for_JM_model(
                                                                                                gpu_info_data,
                                                                                                out gpu_default_data))
                            {
                                LogWriter<MainWindowMaster>.log_info(
                                                                                     "read_gpu_base_data_for_JM_model failed",
                                                                                     "MainWindowMaster_SourceInitialized");
                            }

                        }
                        else
                        {
                            if (!GPUInfoParser.read_gpu_base_data(
                                                                                    gpu_info_data,
                                                                                    out gpu_default_data))
                            {
                                LogWriter<MainWindowMaster>.log_info(
                                                                                      "read_gpu_base_data failed",
                                                                                      "MainWindowMaster_SourceInitialized");
                            }
                        }

                        // This is assigned even when parsing failed and left it null, so the while
                        // condition tries another round.
                        App.GPUDefaultData = gpu_default_data;
                    }


                    // After 10 failed rounds, the message box is shown from this background thread
                    // and blocks it until dismissed. The app then shuts down with exit code -1 on
                    // its dispatcher thread.
                    if (App.GPUDefaultData == null)
                    {
                        System.Windows.MessageBox.Show("BRIVERIA GPU Tweak Initialize Failed");
                        App app = (App)App.Current;
                        app.Dispatcher.Invoke(new Action(() => app.Shutdown(-1)));
                        return;
                    }

                    // If the file is missing, unreadable or has no Model list, the settings start
                    // over: one entry for this machine at the default clocks, both deltas at 0,
                    // written to disk at once.
                    if (!read_test_mode_setting(out _gpuClockOverClockSetting))
                    {
                        _gpuClockOverClockSetting = new Dictionary<string, GpuOverClockSetting>();
                        _curGpuDeltaValue = 0;
                        _curMemoryClockDeltaValue = 0;
                        _gpuClockOverClockSetting.Add(
                                                                        App.MachineName.ToUpper(),
                                                                        new GpuOverClockSetting
                                                                        {
                                                                            ModelName = App.MachineName,
                                                                            GPUOverClock = App.GPUDefaultData.DefaultBoostClock,
                                                                            MemoryClock = App.GPUDefaultData.DefaultMemoryClock,
                                                                        });
                        write_test_mode_setting(_gpuClockOverClockSetting);
                    }
                    else
                    {
                        // Reads the current clock offsets from the GPU info text taken above. If
                        // parsing fails, the deltas stay 0 and the failure is logged.
                        int curCtemp = 0;
                        int curGPUDeltaClock = 0;
                        int curMemoryDeltaClock = 0;
                        if (!GPUInfoParser.read_gpu_variable_data(
                                                                                       gpu_info_data,
                                                                                       out curCtemp,
                                                                                       out curGPUDeltaClock,
                                                                                       out curMemoryDeltaClock))
                        {
                            LogWriter<WindowEEDebug>.log_info(
                                                                             "read_gpu_variable_data#2 failed",
                                                                             "MainWindowMaster_SourceInitialized");
                        }
                        else
                        {
                            _curGpuDeltaValue = curGPUDeltaClock;
                            _curMemoryClockDeltaValue = curMemoryDeltaClock;
                        }

                        // If the file has no entry for this machine, one is created from the
                        // defaults plus the offsets just read and saved. The file then records
                        // what the GPU is currently running.
                        if (!_gpuClockOverClockSetting.ContainsKey(App.MachineName.ToUpper()))
                        {
                            _gpuClockOverClockSetting.Add(
                                                                            App.MachineName.ToUpper(),
                                                                            new GpuOverClockSetting
                                                                            {
                                                                                ModelName = App.MachineName,
                                                                                GPUOverClock = App.GPUDefaultData.DefaultBoostClock + _curGpuDeltaValue,
                                                                                MemoryClock = App.GPUDefaultData.DefaultMemoryClock + _curMemoryClockDeltaValue,
                                                                            });
                            write_test_mode_setting(_gpuClockOverClockSetting);
                        }
                        else
                        {
                            // A saved entry wins over the offsets read from the GPU. Each delta is
                            // the saved clock minus its default, clamped at 0. With a default
                            // boost of 1000, a saved 1100 gives a delta of 100, while a saved 950
                            // gives 0.
                            var settingValue = _gpuClockOverClockSetting[App.MachineName.ToUpper()];

                            var settingGpuClock = settingValue.GPUOverClock;
                            var settingMemoryClock = settingValue.MemoryClock;

                            if (settingGpuClock < App.GPUDefaultData.DefaultBoostClock)
                            {
                                _curGpuDeltaValue = 0;
                            }
                            else
                            {
                                _curGpuDeltaValue = settingGpuClock - App.GPUDefaultData.DefaultBoostClock;
                            }

                            if (settingMemoryClock < App.GPUDefaultData.DefaultMemoryClock)
                            {
                                _curMemoryClockDeltaValue = 0;
                            }
                            else
                            {
                                _curMemoryClockDeltaValue = settingMemoryClock - App.GPUDefaultData.DefaultMemoryClock;
                            }
                        }//if-else (!_gpuClockOverClockSetting.ContainsKey(App.MachineName.ToUpper()))#2
                    }//if-else (!read_test_mode_setting(out _gpuClockOverClockSetting))

                    // Creates the display provider and the fan-check provider. A failed initialize
                    // is only logged, and the timers check IsValid before using either provider.
                    try
                    {
                        _gpuProvider = new NavpiGPUProvider();
                        if (!_gpuProvider.initialize())
                        {
                            LogWriter<MainWindowJM>.log_info(
                                                            "NavpiGPUProvider::initialize",
                                                            "MainWindowJM_SourceInitialized");
                        }

                        _gpuProvider_for_DGPU_Detect = new NavpiGPUProvider();
                        if (!_gpuProvider_for_DGPU_Detect.initialize())
                        {
                            LogWriter<MainWindowJM>.log_info(
                                                            "NavpiGPUProvider::initialize",
                                                            "MainWindowJM_SourceInitialized");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter<MainWindowJM>.log_error(
                                                        ex.Message,ex.HResult,
                                                        "MainWindowJM_SourceInitialized");
                    }

                    // Runs on the UI thread only after the default data and the settings exist.
                    // That order matters, because the registration, the toggle handlers and the
                    // labels all read App.GPUDefaultData and the deltas.
                    Action action = new Action(() =>
                    {
                        App app = (App)App.Current;
                        app.check_read_default_value_for_JM(App.GPUDefaultData.DefaultBoostClock);


                        // DEVICE_NOTIFY_WINDOW_HANDLE delivers the notifications as
                        // WM_POWERBROADCAST to this window, where WndProc passes them to
                        // OnPowerBroadcast.
                        RegisterPowerSettingNotification(
                                                                         _curWindowHandle,
                                                                         ref GUID_ACDC_POWER_SOURCE,
                                                                         DEVICE_NOTIFY_WINDOW_HANDLE);

                        power4GearStatusControl.Power4GearON = false;
                        power4GearStatusControl.Opacity = 0.3;
                        // A user click on the overclocking toggle stores the choice in
                        // App.UserOverLock. Turning it on re-enables the fan toggle with its saved
                        // choice, applies default plus delta clocks, and then either starts the
                        // fan check timer or turns the full-speed fan off. Turning it off restores
                        // the defaults, stops the timer and turns the fan off. This handler does
                        // not check AC, but the IsACMode setter keeps the toggle disabled on
                        // battery.
                        power4GearStatusControl.Power4GearChangeEvent += new Controls.Power4GearStatusControl.Power4GearChangeHandler(() =>
                        {
                            try
                            {
                                App.UserOverLock = power4GearStatusControl.Power4GearON;
                                if (App.UserOverLock)
                                {
                                    GPUFanSpeedFullOnControl.IsEnabled = true;

                                    bool fanFullSpeedOn = false;

                                    // fanFullSpeedOn is read on the UI thread because the control
                                    // cannot be read from the worker thread below.
                                    fanFullSpeedOn = GPUFanSpeedFullOnControl.Power4GearON = App.UserGPUFanSpeedFullOn;

                                    System.Threading.Thread overClockThread = new System.Threading.Thread(new ThreadStart(() =>
                                    {
                                        try
                                        {
                                            GPUOverLockHelper.set_overlock(
                                                                                              App.GPUDefaultData.DefaultBoostClock + _curGpuDeltaValue,
                                                                                              App.GPUDefaultData.DefaultMemoryClock + _curMemoryClockDeltaValue);

                                            if (fanFullSpeedOn)
                                            {
                                                _DGPUCheckTimer.Start();
                                            }
                                            else
                                            {
                                                ACPIHelper.set_gpu_fan_full_speed(false);
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        
                                    }));
                                    overClockThread.IsBackground = true;
                                    overClockThread.Start();

                                }
                                else
                                {
                                    GPUFanSpeedFullOnControl.Power4GearON = false;
                                    GPUFanSpeedFullOnControl.IsEnabled = false;

                                    // Restoring the default clocks, stopping the timer and the fan
                                    // call all run on one background thread in that order.
                                    System.Threading.Thread defaultThread = new System.Threading.Thread(new ThreadStart(() =>
                                    {
                                        try
                                        {
                                            GPUOverLockHelper.set_default_clock();
                                            _DGPUCheckTimer.Stop();

                                            ACPIHelper.set_gpu_fan_full_speed(false);
                                        }
                                        catch
                                        {

                                        }
                                    }));
                                    defaultThread.IsBackground = true;
                                    defaultThread.Start();
                                }
                            }
                            catch
                            {

                            }
                        });

                        GPUFanSpeedFullOnControl.Power4GearON = false;
                        GPUFanSpeedFullOnControl.Opacity = 0.3;
                        // A change of the fan toggle stores the user's choice. Turning it on only
                        // starts the check timer, which turns the fan on after its own AC and
                        // delay checks. Turning it off sets the fan to normal straight away on the
                        // UI thread and stops the timer.
                        GPUFanSpeedFullOnControl.Power4GearChangeEvent += new Controls.Power4GearStatusControl.Power4GearChangeHandler(() =>
                        {
                            try
                            {
                                App.UserGPUFanSpeedFullOn = GPUFanSpeedFullOnControl.Power4GearON;
                                if (App.UserGPUFanSpeedFullOn)
                                {
                                    _DGPUCheckTimer.Start();
                                }
                                else
                                {
                                    ACPIHelper.set_gpu_fan_full_speed(false);
                                    _DGPUCheckTimer.Stop();
                                }
                            }
                            catch
                            {

                            }
                        });


                        textBlockValueMemoryType.Text = App.GPUDefaultData.RamType;
                        // Shows the RAM size field plus one. A stored value of 3 is displayed as
                        // "4".
                        textBlockValueMemorySize.Text = (App.GPUDefaultData.GPURamSize + 1).ToString();

                        textBlockGPUModelName.Text = App.GPUDefaultData.MachineName;

                        // The current maximum shown is the default plus the delta. A default boost
                        // of 1000 with a delta of 100 shows 1100.
                        textBlockCurMaxGPUOverClockValue.Text = (App.GPUDefaultData.DefaultBoostClock + _curGpuDeltaValue).ToString();
                        textBlockCurMaxMemoryClockValue.Text = (App.GPUDefaultData.DefaultMemoryClock + _curMemoryClockDeltaValue).ToString();

                        // The target fields and Apply become usable only now, because
                        // buttonSettingApply_Click compares the input with App.GPUDefaultData,
                        // which was null until this point.
                        textBlockTargetMaxGPUOverClock.IsEnabled = true;
                        textBlockTargetMaxGPUVoltage.IsEnabled = true;
                        textBlockTargetMaxMemoryClock.IsEnabled = true;
                        buttonSettingApply.IsEnabled = true;


                        //Register mouse down event, for drag window.
                        this.MouseDown += new MouseButtonEventHandler(MainWindowMaster_MouseDown);

                        //register windows message
                        WindowHelper.RegistrySpecialWindowMessage(_curWindowHandle, App.NotifyShowMsg);
                    });

                    // Dispatcher.Invoke blocks readThread until the UI wiring above is done,
                    // including the message registration that lets WndProc answer show requests.
                    // Any exception from that wiring is swallowed here.
                    try
                    {
                        this.Dispatcher.Invoke(action);
                    }
                    catch
                    {
                    }

                }));

                readThread.IsBackground = true;
                readThread.Start();


            }
            catch (Exception ex)
            {
                // Catches only exceptions from the synchronous setup on the UI thread. Exceptions
                // thrown later inside readThread are not routed here.
                LogWriter<MainWindowMaster>.log_error(
                                                    ex.Message,ex.HResult,
                                                    "MainWindowMaster_SourceInitialized");
            }
        }

        /// <summary>
        /// Refreshes the last logged-on user SID on every session switch, whatever the reason.
        /// Exceptions are swallowed, so a failure never reaches the static event's caller.
        /// </summary>
        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            try
            {
                App.update_lastLoggedUserSid();

                switch (e.Reason)
                {
                    case SessionSwitchReason.ConsoleDisconnect:
                        {
                        }
                        break;
                }
            }
            catch
            {

            }
        }

        void MainWindowMaster_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isPressed = false;
        }

        /// <summary>
        /// DragMove is called only while the left button is down, because WPF's DragMove throws
        /// when that button is not pressed.
        /// </summary>
        void MainWindowMaster_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _isPressed = true;
                this.DragMove();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It acts only when the user is logged on, on AC, at least 8
        /// s after entering AC and 8 s after the last overclock was set, and with a valid provider.
        /// For example, entering AC at t=0 with 3 s ticks makes the tick at about 9 s the first one
        /// to act. When any condition fails, the fan is left as it was.
        /// </summary>
        void _DGPUCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Timers.Timer timer = sender as System.Timers.Timer;
            if (timer == null)
            {
                return;
            }

            // Stopping the timer first means a slow hardware call cannot make passes pile up. The
            // Start at the end schedules the next pass 3 s after this one finishes.
            timer.Stop();

            try
            {
                DateTime now = DateTime.Now;
                if (App.IsLoggoned &&
                    IsACMode &&
                    now >= _enterACModeTime.AddSeconds(8) &&
                    now >= GPUOverLockHelper.LastSettingOverClockTime.AddSeconds(8) &&
                    _gpuProvider_for_DGPU_Detect != null && _gpuProvider_for_DGPU_Detect.IsValid)
                {
                    int thermal = 0;
                    // The temperature read on GPU index 0 acts as a probe. If it succeeds, the fan
                    // is set from the combined AC, overclock, fan-choice and logon flags. If it
                    // fails, the fan is turned off.
                    if (_gpuProvider_for_DGPU_Detect.get_cur_temperatue(0, ref thermal))
                    {
                        bool isFullSpeed = IsACMode && App.UserOverLock 
                            && App.UserGPUFanSpeedFullOn && App.IsLoggoned;
                        ACPIHelper.set_gpu_fan_full_speed(isFullSpeed);
                    }
                    else
                    {
                        ACPIHelper.set_gpu_fan_full_speed(false);
                    }
                }
            }
            catch
            {

            }

            if (timer != null)
            {
                timer.Start();
            }
        }

        void _timer_Elapsed_Org(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Timers.Timer timer = sender as System.Timers.Timer;
            if (timer == null)
            {
                return;
            }

            timer.Stop();

            try
            {
                int cpuFanSpeed = int.MinValue;
                try
                {
                    if (!ACPIHelper.get_cpu_fan_speed(out cpuFanSpeed))
                    {
                        LogWriter<MainWindow2>.log_info(
                                                 "get_cpu_fan_speed failed",
                                                 "_timer_Elapsed");
                    }
                    else
                    {
                        textBlockValueCPUFanSpeed.Dispatcher.Invoke(new Action(() =>
                        {
                            textBlockValueCPUFanSpeed.Text = cpuFanSpeed.ToString();
                        }));
                    }
                }
                catch
                {

                }

                int gpuFanSpeed = int.MinValue;
                try
                {
                    if (!ACPIHelper.get_gpu_fan_speed(out gpuFanSpeed))
                    {
                        LogWriter<MainWindow2>.log_info(
                                                 "get_gpu_fan_speed failed",
                                                 "_timer_Elapsed");
                    }
                    else
                    {
                        textBlockValueGPUFanSpeed.Dispatcher.Invoke(new Action(() =>
                        {
                            textBlockValueGPUFanSpeed.Text = gpuFanSpeed.ToString();
                        }));
                    }
                }
                catch
                {

                }

                if (IsACMode)
                {
                    string gpu_info = string.Empty;

                    int max_try_count = 3;
                    int count = 0;
                    bool ret = false;

                    for (; count < max_try_count; count++)
                    {
                        ret = NavpiGPUProvider.read_gpu_info(ref gpu_info);

                        if (ret)
                        {
                            break;
                        }

                        System.Threading.Thread.Sleep(10);
                    }

                    if (string.IsNullOrEmpty(gpu_info))
                    {
                        LogWriter<MainWindow2>.log_info(
                                                        "read_gpu_info failed",
                                                        "_timer_Elapsed");
                    }
                    else
                    {
                        int fanSpeed = int.MinValue;
                        int powerLimit = int.MinValue;

                        int gpuTemperature = int.MinValue;

                        int curGpuClock = int.MinValue;
                        int curMemoryClock = int.MinValue;

                        if (!GPUInfoParser.read_gpu_variable_data2(
                                                        gpu_info,
                                                        out curGpuClock,
                                                        out curMemoryClock,
                                                        out gpuTemperature,
                                                        out fanSpeed,
                                                        out powerLimit))
                        {
                            LogWriter<MainWindow2>.log_info(
                                                            "read_gpu_variable_data2 failed",
                                                            "_timer_Elapsed");
                        }
                        else
                        {
                            Action action = new Action(() =>
                            {
                                textBlockValueGPUClock.Text = curGpuClock.ToString();
                                textBlockValueMemoryClock.Text = curGpuClock.ToString();
                                textBlockValueGPUTemp.Text = gpuTemperature.ToString();
                            });

                            try
                            {
                                this.Dispatcher.Invoke(action);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter<MainWindow2>.log_error(
                                                    ex.Message, ex.HResult,
                                                    "_timer_Elapsed");
            }

            if (timer != null)
            {
                timer.Start();
            }
        }

        /// <summary>
        /// The display pass runs only while App.IsLoggoned is true, and each reading is pushed to
        /// its text block with a synchronous Dispatcher.Invoke. Every read and UI update has its
        /// own try block, so one failure does not stop the others.
        /// </summary>
        void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Timers.Timer timer = sender as System.Timers.Timer;
            if (timer == null)
            {
                return;
            }

            timer.Stop();

            try
            {
                if (App.IsLoggoned)
                {
                    int cpuFanSpeed = int.MinValue;
                    try
                    {
                        if (!ACPIHelper.get_cpu_fan_speed(out cpuFanSpeed))
                        {
                            LogWriter<MainWindow2>.log_info(
                                                     "get_cpu_fan_speed failed",
                                                     "_timer_Elapsed");
                        }
                        else
                        {
                            // Only raw fan readings from 0 to 255 are shown, each multiplied by
                            // 100. A reading of 42 shows "4200", and an out-of-range reading
                            // leaves the old text in place.
                            if (cpuFanSpeed >= 0 && cpuFanSpeed <= 255)
                            {
                                textBlockValueCPUFanSpeed.Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueCPUFanSpeed.Text = ((cpuFanSpeed * 100)).ToString();
                                }));
                            }
                        }
                    }
                    catch
                    {

                    }

                    int gpuFanSpeed = int.MinValue;
                    try
                    {
                        if (!ACPIHelper.get_gpu_fan_speed(out gpuFanSpeed))
                        {
                            LogWriter<MainWindow2>.log_info(
                                                     "get_gpu_fan_speed failed",
                                                     "_timer_Elapsed");
                        }
                        else
                        {
                            if (gpuFanSpeed >= 0 && gpuFanSpeed <= 255)
                            {
                                textBlockValueGPUFanSpeed.Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueGPUFanSpeed.Text = ((gpuFanSpeed * 100)).ToString();
                                }));
                            }
                        }
                    }
                    catch
                    {

                    }

                    //Read Gpu Temperature
                    if (_gpuProvider != null && _gpuProvider.IsValid)
                    {
                        // GPU readings use index 0 and are skipped entirely while the provider is
                        // null after suspend or invalid after a failed initialize.
                        int thermal = 0;
                        // A failed temperature read shows the localized "data not available" text
                        // instead of leaving a stale number.
                        if (_gpuProvider.get_cur_temperatue(0, ref thermal))
                        {
                            try
                            {
                                textBlockValueGPUTemp.Dispatcher.Invoke(new Action(() =>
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
                                textBlockValueGPUTemp.Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueGPUTemp.Text = App.cls_lang.DataNotAvailable;
                                }));
                            }
                            catch
                            {

                            }
                        }

                        //Read Gpu Clock
                        int gpuClock = 0;
                        int memoryClock = 0;
                        // A successful clock read hides textBlockMark and a failed one shows it.
                        // Either change waits until 8 s after the last AC/battery change, so the
                        // mark's state stays unchanged during that window.
                        if (_gpuProvider.get_cur_gpu_and_memory_clock(0, ref gpuClock, ref memoryClock))
                        {
                            try
                            {
                                textBlockValueMemoryClock.Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueMemoryClock.Text = memoryClock.ToString();
                                }));
                            }
                            catch
                            {

                            }


                            try
                            {
                                textBlockValueGPUClock.Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueGPUClock.Text = gpuClock.ToString();
                                }));
                            }
                            catch
                            {

                            }


                            if (DateTime.Now >= _enterACModeChangeTime.AddSeconds(8))
                            {
                                try
                                {
                                    textBlockMark.Dispatcher.Invoke(new Action(() =>
                                    {
                                        textBlockMark.Visibility = System.Windows.Visibility.Hidden;
                                    }));
                                }
                                catch
                                {

                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                textBlockValueMemoryClock.Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueMemoryClock.Text = App.cls_lang.DataNotAvailable;
                                }));
                            }
                            catch
                            {

                            }

                            try
                            {
                                textBlockValueGPUClock.Dispatcher.Invoke(new Action(() =>
                                {
                                    textBlockValueGPUClock.Text = App.cls_lang.DataNotAvailable;
                                }));
                            }
                            catch
                            {

                            }

                            if (DateTime.Now >= _enterACModeChangeTime.AddSeconds(8))
                            {
                                try
                                {
                                    textBlockMark.Dispatcher.Invoke(new Action(() =>
                                    {
                                        textBlockMark.Visibility = System.Windows.Visibility.Visible;
                                    }));
                                }
                                catch
                                {

                                }
                            }
                        }
                    }

                }//_isLoggoned
            }
            catch (Exception ex)
            {
                LogWriter<MainWindow2>.log_error(
                                                    ex.Message, ex.HResult,
                                                    "_timer_Elapsed");
            }

            if (timer != null)
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Starts the display timer, makes the window visible and restores it to Normal. It then
        /// sets Topmost and calls SetForegroundWindow on the process main window so it comes to the
        /// front. CheckTopMostProperty with false clears topmost again, so the window does not stay
        /// above other windows.
        /// </summary>
        void ThisShow()
        {
            if (_timer != null)
            {
                _timer.Start();
            }

            if (this.Visibility == Visibility.Hidden)
            {
                this.Visibility = Visibility.Visible;
                this.ShowInTaskbar = true;
            }

            if (this.WindowState != WindowState.Normal)
            {
                this.WindowState = WindowState.Normal;
            }

            this.Show();
            this.Topmost = true;

            Process currentProcess = Process.GetCurrentProcess();

            this.Topmost = true;
            WindowHelper.SetForegroundWindow(currentProcess.MainWindowHandle);
            CheckTopMostProperty(currentProcess.MainWindowHandle, false);
        }

        /// <summary>
        /// A shared retry counter that CheckTopMostProperty resets to 0 on exit. It limits each
        /// call to 10 tries of 100 ms, so the calling thread blocks for at most about 1 s.
        /// </summary>
        int setTopmostCount = 0;
        void CheckTopMostProperty(IntPtr mainHandle, bool topmost)
        {
            if (topmost)
            {
                while (!WindowHelper.IsWindowTopMost(mainHandle))
                {
                    if (setTopmostCount >= 10)
                    {
                        break;
                    }

                    setTopmostCount++;
                    WindowHelper.SetWindowPos(mainHandle,
                        WindowHelper.HWND_NOTOPMOST,
                         (int) this.Left, (int)this.Top, (int)this.Width, (int)this.Height,
                        3);

                    System.Threading.Thread.Sleep(100);
                }
            }
            else
            {
                while (WindowHelper.IsWindowTopMost(mainHandle))
                {
                    if (setTopmostCount >= 10)
                    {
                        break;
                    }

                    setTopmostCount++;
                    WindowHelper.SetWindowPos(mainHandle,
                        WindowHelper.HWND_NOTOPMOST,
                         (int)this.Left, (int)this.Top, (int)this.Width, (int)this.Height,
                        3);

                    System.Threading.Thread.Sleep(100);
                }
            }

            setTopmostCount = 0;
        }

        /// <summary>
        /// Stops the display timer before minimizing. OnStateChanged also stops it on the same
        /// state change, so no readings are taken while minimized.
        /// </summary>
        void ThisMinimize()
        {
            try
            {
                if (_timer != null)
                {
                    _timer.Stop();
                }


                this.WindowState = WindowState.Minimized;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Hides the window and removes it from the taskbar. It does not stop the display timer, so
        /// readings keep being marshaled to the hidden window.
        /// </summary>
        void ThisHide()
        {
            try
            {
                this.ShowInTaskbar = false;
                this.Hide();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Compares every message with the id that RegisterWindowMessage returns for
        /// App.NotifyShowMsg, which is the same for the same name in every process. This lets
        /// another process ask this window to show itself. handled is never set and zero is
        /// returned, so WPF still processes every message normally.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            
            try
            {
                if (msg == WindowHelper.RegisterWindowMessage(App.NotifyShowMsg))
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
                        case WindowHelper.WM_COPYDATA:
                            {
                                // The COPYDATASTRUCT is read from lParam, its text is logged, and
                                // it is handed to do_copy_data_action, which is synchronous while
                                // the sender waits inside SendMessage.
                                CopyDataStruct cds = (CopyDataStruct)Marshal.PtrToStructure(
                                                                lParam, typeof(CopyDataStruct));
                                string data = cds.lpData;
                                LogWriter<MainWindowMaster>.log_info(
                                                                        string.Format("[WM_COPYDATA]Get Msg : {0}", data),
                                                                        "WndProc");

                                this.do_copy_data_action(data);
                            }
                            break;
                        // Power-setting changes registered in readThread arrive here on the UI
                        // thread.
                        case WM_POWERBROADCAST:
                            {
                                OnPowerBroadcast(wParam, lParam);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch
            {

            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Finds a top-level window by its title and sends it the text in a WM_COPYDATA message. It
        /// returns false for empty text or a window that is not found. It returns true once
        /// SendMessage returns without an exception, whatever the receiver did with the message.
        /// </summary>
        public static bool send_copy_data_msg_to_window(string windowName, string msg)
        {
            var retValue = false;
            if (string.IsNullOrEmpty(msg))
            {
                return retValue;
            }
            IntPtr wndHandle = WindowHelper.FindWindow(null, windowName);
            if (wndHandle == IntPtr.Zero)
            {
                LogWriter<MainWindow>.log_info(
                                                "Can't find " + windowName,
                                                "send_copy_data_msg_to_window");
                return retValue;
            }

            CopyDataStruct data;
            data.dwData = IntPtr.Zero;
            data.lpData = msg;
            // The byte count uses the system default encoding plus 1 for the terminating zero, so
            // "abc" gives 3 + 1 = 4.
            data.cbData = System.Text.Encoding.Default.GetBytes(msg).Length + 1;
            try
            {
                WindowHelper.SendMessage(wndHandle, WindowHelper.WM_COPYDATA, 0, ref data);
                retValue = true;
            }
            catch (Exception ex)
            {
                LogWriter<MainWindow>.log_error(
                                                    ex.Message,ex.HResult,
                                                    "send_copy_data_msg_to_window");
            }

            return retValue;
        }

        /// <summary>
        /// Splits the text on commas. It acts only if the first item equals
        /// GAMING_CENTER_ACTION.Description and the second matches _gpuOverClockPattern. A captured
        /// value of exactly "1" means on; any other word, such as "0" or "abc", means off.
        /// Additional items are ignored.
        /// </summary>
        void do_copy_data_action(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return;
            }

            var items = input.Split(
                                                    new char[]{','},
                                                    StringSplitOptions.None);
            if (items[0] == GAMING_CENTER_ACTION.Description)
            {
                if (items.Length < 2)
                {
                    LogWriter<MainWindowMaster>.log_info(
                                                            "items.Length < 2",
                                                            "do_copy_data_action");
                    return;
                }

                //$Action#1/GPU_OVERCLOCK:1, e.g.
                if (!Regex.IsMatch(items[1],
                                                        _gpuOverClockPattern))
                {
                    LogWriter<MainWindowMaster>.log_info(
                                                            "gpuOVerClockPattern not matched",
                                                            "do_copy_data_action");
                    return;
                }

                var mc = Regex.Match(items[1],
                                                _gpuOverClockPattern);
                var gpuOverClock = mc.Groups[GAMING_CENTER_ACTION.GPU_OVERCLOCK].Value;

                var gpuOverClockOn = (gpuOverClock == "1");

                // On battery, only the choice is stored. The IsACMode setter applies it on the
                // next switch to AC, because it restores the toggle from App.UserOverLock.
                if (!IsACMode)
                {
                    App.UserOverLock = gpuOverClockOn;
                    return;
                }

                // On AC, the toggle is set and the same steps as the toggle's change handler run
                // on the UI thread: on applies the default plus delta clocks and the fan choice,
                // off restores the defaults and turns the fan off.
                Action act = new Action(() =>
                {
                    power4GearStatusControl.Power4GearON = gpuOverClockOn;
                    App.UserOverLock = power4GearStatusControl.Power4GearON;
                    if (App.UserOverLock)
                    {
                        GPUFanSpeedFullOnControl.IsEnabled = true;
                        bool fanFullSpeedOn = false;
                        fanFullSpeedOn = GPUFanSpeedFullOnControl.Power4GearON = App.UserGPUFanSpeedFullOn;

                        System.Threading.Thread overClockThread = new System.Threading.Thread(new ThreadStart(() =>
                        {
                            try
                            {
                                GPUOverLockHelper.set_overlock(
                                                                                 App.GPUDefaultData.DefaultBoostClock + _curGpuDeltaValue,
                                                                                 App.GPUDefaultData.DefaultMemoryClock + _curMemoryClockDeltaValue);

                                if (fanFullSpeedOn)
                                {
                                    _DGPUCheckTimer.Start();
                                }
                                else
                                {
                                    ACPIHelper.set_gpu_fan_full_speed(false);
                                }
                            }
                            catch
                            {

                            }
                            
                        }));
                        overClockThread.IsBackground = true;
                        overClockThread.Start();
                    }
                    else
                    {
                        GPUFanSpeedFullOnControl.Power4GearON = false;
                        GPUFanSpeedFullOnControl.IsEnabled = false;
                        System.Threading.Thread defaultThread = new System.Threading.Thread(new ThreadStart(() =>
                        {
                            try
                            {
                                GPUOverLockHelper.set_default_clock();

                                _DGPUCheckTimer.Stop();

                                ACPIHelper.set_gpu_fan_full_speed(false);
                            }
                            catch
                            {

                            }

                            System.Threading.Thread.Sleep(500);

                        }));
                        defaultThread.IsBackground = true;
                        defaultThread.Start();
                    }
                });

                try
                {
                    this.Dispatcher.Invoke(act);
                }
                catch
                {

                }
            }
        } 

        /// <summary>
        /// Only PBT_POWERSETTINGCHANGE messages carrying the AC/DC power-source GUID are acted on.
        /// A Data byte of 0 sets IsACMode to true and any other value sets it to false. Because
        /// this runs on the UI thread, the setter's Dispatcher.Invoke runs inline.
        /// </summary>
        void OnPowerBroadcast(IntPtr wParam, IntPtr lParam)
        {
            //https://msdn.microsoft.com/en-us/library/windows/desktop/aa363246(v=vs.85).aspx
            if (wParam.ToInt32() == PBT_POWERSETTINGCHANGE)
            {
                POWERBROADCAST_SETTING ps = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(
                                                                lParam,
                                                                typeof(POWERBROADCAST_SETTING));

                if (ps.PowerSetting == GUID_ACDC_POWER_SOURCE)
                {
                    IsACMode = (ps.Data == 0);
                }
            }
        }

        /// <summary>
        /// Removes the static event handlers and shuts down both timers before touching the
        /// hardware. Removing the handler just before Close means a tick that is still running
        /// cannot be followed by another tick.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            if (_DGPUCheckTimer != null)
            {
                try
                {
                    _DGPUCheckTimer.Stop();
                    _DGPUCheckTimer.Elapsed -= new System.Timers.ElapsedEventHandler(_DGPUCheckTimer_Elapsed);
                    _DGPUCheckTimer.Close();
                }
                catch
                {

                }
            }

            if (_timer != null)
            {
                try
                {
                    _timer.Stop();
                    _timer.Elapsed -= new System.Timers.ElapsedEventHandler(_timer_Elapsed);
                    _timer.Close();
                }
                catch
                {

                }
            }

            System.Threading.Thread.Sleep(200);

            // A restore is needed only if overclocking was active, which requires AC power and the
            // user's choice. set_default_clock runs on a background thread, and such threads do
            // not keep the process alive. The 2500 ms sleep gives it time to run before the window
            // finishes closing, while the fan is set back synchronously.
            if (IsACMode && App.UserOverLock)
            {
                System.Threading.Thread defaultThread = new System.Threading.Thread(new ThreadStart(() =>
                {
                    try
                    {
                        GPUOverLockHelper.set_default_clock();
                    }
                    catch
                    {

                    }
                }));
                defaultThread.IsBackground = true;
                defaultThread.Start();

                ACPIHelper.set_gpu_fan_full_speed(false);
                System.Threading.Thread.Sleep(2500);
            }

            // Disposes the context menu and the tray icon. Disposing the NotifyIcon removes it
            // from the notification area. Both fields are nulled in finally, even if disposal
            // throws.
            try
            {
                if (_contextMenu != null)
                {
                    _contextMenu.Dispose();
                }


            }
            catch
            {

            }
            finally
            {
                _contextMenu = null;
            }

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
            finally
            {
                _targetNotifyIcon = null;
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Minimizes under the same lock on this that the tray menu handlers and Apply use. Monitor
        /// is re-entrant on the UI thread, so it cannot block itself.
        /// </summary>
        private void buttonMinimize_Click(object sender, RoutedEventArgs e)
        {
            bool b = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref b);

                try
                {
                    this.ThisMinimize();
                }
                catch
                {

                }
            }
            finally
            {
                if (b)
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// The close button only hides the window to the tray. The process keeps running, and only
        /// the tray menu's Exit item closes the window.
        /// </summary>
        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            bool b = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref b);
                try
                {
                    this.ThisHide();
                }
                catch
                {

                }
            }
            finally
            {
                if (b)
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file under _syncRoot, with one Model element per entry. For example,
        /// a key ABC with 1100 and 2500 is written as &lt;Model Name="ABC" GpuClock="1100"
        /// MemoryClock="2500" /&gt;. It returns false for a null dictionary or a failed write, and
        /// true only after the write and flush succeed.
        /// </summary>
        private static bool write_test_mode_setting(
                                                        Dictionary<string, GpuOverClockSetting> gpuOverClockSettingList)
        {
            var retValue = false;
            if (gpuOverClockSettingList == null)
            {
                return retValue;
            }

            bool getLock = false;
            try
            {
                System.Threading.Monitor.Enter(
                                            _syncRoot,
                                            ref getLock);

                // Deleting the file first means the OpenOrCreate stream below starts from an empty
                // file. That mode does not truncate, so a shorter text would otherwise keep the
                // old bytes after it.
                if (System.IO.File.Exists(_gpuClockConfigForTestFile))
                {
                    try
                    {
                        System.IO.File.Delete(_gpuClockConfigForTestFile);
                    }
                    catch
                    {
                    }
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                sb.AppendLine("<EETestConfig>");

                foreach (var item in gpuOverClockSettingList)
                {
                    sb.AppendLine(string.Format("<Model Name=\"{0}\" GpuClock=\"{1}\" MemoryClock=\"{2}\" />",
                                                               item.Key,
                                                               item.Value.GPUOverClock,
                                                               item.Value.MemoryClock));
                }

                sb.AppendLine("</EETestConfig>");

                var configData = sb.ToString();

                System.IO.Stream outputFile = null;
                System.IO.StreamWriter outputWriter = null;
                try
                {
                    // The StreamWriter uses its default UTF-8 encoding, which matches the
                    // declaration written on the first line.
                    outputFile = new System.IO.FileStream(_gpuClockConfigForTestFile,
                                                                               System.IO.FileMode.OpenOrCreate,
                                                                               System.IO.FileAccess.ReadWrite,
                                                                               System.IO.FileShare.Read);
                    outputWriter = new System.IO.StreamWriter(outputFile);
                    outputWriter.Write(configData);
                    outputWriter.Flush();

                    retValue = true;
                }
                catch (Exception ex)
                {
                    LogWriter<App>.log_error(
                                        ex.Message, ex.HResult,
                                        "write_gpu_overlock_info");
                }
                finally
                {
                    // Closing the writer also closes the underlying stream, so the second Close is
                    // a harmless repeat.
                    if (outputWriter != null)
                    {
                        outputWriter.Close();
                        outputWriter = null;
                    }

                    if (outputFile != null)
                    {
                        outputFile.Close();
                        outputFile = null;
                    }
                }
            }
            finally
            {
                if (getLock)
                {
                    System.Threading.Monitor.Exit(_syncRoot);
                }
            }

            return retValue;
        }

        /// <summary>
        /// The out dictionary is always non-null, and empty if nothing was read. It returns false
        /// when the file is missing or loading throws. Otherwise it returns true even when there
        /// are no Model elements, because SelectNodes returns an empty list rather than null. Keys
        /// are upper-cased model names, matching the lookups by App.MachineName.ToUpper().
        /// </summary>
        private static bool read_test_mode_setting(out Dictionary<string, GpuOverClockSetting> gpuOverClockSettingList)
        {
            bool retValue = false;

            gpuOverClockSettingList = new Dictionary<string, GpuOverClockSetting>();
            bool getLock = false;
            try
            {
                System.Threading.Monitor.Enter(_syncRoot, ref getLock);
                if (System.IO.File.Exists(_gpuClockConfigForTestFile))
                {
                    System.IO.Stream gpuClockReader = null;
                    XmlDocument gpuClockDoc = null;
                    try
                    {
                        gpuClockReader = new System.IO.FileStream(
                                                                                _gpuClockConfigForTestFile,
                                                                                System.IO.FileMode.Open,
                                                                                System.IO.FileAccess.Read,
                                                                                System.IO.FileShare.Read);
                        gpuClockDoc = new XmlDocument();
                        // With no resolver, the loader fetches nothing that the document refers to
                        // outside itself.
                        gpuClockDoc.XmlResolver = null;
                        gpuClockDoc.Load(gpuClockReader);


                        // The path is relative to the document node, so it selects the Model
                        // children of the EETestConfig root, which is the layout
                        // write_test_mode_setting produces.
                        var modelNodes = gpuClockDoc.SelectNodes(@"EETestConfig/Model");
                        if (modelNodes == null)
                        {
                            return retValue;
                        }

                        // An element without a Name is skipped. A clock that does not parse is
                        // logged and that model is skipped. A missing clock attribute, or two
                        // names that are equal after upper-casing, throws into the catch below.
                        // The method then returns false, keeping any entries added before that
                        // point.
                        foreach (XmlNode item in modelNodes)
                        {
                            string modelName = string.Empty;
                            try
                            {
                                modelName = item.Attributes["Name"].Value;
                            }
                            catch
                            {
                                continue;
                            }

                            int gpuClock = int.MinValue;
                            int memoryClock = int.MinValue;
                            if (!int.TryParse(item.Attributes["GpuClock"].Value,
                                                            out gpuClock))
                            {
                                LogWriter<App>.log_info(
                                                    "Read GPUClock failed",
                                                    "read_gpu_overlock_info");
                            }
                            else if (!int.TryParse(item.Attributes["MemoryClock"].Value,
                                                            out memoryClock))
                            {
                                LogWriter<App>.log_info(
                                                    "Read MemoryClock failed",
                                                    "read_gpu_overlock_info");
                            }
                            else
                            {
                                gpuOverClockSettingList.Add(
                                                                modelName.ToUpper(),
                                                            new GpuOverClockSetting
                                                            {
                                                                ModelName = modelName,
                                                                GPUOverClock = gpuClock,
                                                                MemoryClock = memoryClock
                                                            });
                            }
                        }

                        retValue = true;
                    }
                    catch (Exception ex)
                    {
                        LogWriter<App>.log_error(
                                                ex.Message, ex.HResult,
                                                "");
                    }
                    finally
                    {
                        if (gpuClockReader != null)
                        {
                            try
                            {
                                gpuClockReader.Close();
                            }
                            catch
                            { }

                            gpuClockReader = null;
                        }

                    }
                }
            }
            finally
            {
                if (getLock)
                {
                    System.Threading.Monitor.Exit(_syncRoot);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Validates the two text boxes, converts each target to a delta clamped at the default,
        /// updates the labels and saves the dictionary. It pushes the clocks to the hardware only
        /// on AC with overclocking on. It runs under the shared lock on this.
        /// </summary>
        private void buttonSettingApply_Click(object sender, RoutedEventArgs e)
        {
            //the monitor class is used to prevent the further windows be create.
            bool b = false;
            try
            {
                System.Threading.Monitor.Enter(this, ref b);

                int value = int.MinValue;
                int memoryClock = int.MinValue;

                // At least one box must be filled in, and a filled box must parse as an int. Each
                // failure shows a message and changes nothing, apart from clearing the boxes at
                // the end.
                if (string.IsNullOrEmpty(textBoxTargetMaxGPUMemoryClock.Text) && string.IsNullOrEmpty(textBoxTargetMaxGPUOverClock.Text))
                {
                    System.Windows.MessageBox.Show("At least one of MAXGPUMemoryClock, textBoxTargetMaxGPUOverClock  must be not empty!!!");
                }
                else if (!string.IsNullOrEmpty(textBoxTargetMaxGPUMemoryClock.Text) &&
                         !int.TryParse(textBoxTargetMaxGPUMemoryClock.Text, out memoryClock))
                {
                    System.Windows.MessageBox.Show("TargetMaxGPUMemoryClock is not a number!!!");
                }
                else if (!string.IsNullOrEmpty(textBoxTargetMaxGPUOverClock.Text) &&
                         !int.TryParse(textBoxTargetMaxGPUOverClock.Text, out value))
                {
                    System.Windows.MessageBox.Show("TargetMaxGPUOverClock is not a number!!!");
                }
                else
                {
                    // An empty box leaves its value at int.MinValue, which is below the default,
                    // so it is clamped to the default with a delta of 0. With a default boost of
                    // 1000, "1100" gives a delta of 100, while an empty box or "900" gives 1000
                    // with a delta of 0.
                    if (value < App.GPUDefaultData.DefaultBoostClock)
                    {
                        value = App.GPUDefaultData.DefaultBoostClock;
                        _curGpuDeltaValue = 0;
                    }
                    else
                    { 
                        _curGpuDeltaValue = value - App.GPUDefaultData.DefaultBoostClock;
                    }

                    if (memoryClock < App.GPUDefaultData.DefaultMemoryClock)
                    {
                        memoryClock = App.GPUDefaultData.DefaultMemoryClock;
                        _curMemoryClockDeltaValue = 0;
                    }
                    else
                    { 
                        _curMemoryClockDeltaValue = memoryClock - App.GPUDefaultData.DefaultMemoryClock;
                    }

                    textBlockCurMaxGPUOverClockValue.Text = value.ToString();
                    textBlockCurMaxMemoryClockValue.Text = memoryClock.ToString();

                    // The entry for this machine was created on the startup thread, so the indexer
                    // finds it. The dictionary is then written back to the XML file.
                    _gpuClockOverClockSetting[App.MachineName.ToUpper()].GPUOverClock = value;
                    _gpuClockOverClockSetting[App.MachineName.ToUpper()].MemoryClock = memoryClock;
                    write_test_mode_setting(_gpuClockOverClockSetting);

                    // On battery, or with overclocking off, the new targets are only saved and
                    // shown. They are applied from the deltas on the next switch to AC or when
                    // overclocking is turned on.
                    if (IsACMode && App.UserOverLock)
                    {
                        // The thread captures the clamped value and memoryClock, so it applies
                        // exactly the numbers just saved and shown.
                        System.Threading.Thread overClockThread = new System.Threading.Thread(new ThreadStart(() =>
                        {
                            try
                            {
                                GPUOverLockHelper.set_overlock(value,
                                                                             memoryClock);
                            }
                            catch
                            {

                            }
                        }));

                        overClockThread.IsBackground = true;
                        overClockThread.Start();
                    }
                }

                // The three boxes, including the voltage box, are cleared on every path, including
                // after a validation message.
                textBoxTargetMaxGPUMemoryClock.Text = textBoxTargetMaxGPUOverClock.Text = textBoxTargetMaxGPUVoltage.Text = string.Empty;
            }
            finally
            {
                if (b)
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Sequential layout with 4-byte packing is the layout Marshal.PtrToStructure reads the
        /// broadcast payload into. Only the first byte of the setting's data is taken into Data,
        /// and OnPowerBroadcast compares it with 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }
    }
}
