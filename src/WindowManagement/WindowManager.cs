using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Drawing;
using System.Timers;
using System.Runtime.Remoting.Messaging;
using System.Windows.Automation;
using System.Xml.Linq;
using System.Windows.Input;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    /// <summary>
    /// Class to provide information of Monitors and allow manipulation of a particular window's state
    /// </summary>
    public sealed class WindowManager
    {
        private static readonly string className = "WindowManager";

        /// <summary>
        /// Timer to indiciate that a window has been recently manipulated
        /// </summary>
        private System.Timers.Timer RecentWindowManipulationTimer;             

        /// <summary>
        /// Timer to indiciate that a monitor has been recently re-plugged
        /// </summary>
        private System.Timers.Timer RecentReplugTimer;                         

        /// <summary>
        /// Constant to indicate RecentWindowManipulationTimer is set to 15 minutes
        /// </summary>
        const int RecentWindowManipulationTimerInterv = 15;

        /// <summary>
        /// Constant to indiciate RecentReplugTimer is set to 1 hour
        /// </summary>
        const int RecentReplugTimerInterv = 60; 

        /// <summary>
        /// Switch to indiciate a window has been recently manipulated
        /// </summary>
        public bool IsRecentWindowManipulation { get; private set; } = false;
                                                                   
        /// <summary>
        /// Switch to indiciate a monitor has been recently re-plugged
        /// </summary>
        public bool IsRecentReplug { get; private set; } = false;  

        /// <summary>
        /// Represents the last restore action that was executed (RestoreAction enum). Used in logic to determine whether Restore Window command needs to be disabled upon first run or not.
        /// </summary>
        public RestoreAction LastAction { get; private set; } = RestoreAction.NA;

        // windowmgr creation 
        private static readonly WindowManager _Instance;
        private WindowManager() {
            // The hooks are created in the constructor, before Init has filled m_windows. The
            // handlers check InitDone and drop every event until Init has finished, so windows
            // that open during start-up are only picked up if PopulateListofWindows enumerates
            // them.
            m_hooks.Add(new WinEventHook(HandleSystemWindowEvent, 1u, 255u, false));
            m_hooks.Add(new WinEventHook(HandleObjectDestroyedEvent, WinEventHook.EventConstants.EVENT_OBJECT_DESTROY, WinEventHook.EventConstants.EVENT_OBJECT_DESTROY, false));
            SystemEvents.DisplaySettingsChanged += OnMonitorUpdate;
            // Monitors are read once here, synchronously, so that monitorDict is filled before
            // Init or any caller asks for a monitor index. The later updates come from
            // DisplaySettingsChanged.
            OnMonitorUpdate();
            logger.LogInformation($"HOOKS SET HERE (tid={Thread.CurrentThread.ManagedThreadId})");
        }
        // SingleTon
        static WindowManager()
        {
            Logging.LoggerFactory.CreateLogger<WindowManager>().LogInformation($"WindowManager Static Constructor (tid={Thread.CurrentThread.ManagedThreadId})");
            _Instance = new WindowManager();

            // Init runs off the type-initialisation thread so that the static constructor returns
            // quickly; Instance is the only gate that waits for it. Calling Instance from inside
            // Init would deadlock, because the event is not yet set.
            System.Threading.Tasks.Task.Run(() => _Instance.Init());
        }
        /// <summary>
        /// Lazy initiator code, if someone try to use latter, it wontt be initialized, and require wait
        /// Dont use _Instance directly, use this one always
        /// </summary>
        /// <returns>Returns an initialized instance of WindowManager.</returns>
        public static WindowManager Instance
        {
            get
            {
                // Blocks until Init has run on the background task started by the static
                // constructor and signalled _initEvent. A caller that reaches this getter before
                // Init finishes waits here, and if Init throws before it signals, every caller
                // waits forever.
                _initEvent.WaitOne();
                return _Instance;
            }
        }

        /// <summary>
        /// Event occurs when the windows swaps between the tabletmode and desktopmode.
        /// </summary>
        public bool TabletModeEnabled { get; set; } = false;

        #region Window Layout Enums

        ///<summary>
        ///Includes all the unique purposes for resizing a window in Window Management
        ///</summary>
        ///<remarks>The placeholder values 0, 1, and 2 are useful for mixing and matching parameters in ResizeWindow</remarks>
        public enum ResizeWindowPurpose
        {                                                       //ShowWindow Behavior | elevated
            Restore = 0,                                        //SW_SHOWNORMALonl     | yes
            Resize = 1,                                         //SW_SHOWNORMAL       | yes
            Snap = 2,                                           //SW_SHOWNORMAL       | yes
            Maximize = 3,                                       //SW_SHOWMAXIMIZED    | yes
            Move = 4,                                           //SW_SHOWNORMAL       | yes
            LoadLayout = 5,                                     //default             | yes
            Replug = 6                                          //SW_SHOWNORMAL       | yes
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Event to indicate the foreground window changed
        /// </summary>
        public event EventHandler<IntPtr> ForegroundWindowChanged;
        
        /// <summary>
        /// Event to indicate the foreground window started to change size
        /// </summary>
        public event EventHandler<IntPtr> ForegroundWindowSizeMoveStarted;
        
        /// <summary>
        /// Event to indicate the foreground window was rejiggered
        /// </summary>
        public event EventHandler<IntPtr> ForegroundWindowSizeMoveEnded;
        
        /// <summary>
        /// Event to indicate the monitor configuration changed
        /// </summary>
        public event EventHandler<bool> MonitorUpdatedEvent;

        /// <summary>
        /// Event to indicate the most recent windows changed
        /// </summary>
        public event EventHandler MostRecentWindowsChanged;

        /// <summary>
        /// Event to indicate a new window opened
        /// </summary>
        public event EventHandler<IntPtr> NewWindowOpened;
        
        /// <summary>
        /// Event to indicate a window was destroyed
        /// </summary>
        public event EventHandler<WindowWrapper> WindowDestroyed; 
        #endregion

        #region Properties
        /// <summary>
        /// The most recent window
        /// </summary>
        WindowWrapper ForegroundWindow { get; set; }
        /// <summary>
        /// Collection of the most recent windows
        /// </summary>
        private IReadOnlyCollection<WindowWrapper> MostRecentWindows =>
            m_windows.Values.OrderByDescending(x => x.LastTimeAsForeground).ToList();

        /// <summary>
        /// All the open windows
        /// </summary>
        IReadOnlyCollection<WindowWrapper> Windows => m_windows.Values.ToList();

        /// <summary>
        /// List of monitors
        /// </summary>
        private List<DisplayInfo> MonitorList => monitorDict.Values.OrderBy(m => m.MonitorIndex).ToList();
        /// <summary>
        /// Monitor Index of the right most monitor
        /// </summary>
        private int RightMonitorIdx => monitorDict.Values.OrderBy(m => m.Left).LastOrDefault().MonitorIndex;
        /// <summary>
        /// Monitor index of the left most monitor
        /// </summary>
        private int LeftMonitorIdx => monitorDict.Values.OrderBy(m => m.Left).FirstOrDefault().MonitorIndex;
        /// <summary>
        /// Monitor index of the top monitor
        /// </summary>
        private int TopMonitorIdx => monitorDict.Values.OrderBy(m => m.Top).FirstOrDefault().MonitorIndex;
        /// <summary>
        /// Monitor index of the bottom monitor
        /// </summary>
        private int BottomMonitorIdx => monitorDict.Values.OrderBy(m => m.Top).LastOrDefault().MonitorIndex;    
        /// <summary>
        /// Monitor index of the primary monitor
        /// </summary>
        private int PrimaryMonitorIdx => monitorDict.Values.Where(m => m.IsPrimary).FirstOrDefault().MonitorIndex;
        #endregion

        #region Class-specific data members
        /// <summary>
        /// Hooks for system window events
        /// </summary>
        private readonly List<Hook> m_hooks = new List<Hook>();
        /// <summary>
        /// Lock object to observe in multithreaded operation
        /// </summary>
        private readonly object m_windowsLock = new object();
        /// <summary>
        /// Dictionary with entries for handles to open windows
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, WindowWrapper> m_windows = new ConcurrentDictionary<IntPtr, WindowWrapper>();
        /// <summary>
        /// The previous foreground window
        /// </summary>
        private WindowWrapper m_previousForegroundWindow;
        private Dictionary<IntPtr, DisplayInfo> monitorDict = new Dictionary<IntPtr, DisplayInfo>();
        private Dictionary<IntPtr, DisplayInfo> newMonitorDict;
        private static readonly ManualResetEvent _initEvent = new ManualResetEvent(false);

        // Not typing _Logger info in each function
        private ILogger logger = Logging.LoggerFactory.CreateLogger<WindowManager>();
        
        // Test Flag to know if init is completed or not
        static bool InitDone = false;
        #endregion

        #region Init and UnInit WindowManager singleton object

        public static Task CreateInstanceInBackground()
        {
            // Reading Instance blocks until Init has finished, so this runs synchronously despite
            // returning a Task.
            bool wmDone = (WindowManager.Instance != null);
            Logging.LoggerFactory.CreateLogger("WindowManagerTask").LogInformation($"WindowManager.CreateInstanceInBackground(): done={wmDone}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Initialize any remaining class objects during part of construction
        /// </summary>
        private void Init()
        {
            logger.LogInformation($"WindowManager.Init()");
            // Populate window list
            var stopwatch = Stopwatch.StartNew();
            PopulateListofWindows();
            stopwatch.Stop();

            logger.LogInformation("Open windows are:");

            var allWindows = Windows; 
            
            foreach (WindowWrapper windWrap in allWindows)
            {
                try
                {
                    if (IgnoreWindow(windWrap, 1, true, false)) continue;

                    logger.LogInformation($"    {windWrap.WindowShortName}");
                }
                catch (Exception ex)
                {
                    if (ex.InnerException is NullReferenceException)
                    {
                        // Problem using Powershell to launch app...App will set the window... then exit... but WMI reports it til open...
                        // WindowWrapper window creation started...App set the window...App exited...WindowWrapper constructor continued... WindowWrapper created..
                        // Now there's a WindowWrapper that should have been thrown away but didn't get a chance.
                        // We dont get an "exit" event to catch this and throw away. The handle on windowswrapper is dead
                        // WindowWarpper should throw away its workings if persumed "dead" (maybe)

                        // A partially initialized window wrapper.
                        // Delete it from the list of windows.
                        
                        // Custom clean up
                        IntPtr hWnd = windWrap.WindowHandle;
                        // update the WindowWrapper Object
                        logger.LogDebug($"     window with handle={hWnd} exited before finishing initialization, updating...");
                        windWrap.WindowClosed(hWnd);

                        bool done = false;
                        lock (m_windowsLock)
                        {
                            // The lock keeps this removal from racing RegisterWindow and the hook
                            // handlers, which also change m_windows under it.
                            done = m_windows.TryRemove(hWnd, out WindowWrapper win);
                        }
                        
                        if  (done)
                        {
                            logger.LogDebug(className, "Init", $"    window with handle={hWnd} discarded");
                        }
                        else
                        {
                            logger.LogDebug(className, "Init", $"     window with handle={hWnd} discard fail, oh no!");
                        }
                    }
                    else
                        throw ex;
                }
            }

            logger.LogInformation(className, "Init", $"Getting window list took {stopwatch.ElapsedMilliseconds}ms");

            logger.LogInformation(className, "Init", "WindowManagement getting foreground window");
            // The foreground window is wrapped fresh and not looked up in m_windows, so it can be
            // a different object from the tracked wrapper for the same handle.
            ForegroundWindow = new WindowWrapper(Native.GetForegroundWindow());
            m_previousForegroundWindow = null;
            logger.LogInformation(className, "Init", "WindowManagement finished getting foreground window");

            // InitDone is set before _initEvent, so hook events are accepted from the moment
            // Instance stops blocking.
            InitDone = true;
            _initEvent.Set();
            logger.LogInformation(className, "Init", $"WindowManager (tid={Thread.CurrentThread.ManagedThreadId}) init done");
        }

        /// <summary>
        /// Clean up code for Testing to clean up memory
        /// </summary>
        public void UnInit()
        {
            try
            {
                logger.LogInformation(className, "UnInit", $"WindowManagement destructor at {DateTime.Now:HH:mm:ss.fff}");
                // Stopping the hooks and detaching DisplaySettingsChanged ends event delivery; the
                // events cleared below drop their subscribers.
                m_hooks.ForEach(h => h.Stop());
                SystemEvents.DisplaySettingsChanged -= OnMonitorUpdate;

                ForegroundWindowChanged = null;
                NewWindowOpened = null;
                WindowDestroyed = null;
            }
            catch (Exception ex)
            {
                logger.LogError(className, "UnInit", "Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Destructor releaes all the hook objects in WindowManager
        /// </summary>
        ~WindowManager()
        {
            logger.LogInformation(className, "Init", $"WindowManagement destructor at {DateTime.Now:HH:mm:ss.fff}");
            m_hooks.ForEach(h => h.Stop());

            ForegroundWindowChanged = null;
            ForegroundWindowSizeMoveStarted = null;
            ForegroundWindowSizeMoveEnded = null;
            NewWindowOpened = null;
            MonitorUpdatedEvent = null;
            WindowDestroyed = null;
            // SystemEvents holds a reference to this handler, so while it is attached the
            // finalizer is not reached through normal collection.
            SystemEvents.DisplaySettingsChanged -= OnMonitorUpdate;
        }
        #endregion

        #region Convert to WC_MonitorInfo
        /// <summary>
        /// Create WC_MonitorInfo to move window across monitors
        /// </summary>
        /// <param name="w">window to be snapped</param>
        /// <param name="idxMonitor">monitor index to snap window to</param>
        /// <param name="location">direction (left/right/top/bottom/center) to move window to in reference to desired monitor</param>
        /// <returns>WC_MonitorInfo that dictates the new PlacementFrac and MonitorRect properties of window w, on monitor idxMonitor, and in direction location</returns>
        private WC_MonitorInfo MakeMoveWCMonitorInfo(WindowWrapper w, int idxMonitor, string location) {
            // initialize new placementfrac
            (double, double, double, double) placementFrac = w.PlacementFrac;
            var (fracTopLeftX, fracTopLeftY, fracWidth, fracHeight) = placementFrac;

            System.Windows.Rect newWindowRect;

            // check if destination monitor is different from window w's original monitor
            if (idxMonitor != w.IdxMonitor)
            {
                DisplayInfo newDisplayInfo =
                    WindowManager.Instance.GetMonitorInfo(idxMonitor);
                DisplayInfo oldDisplayInfo = WindowManager.Instance.GetMonitorInfo(w.IdxMonitor);
               
                // calculate change in dpi
                double horDPIScaledBy= (double)newDisplayInfo.XDpi / (double) oldDisplayInfo.XDpi;
                double vertDPIScaledBy = (double)newDisplayInfo.YDpi / (double)oldDisplayInfo.YDpi;

                // recalculate the width and height fractions based on dpi changes between original and new monitors
                fracTopLeftX = horDPIScaledBy * fracTopLeftX * oldDisplayInfo.WorkArea.Width / newDisplayInfo.WorkArea.Width;
                fracTopLeftY = vertDPIScaledBy * fracTopLeftY * oldDisplayInfo.WorkArea.Height / newDisplayInfo.WorkArea.Height;
                fracWidth = horDPIScaledBy * fracWidth * oldDisplayInfo.WorkArea.Width / newDisplayInfo.WorkArea.Width;
                // The fractions are clamped so that the window ends inside the work area. Width is
                // capped at 1, and the left edge is pulled back so that left + width = 1.
                if ((fracWidth + fracTopLeftX) > 1)
                {
                    if (fracWidth > 1) fracWidth = 1;
                    fracTopLeftX = 1 - fracWidth;
                }             
                fracHeight = vertDPIScaledBy * fracHeight * oldDisplayInfo.WorkArea.Height / newDisplayInfo.WorkArea.Height;
                if ((fracHeight + fracTopLeftY) > 1)
                {
                    if (fracHeight > 1) fracHeight = 1;
                    fracTopLeftY = 1 - fracHeight;
                }
            }

            placementFrac = (fracTopLeftX, fracTopLeftY, fracWidth, fracHeight);

            // The direction only changes the placement along one axis and keeps the rescaled size.
            // Unknown directions, including null from MoveWindowToDirections, leave the position
            // unchanged.
            switch (location) {
                case "left":
                case "west":
                    placementFrac.Item1 = 0;
                    break;
                case "right":
                case "east":
                    placementFrac.Item1 = 1 - fracWidth;
                    break;
                case "top":
                case "north":
                    placementFrac.Item2 = 0;
                    break;
                case "bottom":
                case "south":
                    placementFrac.Item2 = 1 - fracHeight;
                    break;
                case "center":
                    placementFrac.Item1 = (1 - fracWidth) / 2;
                    placementFrac.Item2 = (1 - fracHeight) / 2;
                    break;
                default:
                    break;
            }

            newWindowRect = WindowManager.Instance.GetMonitorInfo(idxMonitor).WorkArea;

            return new WC_MonitorInfo {
                IsMaximized = (w.ShowState == Native.WindowPlacementState.Maximize),
                PlacementFrac = placementFrac,
                MonitorRect = newWindowRect,
                // moderated these lines as casting WorkArea's RECT Width and Height to int was spitting out weird ints
                WindowRect = new System.Windows.Rect(
                    Convert.ToInt32(newWindowRect.Left + placementFrac.Item1 * newWindowRect.Width),
                    Convert.ToInt32(newWindowRect.Top + placementFrac.Item2 * newWindowRect.Height),
                    Convert.ToInt32(placementFrac.Item3 * newWindowRect.Width),
                    Convert.ToInt32(placementFrac.Item4 * newWindowRect.Height)
                ),
                IdxMonitor = idxMonitor,
                NumMonitors = WindowManager.Instance.GetMonitorList().Count

            };
        }

        /// <summary>
        /// Create WC_MonitorInfo to snap a window to a specified monitor
        /// </summary>
        /// <param name="idxMonitor">Monitor to position window w on</param>
        /// <param name="location">Direction (left, right, top, bottom) to move window W in reference to monitor idxMonitor</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private WC_MonitorInfo MakeSnapWCMonitorInfo(int idxMonitor, string location) {
            // intitialize placement frac
            (double, double, double, double) placementFrac;

            // Snap fractions are (left, top, width, height) of the work area, so "right" is the
            // right half: (.5, 0, .5, 1). An unknown word throws, and TrySnapWindowTo catches that
            // and returns false.
            switch (location) {
                case "left":
                case "west":
                    placementFrac = (0, 0, .5f, 1);
                    break;
                case "right":
                case "east":
                    placementFrac = (.5f, 0, .5f, 1);
                    break;
                case "top":
                case "north":
                case "up":
                    placementFrac = (0, 0, 1, .5f);
                    break;
                case "bottom":
                case "south":
                case "down":
                    placementFrac = (0, .5f, 1, .5f);
                    break;
                default:
                    throw new ArgumentException($"WindowMgmt SnapWindow, location={location} invalid");
            }

            // Gets work area
            System.Windows.Rect windowRect = WindowManager.Instance.GetMonitorInfo(idxMonitor).WorkArea;

            return new WC_MonitorInfo {
                IsMaximized = false,
                PlacementFrac = placementFrac,
                MonitorRect = windowRect,
                WindowRect = new System.Windows.Rect(
                    Convert.ToInt32(windowRect.Left + placementFrac.Item1 * windowRect.Width),
                    Convert.ToInt32(windowRect.Top + placementFrac.Item2 * windowRect.Height),
                    Convert.ToInt32(placementFrac.Item3 * windowRect.Width),
                    Convert.ToInt32(placementFrac.Item4 * windowRect.Height)
                ),

                IdxMonitor = idxMonitor,
                NumMonitors = WindowManager.Instance.GetMonitorList().Count

            };
        }
        #endregion

        #region Window Checks
        /// <summary>
        /// Checks to see whether a window should be ignored
        /// </summary>
        /// <param name="w"></param>
        /// <param name="zOrder"></param>
        /// <param name="includeMinimized"></param>
        /// <param name="includeElevated"></param>
        /// <param name="doPrint"></param>
        /// <returns></returns>
        private bool IgnoreWindow(WindowWrapper w, int zOrder = 1, bool includeMinimized = false, bool includeElevated = false, bool doPrint = false) {
            try {
                // Ignores windows that are null, or elevated
                if (w == null || (!w.IsAlive || (!includeElevated && w.IsElevated))) {
                    if (doPrint)
                        logger.LogDebug(className, "ShowDesktop", $"   Ignoring Dead or Elevated processName={w?.ProcessName}, zOrder={zOrder}");
                    return true;
                }

                // Ignores any windows that dont have these attributes
                string procName = w.ProcessName; // can be null; handled in if-statement below
                string windowText = w.WindowText; // can be null; handled in if-statement below
                Native.WindowStyle windowStyle = w.WindowStyle;
                string windowClassName = w.WindowClassName; // can be null; handled in if-statement below
                System.Windows.Rect windowRect = w.WindowRect; // Both width and height can be 0; handled in a following if-statement

                // Refactoring to follow a certain coding culture
                bool ignoreWindow = procName.Contains("TextInputHost".ToLower())
                                    || procName.Contains("searchapp".ToLower())
                                    || procName.Contains("VoicePlus".ToLower())
                                    || procName.Contains("UTest".ToLower())                                           // Test data
                                    || procName.Contains("GlobalPresenter".ToLower())

                                    // Supress explorer process unless it is a cabinet, e.g. user's drive listing
                                    // Need to remove this quirk item, as Win11 bad time to raise explorer object window at all times
                                    || procName.Contains("shellexperiencehost".ToLower())
                                    || procName.Contains("SearchUI".ToLower())
                                    || (procName.Equals("explorer".ToLower()) && windowClassName != null && !windowClassName.Equals("CabinetWClass".ToLower()))

                                    || string.IsNullOrEmpty(windowText)
                                    || zOrder < 0
                                    || windowRect.Width <= 0
                                    || windowRect.Height <= 0;
                // Minimized windows (WS_ICONIC) are dropped unless includeMinimized is set.
                ignoreWindow = includeMinimized ? ignoreWindow : ignoreWindow || windowStyle.HasFlag(Native.WindowStyle.WS_ICONIC); //makes including minimized windows an option

                if (ignoreWindow) {
                    
                    // Where the window is ignored but nothing is printed if doPrint is not set...
                    if (doPrint) {
                        logger.LogDebug(className, "IgnoreWindow", "    Ignoring window: "
                        + $"procName={procName}, "
                        + $"zOrder={zOrder}, "
                        + $"winClassName={windowClassName}, "
                        + $"windowText={windowText}, "
                        + $"winRect.Width={windowRect.Width}, "
                        + $"winRect.Height={windowRect.Height}, "
                        + $"IsMinimized={windowStyle.HasFlag(Native.WindowStyle.WS_VISIBLE)}");
                    }
                    return true;
                }

                return false;
            } catch (Exception ex) {
                logger.LogDebug(className, "IgnoreWindow", "    Ignoring window: exception trying to run this logic and failing safe to ignore: " + ex.Message);
                return true;
            }
        }
        #endregion

        #region Monitor methods
        /// <summary>
        /// Responsible for updating monitor information that WindowManagement stores
        /// </summary>
        public void UpdateMonitor() {
            logger.LogDebug(className, "UpdateMonitor", "Updating monitor information");
            // Checks if the number of connected monitors changed
            if (monitorDict.Count() != 0 && Native.GetSystemMetrics(/*SM_CMONITORS*/ 80) != monitorDict.Count()) {
                // This blocks the thread that raised DisplaySettingsChanged, or the constructor on
                // first use, for the whole wait.
                Thread.Sleep(2000); // allows time for monitor to update itself in the monitor documentation
            }
            // A fresh dictionary is built and assigned once it is filled, rather than the old one
            // cleared, while readers may be enumerating the old one. The callback below adds to
            // this new instance.
            newMonitorDict = new Dictionary<IntPtr, DisplayInfo>();
            Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, MonitorEnumCallback, IntPtr.Zero);

            // Actually sort them by position "Left to Right, Top to Bottom" instead of arbitrary index (to fix cases like USB-C dock + 3 HDMI monitors + Win10)
            DisplayInfo[] displayInfos = this.newMonitorDict.Values.OrderBy(m => m.Left).ThenBy(m => m.Top).ToArray();
            for (int i = 0; i < displayInfos.Length; i++)
            {
                newMonitorDict[displayInfos[i].MonitorHandle].MonitorIndex = i;
            }
            monitorDict = newMonitorDict;
            var orderedListOfMonitors = MonitorList;
        }

        /// <summary>
        /// Callback for EnumDisplayMonitors; adds the information of each monitor to the monitor dictionary
        /// </summary>
        /// <param name="hMonitor">Handle to the monitor</param>
        /// <param name="hdcMonitor">Device context of the monitor</param>
        /// <param name="lprcMonitor">Rectangle of the monitor</param>
        /// <param name="dwData">Data passed to EnumDisplayMonitors</param>
        /// <returns>True to continue the enumeration</returns>
        private bool MonitorEnumCallback(IntPtr hMonitor, IntPtr hdcMonitor, ref System.Windows.Rect lprcMonitor, IntPtr dwData)
        {
            Native.MonitorInfoEx monitorInfo = new Native.MonitorInfoEx();
            monitorInfo.Init();
            if (Native.GetMonitorInfo(hMonitor, ref monitorInfo))
            {
                Native.GetDpiForMonitor(hMonitor, Native.MONITOR_DPI_TYPE.MDT_Effective_DPI, out uint dpiX, out uint dpiY);

                Native.DISPLAY_DEVICE displayDevice = new Native.DISPLAY_DEVICE();
                displayDevice.cb = Marshal.SizeOf(displayDevice);
                try
                {
                    Native.EnumDisplayDevices(monitorInfo.DeviceName, 0, ref displayDevice, /*EDD_GET_DEVICE_INTERFACE_NAME*/ 1);
                }
                catch (Exception ex)
                {
                    logger.LogError(className, "UpdateMonitor", "Problem getting DisplayDevice ID for " + monitorInfo.DeviceName + " : " + ex.Message);
                }

                DisplayInfo displayInfo = new DisplayInfo {
                    MonitorHandle = hMonitor,
                    Left = monitorInfo.Monitor.Left,
                    Right = monitorInfo.Monitor.Right,
                    Top = monitorInfo.Monitor.Top,
                    Bottom = monitorInfo.Monitor.Bottom,
                    IsPrimary = monitorInfo.Flags == Native.MONITOR_INFO_FLAGS.Primary,
                    WorkArea = Native.RECT2Rect(monitorInfo.WorkArea),
                    XDpi = dpiX,
                    YDpi = dpiY,
                    MonitorIndex = newMonitorDict.Count,
                    MonitorDeviceID = displayDevice.DeviceID
                };
                newMonitorDict.Add(hMonitor, displayInfo);
            }
            // Returning true keeps EnumDisplayMonitors going even when GetMonitorInfo fails for
            // this monitor. That monitor is then left out of monitorDict.
            return true;
        }

        /// <summary>
        /// Monitor-specific event handler; occurs after the monitor has been removed or replugged
        /// </summary>
        /// <param name="sender">Sender contains the window</param>
        /// <param name="e">Event information generator by the event</param>
        private void OnMonitorUpdate(object sender = null, EventArgs e = null)
        {
            UpdateMonitor();
            RaiseMonitorUpdateEvent();            
        }

        /// <summary>
        /// Timer event handler for recent window manipulaton; changes monitor from recently manipulated to not recently manipulated upon ending of timer
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event information generator by the event</param>
        private void RecentWindowManipulationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.IsRecentWindowManipulation = false;            
        }

        /// <summary>
        /// Timer event handler for recent monitor replug; changes monitor from recently manipulated to not recently manipulated upon ending of timer
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event information general by the event</param>
        private void RecentReplugTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.IsRecentReplug = false;
        }
        #endregion

        #region Helper windowlist methods

        /// <summary>
        /// Gets viable open windows by not including invalid windows (desktop, shell, hidden) and attaching event hooks to them
        /// </summary>
        private void PopulateListofWindows()
        {
            // In normal Win32 operations, WindowManager is typically in a helper process so currentProcessId and hwndShell are useful
            // Window shell determines focus of Win32 app instances
            var hwndShell = Native.GetShellWindow();
            var hwndDesktop = Native.GetDesktopWindow();
            int currentProcessId = Process.GetCurrentProcess().Id;

            List<Task> allTasks = new List<Task>();

            var processList = Process.GetProcesses();

            // Code refactoring to remove two sets of two very similar enumWindows. 
            // Management note. work done in this block is WMI specific like work done in second block, do refactor later.

            var winList = new List<WindowWrapper>();
            logger.LogDebug(className, "PopulateListofWindows", "Populating list of windows");

            // Wrappers are built for every top-level window first, and filtering happens
            // afterwards in RegisterWindow. A wrapper that throws while being constructed is
            // skipped so that the enumeration continues.
            if (!Native.EnumWindows(delegate (IntPtr hWnd, IntPtr lParam)
            {
                try
                {
                    winList.Add(new WindowWrapper(hWnd, procList: processList));
                }
                catch (Exception e)
                {
                    // In case of not able to add windows due to class out of scope exception
                    // A defensive programming approach, we cant add windows, so we  ignore the window and continue
                    logger.LogDebug(className, "PopulateListofWindows", "Ignoring this window and continuing...");
                }
                return true;
            }, IntPtr.Zero))
            {
                logger.LogError(className, "PopulateListofWindows", $"Error enumerating open windows: {Marshal.GetLastWin32Error()}");
            }

            foreach (WindowWrapper window in winList)
            {
                // window check list...
                // Exiting if we have an empty window wrapper that is Win32Native, as it pollutes logs but still got appended. 
                // WindowWrapper Initialize() handles creation of non-win32 windows... to understand why it works; use command 
                // A) Get-WMiObject Win32_Process | Where-Object {$_.Name -eq "ApplicationFrameHost.exe"}
                // but also if windows is already gone... ("most recent window randomly disappears") see code below in trace.
                //"PowerShell 1.6.0.3406" - NA_Win32 - The ProcessID of this focused window is "64128". PS>Get-WMiObject Win32_Process | Where-Object {$_.Name -eq "ApplicationFrameHost.exe"} - FALSE
                //- "ApplicationFrameHost.exe"
                //"- Windows PowerShell" - NA_Win32 - Window is already closed!
                if (window.IsWinRT) {
                    allTasks.Add(Task.Run(() => RegisterWindow(window, currentProcessId, hwndShell, true)));
                } else {
                    RegisterWindow(window, currentProcessId, hwndShell, false);
                }
            }
            Task t = Task.WhenAll(allTasks);
            try {
                // Wait rethrows a task fault as an AggregateException. It is logged here so that
                // Init still reaches _initEvent.Set.
                t.Wait();
            } catch (Exception ex) {
                logger.LogError(className, "PopulateListofWindows", "PopulateListOfWindows: Error registering windows, \r\n " + ex.Message);
            }
            if (t.Status == TaskStatus.RanToCompletion) {
                logger.LogInformation(className, "PopulateListofWindows", "PopulateListOfWindow: All WinRTInit tasks succeeded.");
            } else if (t.Status == TaskStatus.Faulted) {
                logger.LogError(className, "PopulateListofWindows", "PopulateListOfWindow Faulted\r\n");
            }
        }

        /// <summary>
        /// Helper method that adds relevant windows to the m_windows window list
        /// </summary>
        /// <param name="window">Current window to be evaluated</param>
        /// <param name="currentProcessId">Current window's associated proccess ID</param>
        /// <param name="hwndShell">WindowManager's associated window shell address</param>
        /// <param name="isWinRT">Boolean that determines whether the window is a WinRT app or not. This method was refactored in the removal of redundant conditions</param>
        private void RegisterWindow(WindowWrapper window, int currentProcessId, IntPtr hwndShell, bool isWinRT)
        {
            // turn window into an appropriate WindowWrapper
            if (isWinRT && window != null) window.WaitForWinRTInit(1500);

            // if dead or initialization failed, continue with next item
            if (window == null || !window.IsAlive || (window.IsWinRT && window.AppInitDone != WindowWrapper.WrapperStatus.InitOk)) {
                return;
            }

            bool windowIsNull = window == null;
            bool windowIsNotVisisble = !Native.IsWindowVisible(window.WindowHandle);
            bool windowIsInitialized = window.ProcessID > 0;
            bool noWindowText = window.WindowText == null;
            bool isElevatedWindow = window.IsElevated;
            bool isKnownException = IsKnownException(window);
            bool notEligible = !EligibleForActivation(window.WindowHandle, hwndShell);
           

            // Checks to verify liveness of window
            if (windowIsNotVisisble || windowIsNull || noWindowText || isKnownException || notEligible || isElevatedWindow) return;

            if (!isWinRT)
            {
                // if thread is waiting forever for a UI event, figure it is ignorable App like SystemSettings
                // A process that has exited meanwhile has no thread to read, and its window is skipped.
                try
                {
                    using (ProcessThread thread = window.Process.Threads[0])
                    {
                        if (thread.ThreadState == System.Diagnostics.ThreadState.Wait && thread.WaitReason == ThreadWaitReason.Suspended)
                        {
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }

            // Lock the thread to run write operation
            // Add window pointer(hwd) and data object to window dictionary 
            lock (m_windowsLock)
            {
                if (!m_windows.TryAdd(window.WindowHandle, window))
                {
                    logger.LogError(className, "RegisterWindow", "RegisterWindow: Adding " +
                            window.WindowShortName + " to list failed!");
                }
            }
        }
        #endregion

        #region Hook Event Handlers 
        /// <summary>
        /// Handles all system window hook events for EVENT_MIN to EVENT_SYSTEM_END
        /// </summary>
        /// <param name="hWinEventHook">HWIN associated with the hook event for the system window</param>
        /// <param name="eventType">Constant that represents the type of event as documented by WinEventHook</param>
        /// <param name="hWnd">IntPrt to window handle</param>
        /// <param name="idObject">idObject of the event; will determine the type of object that has changed</param>
        /// <param name="idChild">ID of the event's child object; if the child ID is 0, the event was triggered by an object</param>
        /// <param name="dwEventThread">The thread ID of the thread that generated this event</param>
        /// <param name="dwmsEventTime">Time in milliseconds that the event was triggered</param>
        private void HandleSystemWindowEvent(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                                int idObject, int idChild, uint dwEventThread, uint dwmsEventTime) {
            // InitDone is a plain static flag, set just before _initEvent. Events arriving before
            // then are dropped, not queued.
            if (!InitDone) {
                logger.LogDebug(className, "HandleSystemWindowEvent", "HandleSystemWindowEvent: WindowManager init not done yet, ignoring events!");
                return;
            }

            // If window is in one of the hover state, we want to igonore the event handler
            if ((WinEventHook.EventConstants.EVENT_SYSTEM_CAPTURESTART <= eventType && eventType <= WinEventHook.EventConstants.EVENT_SYSTEM_CAPTUREEND) ||
                (WinEventHook.EventConstants.EVENT_UIA_EVENTID_START <= eventType && eventType <= WinEventHook.EventConstants.EVENT_UIA_EVENTID_END)) {
                return;
            }

            // This doesnt handle when windows are input fields etc... just windows (not a window though. But still an object, so maybe not really "null" ...
            WindowWrapper window;
            // A miss only logs; the switch still runs with window == null, and the handlers below
            // guard for it.
            if (!m_windows.TryGetValue(hWnd, out window)) {
                logger.LogDebug(className, "HandleSystemWindowEvent", "HandleSystemWindowEvent: event for non-registered window");
            }

            switch (eventType) {
                case WinEventHook.EventConstants.EVENT_SYSTEM_MOVESIZESTART: //fired when a window beings to be moved (clicked by mouse)
                    try {
                        logger.LogDebug(className, "HandleSystemWindowEvent", $"Hook Message: {window?.WindowShortName}, " +
                            $"event={WinEventHook.FindConstantName(typeof(WinEventHook.EventConstants), eventType)}, " +
                            $"position={window?.WindowRect}");

                        ForegroundWindowSizeMoveStarted?.Invoke(this, hWnd);
                    } catch (Exception ex) {
                        if (window == null) logger.LogError(className, "HandleSystemWindowEvent", $"EVENT_SYSTEM_MOVESIZESTART called on NULL window, m_windows is wrong");
                        logger.LogDebug(className, "HandleSystemWindowEvent", $"HandleSystemWindowEvent: {ex.Message}");
                    }
                    break;
                case WinEventHook.EventConstants.EVENT_SYSTEM_MOVESIZEEND: //called when window ceases being moved (i.e. released when dragging)
                    try {
                        logger.LogDebug(className, "HandleSystemWindowEvent", $"Hook Message: {window?.WindowShortName}, " +
                            $"event={WinEventHook.FindConstantName(typeof(WinEventHook.EventConstants), eventType)}, " +
                            $"position={window?.WindowRect}");

                        ForegroundWindowSizeMoveEnded?.Invoke(this, hWnd);
                        if (window != null) { // Registered windows can still be null (popup or other object)
                            // Works around 'Space/RestoreWindow' bug where WinEvent MoveStart and MoveStop invokes 'Space'
                            System.Windows.Rect rect = window.WindowRect;
                            // The indexer throws KeyNotFoundException if the window was removed
                            // after the TryGetValue above; the catch below logs it.
                            m_windows[hWnd].ResetOldRect(); // hWnd will always exist in WindowWrapper.cs
                        }
                    } catch (Exception ex) {
                        if (window == null) logger.LogError(className, "HandleSystemWindowEvent", $"EVENT_SYSTEM_MOVESIZEEND called on NULL window, m_windows is wrong");
                        logger.LogDebug(className, "HandleSystemWindowEvent", $"HandleSystemWindowEvent: {ex.Message}");
                    }
                    break;
                case WinEventHook.EventConstants.EVENT_SYSTEM_FOREGROUND: // changes foreground to the passed-in "window"
                    // Foreground changes are handed off to a task so that the hook callback
                    // returns quickly; the work runs in TForegroundWindowEvent.
                    HandleForegroundWindowEvent(hWinEventHook, eventType, hWnd, idObject, idChild, dwEventThread, dwmsEventTime);
                    break;
                default:
                    logger.LogDebug($"{className} hWnd={hWnd},event={WinEventHook.FindConstantName(typeof(WinEventHook.EventConstants), eventType)}");
                    break;
            }
        }

        /// <summary>
        /// Handles hook events for when an object has been destroyed; a task from this event triggers TObjectDestroyedEvent
        /// </summary>
        /// <param name="hWinEventHook">Object's HWIN </param>
        /// <param name="eventType">Type of event that the object undergone</param>
        /// <param name="hWnd">IntPtr to window handle</param>
        /// <param name="idObject">Event containing the object ID</param>
        /// <param name="idChild">ID of the event's child object; for idObject 0 events, this is always 0</param>
        /// <param name="dwEventThread">Thread that generated the event</param>
        /// <param name="dwmsEventTime">The time in milliseconds that the event was triggered</param>
        private void HandleObjectDestroyedEvent(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                                int idObject, int idChild, uint dwEventThread, uint dwmsEventTime) {
            if (!InitDone) {
                logger.LogDebug(className, "HandleObjectDestroyedEvent", "HandleObjectDestoryedEvent: WindowManager init not done yet, ignoring events!");
                return;
            }

            // Cleanup for a destroyed object runs on the thread pool, so the hook callback does
            // not block on the lock.
            Task.Run(() =>
                TObjectDestroyedEvent(hWinEventHook, eventType, hWnd, idObject, idChild, dwEventThread, dwmsEventTime));
        }

        /// <summary>
        /// Main code for TObjectDestroyedEvent, runs in a task
        /// </summary>
        /// <param name="hWinEventHook"></param>
        /// <param name="eventType"></param>
        /// <param name="hWnd"></param>
        /// <param name="idObject"></param>
        /// <param name="idChild"></param>
        /// <param name="dwEventThread"></param>
        /// <param name="dwmsEventTime"></param>
        private void TObjectDestroyedEvent(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                                int idObject, int idChild, uint dwEventThread, uint dwmsEventTime) {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            #region

            // Only whole-window destruction (idObject 0, OBJID_WINDOW) is handled; destruction of
            // child objects such as carets or scrollbars is ignored.
            if (idObject != 0) return;
            #endregion

            bool success = false;
            if (!m_windows.TryGetValue(hWnd, out WindowWrapper winWrapper)) {
                return; // handle not in list. Must have been taken care of.
            }

            winWrapper.WindowClosed(hWnd);

            // The wrapper is removed only after WindowClosed has marked it dead. If it still
            // reports alive, it stays in m_windows and no events are raised.
            if (winWrapper.IsAlive) {
                logger.LogError(className, "TObjectDestroyedEvent",
                    $"HandleObjectDestroyedEvent(pid={threadId}: Unable to update WindowWrapper's status to dead!");
            } else {
                lock (m_windowsLock) {
                    logger.LogDebug(className, "TObjectDestroyedEvent",
                        $"HandleObjectDestroyedEvent(pid={threadId}): cleaning up window wrapper, m_windows has {m_windows.Count} entries");
                    success = m_windows.TryRemove(hWnd, out winWrapper);
                }
                if (success)
                    logger.LogDebug(className, "TObjectDestroyedEvent",
                        $"HandleObjectDestroyedEvent(pid={threadId}): after clean up {winWrapper.WindowShortName}, m_windows has {m_windows.Count} entries");
                else {
                    logger.LogError(className, "TObjectDestroyedEvent",
                        $"HandleObjectDestroyedEvent(pid={threadId}): Removing dead window with hWnd={hWnd} from m_windows failed");
                    return;
                }

                // WindowDestroyed gets the removed wrapper, whose handle is no longer valid.
                WindowDestroyed?.Invoke(this, winWrapper);

                // Alert any listeners that the most recent windows just got updated
                MostRecentWindowsChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Increments to the next window in the most recent window order or sorted Z-order
        /// </summary>
        /// <param name="hWinEventHook"></param>
        /// <param name="eventType"></param>
        /// <param name="hWnd"></param>
        /// <param name="idObject"></param>
        /// <param name="idChild"></param>
        /// <param name="dwEventThread"></param>
        /// <param name="dwmsEventTime"></param>
        private void HandleForegroundWindowEvent(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                                int idObject, int idChild, uint dwEventThread, uint dwmsEventTime) {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            logger.LogDebug(className, "HandleForegroundWindowEvent", $"HandleForegroundWindowEvent(tid={threadId})");

            Task.Run(() =>
                TForegroundWindowEvent(hWinEventHook, eventType, hWnd, idObject, idChild, dwEventThread, dwmsEventTime));
        }

        /// <summary>
        /// Method that contains the main code for TForegroundWindowEvent, runs in a task
        /// </summary>
        /// <param name="hWinEventHook"></param>
        /// <param name="eventType"></param>
        /// <param name="hWnd"></param>
        /// <param name="idObject"></param>
        /// <param name="idChild"></param>
        /// <param name="dwEventThread"></param>
        /// <param name="dwmsEventTime"></param>
        private void TForegroundWindowEvent(IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
                                                int idObject, int idChild, uint dwEventThread, uint dwmsEventTime) {
            var threadId = Thread.CurrentThread.ManagedThreadId;

            bool newWindowOpened = false;
            // Windows that first appear through a foreground event are wrapped here. Only user
            // apps that have finished initialising, or elevated windows, are added; other windows
            // are not stored but still raise ForegroundWindowChanged.
            if (!m_windows.ContainsKey(hWnd)) {
                WindowWrapper newWindow = new WindowWrapper(hWnd, waitWinRT: true);

                logger.LogDebug(className, "TForegroundWindowEvent", 
                    $"HandleforegroundWindowEvent(tid={threadId}) created newwindow {newWindow.WindowShortName}, m_windows has {m_windows.Count} entries.");
                //new window events. Only for user's new app window, not for dialog boxes, or our programs that create windows
                bool appInitDone = (newWindow.AppInitDone == WindowWrapper.WrapperStatus.InitOk || newWindow.AppInitDone == WindowWrapper.WrapperStatus.NA_Win32);
                if (!String.IsNullOrEmpty(newWindow.ProcessName)
                    && !String.Equals(newWindow.ProcessName, "idle", StringComparison.InvariantCultureIgnoreCase)
                    && appInitDone
                    && !newWindow.IsElevated) {


                    logger.LogDebug(className, "TForegroundWindowEvent", 
                        $"HandleForegroundWindowEvent(tid={threadId}): New window opened for user app {newWindow.WindowShortName}, windowStyle is {newWindow.WindowStylesToString()}. m_windows has {m_windows.Count} entries"); 


                    lock (m_windowsLock) {
                        newWindowOpened = m_windows.TryAdd(hWnd, newWindow);
                    }
                    if (newWindowOpened) {
                        logger.LogDebug(className, "TForegroundWindowEvent", 
                            $"HandleForegroundWindowEvent(tid={threadId}): Adding new window {newWindow.WindowShortName} to dictionary, m_windows has {m_windows.Count} entries");
                    } else {
                        logger.LogDebug(className, "TForegroundWindowEvent", 
                            $"HandleForegroundWindowEvent(tid={threadId}): Adding {newWindow.WindowShortName} to dictionary failed, m_windows has {m_windows.Count} entries");
                    }
                } else if (newWindow.IsElevated) {
                    logger.LogDebug(className, "TForegroundWindowEvent", 
                        $"HandleForegroundWindowEvent(tid={threadId}): New window openned for elevated process: {newWindow.WindowShortName}");
                    lock (m_windowsLock) {
                        newWindowOpened = m_windows.TryAdd(hWnd, newWindow);
                    }
                    if (newWindowOpened) {
                        logger.LogDebug(className, "TForegroundWindowEvent", 
                            $"HandleForegroundWindowEvent(tid={threadId}): Adding new elevated window {newWindow.WindowShortName} to dictionary, m_windows has {m_windows.Count} entries");
                    } else {
                        logger.LogDebug(className, "TForegroundWindowEvent", 
                            $"HandleForegroundWindowEvent(tid={threadId}): Adding elevated window {newWindow.WindowShortName} to dictionary failed, m_windows has {m_windows.Count} entries");
                    }
           
                } else {
                    newWindowOpened = false;
                    logger.LogDebug(className, "TForegroundWindowEvent", 
                        $"HandleForegroundWindowEvent(tid={threadId}) entry: New window but not generating NewWindow event: {newWindow.WindowShortName}");
                }

            } else {
                logger.LogDebug(className, "TForegroundWindowEvent", 
                    $"HandleForegroundWindowEvent entry(tid={threadId}): Existing window back in foreground {m_windows[hWnd].WindowShortName}");
            }

            var curTime = DateTime.Now;
            // LastTimeAsForeground only moves forward, and MostRecentWindows orders by it.
            // ForegroundWindow only changes for handles present in m_windows.
            if (m_windows.TryGetValue(hWnd, out WindowWrapper window) && curTime > window.LastTimeAsForeground) {
                m_windows[hWnd].LastTimeAsForeground = curTime;
                m_previousForegroundWindow = ForegroundWindow;
                ForegroundWindow = m_windows[hWnd];
            }

            if (newWindowOpened) {
                logger.LogDebug(className, "TForegroundWindowEvent", 
                    $"HandleForegroundWindowEvent (tid={threadId}): Calling NewWindowOpened handler");
                NewWindowOpened?.Invoke(this, hWnd);
            }


            // ForegroundWindowChanged and MostRecentWindowsChanged fire for every foreground
            // event, including handles that were not added to m_windows.
            ForegroundWindowChanged?.Invoke(this, hWnd);

            // Alert any listeners that the most recent windows just got updated
            MostRecentWindowsChanged?.Invoke(this, null);
            
        }
        #endregion

        #region Called Methods
        public struct WindowOrderInfo {
            public override string ToString() {
                return $"{Rect}, Zorder={Zorder}, IntPtr={HWnd}, IsMax={IsMax}, IdxMonitor={IdxMonitor}";
            }

            public System.Windows.Rect Rect { get; set; }
            public int Zorder { get; set; }
            public IntPtr HWnd { get; set; }
            public bool IsMax { get; set;}
            public int IdxMonitor { get; set; }
        }

        private void RaiseMonitorUpdateEvent() {
            // This indexes Screen.AllScreens by MonitorIndex, which assumes the two orders line
            // up. If a display appears in monitorDict at an index beyond AllScreens, this throws.
            logger.LogInformation(className, "TForegroundWindowEvent", "WindowManager.RaiseMonitorUpdateEvent: Monitor List:" + Environment.NewLine + "\t" + string.Join(Environment.NewLine + "\t", monitorDict.Values.Select(m=>string.Format("{0}: {1} {2}",m.MonitorIndex,System.Windows.Forms.Screen.AllScreens[m.MonitorIndex].DeviceName,m))));
            MonitorUpdatedEvent?.Invoke(this, true);
        }

        /// <summary>
        /// Called by VA's logic when a VA command is executed TO WHICH a user can respond that they did not want the result of the VA-controlled window manipulation, 
        /// meaning all VA actions to undo the manipulation need to be stored CURRENTLY IN THE FORM OF A {hWnd: (x,y,w,h), ...}
        /// </summary>
        internal void OnRecentRestorableWindowManipulation()
        {
            this.IsRecentWindowManipulation = true; // Used in logic to determine whether command box should reflect restoring or not
            this.LastAction = RestoreAction.WindowManipulation;


            //if first time, make timer object for timer
            if (this.RecentWindowManipulationTimer == null) {
                // AutoReset false makes the timer fire once; the 15-minute window is restarted on
                // each manipulation by the Stop and Start below.
                this.RecentWindowManipulationTimer =
                    new System.Timers.Timer(TimeSpan.FromMinutes(WindowManager.RecentWindowManipulationTimerInterv).TotalMilliseconds) { AutoReset = false, };
                this.RecentWindowManipulationTimer.Elapsed += this.RecentWindowManipulationTimer_Elapsed;
            }

            //reset timer to state both upon first time and every recent window manipulation command
            RecentWindowManipulationTimer.Stop();

            //start timer to timer again
            RecentWindowManipulationTimer.Start();

        }

        #endregion

        /// <summary>
        /// Quality controlling filters for whether a window is eligible for activation. Used in PopulatelistofWindows to determine whether to 
        /// add a given window o the dictionary of open windows that can be manipulated by VA.
        /// </summary>
        /// <param name="hWnd">Window to determine whether VA should track</param>
        /// <param name="lShellWindow">Window shell address/office as defined by WindowManager</param>
        /// <returns></returns>
        private static bool EligibleForActivation(IntPtr hWnd, IntPtr lShellWindow)
        {
            // Don't activate the shell window.
            if (hWnd == lShellWindow) return false;

            // This call's result is discarded; only the GetRootOwner lookup below affects
            // eligibility.
            Native.GetAncestor(hWnd, Native.GetAncestorFlags.GetRoot);

            // Don't activate owned/popup window.
            if (GetLastVisibleActivePopUpOfWindow(Native.GetAncestor(hWnd, Native.GetAncestorFlags.GetRootOwner)) != hWnd) return false;

            // Don't activate certain Windows 11 apps that cannot be queried by WindowsRT or Win32
            var sb = new StringBuilder(256);
            int result = Native.GetClassName(hWnd, sb, sb.Capacity);
            if (result == 0) return false; // Can't get class name.
            string cls = sb.ToString();
            if (Array.IndexOf(WindowsClassNamesToSkip, cls) > -1) return false;

            // fix for Win11 "Weather" showing up in windowlist as UI (prettier weather icon)
            if (cls.StartsWith("WMP9MediaBarFlyout")) return false;

            return true;
        }
        
        private static readonly string[] WindowsClassNamesToSkip = { "Shell_TrayWnd", "DV2ControlHost", "MsgrIMEWindowClass", "SysShadow", "Button"}; 
        private const int MaxLastActivePopupIterations = 50; // emergency timeout constant
                                                             // Window Windows 11 Weather showed up in such a way that noninit loop timer run for minutes trying to find a non-visible popup
        private static IntPtr GetLastVisibleActivePopUpOfWindow(IntPtr window)
        {
            int iter = 0;
            IntPtr lastPopUp = window;
            do
            {
                // The walk is capped at 50 steps, because some popup chains never reach a visible
                // window or a fixed point.
                if (iter++ >= MaxLastActivePopupIterations) return IntPtr.Zero; // LAST window in chain was not visible

                IntPtr next = Native.GetLastActivePopup(lastPopUp);  // loop over the AEROCLICK app
                if (Native.IsWindowVisible(next))
                    return next;

                // GetLastActivePopup returns its argument when there is no newer popup, so this is
                // the end of the chain.
                if (next == lastPopUp) // windows has no underlying visible chain of popups
                    return IntPtr.Zero;

                lastPopUp = next;

            } while (true);
        }

        private static bool IsKnownException(WindowWrapper window)
        {
            // Disqualify process / window name pairs that have shown up as special cases.
            // Skip certain window titles, e.g. fiddler's SSBrowsingWindow
            if (window.ProcessName == "Fiddler" && window.WindowText == "SSFiddlerMsgWin") return true;

            return false;
        }

        /// <summary>
        /// Asynchronously waits endlessly unless given a timeout period until desired window is in the foreground. 
        /// Usually an issue during entry of 'Restore Window' command bc the focus is on the command box and not the relevant window.
        /// </summary>
        /// <param name="hWnd">Handle to the window we're trying to get focus for</param>
        /// <param name="timeoutPeriod">Period of time for how long this method should iterate before timing out</param>
        /// <returns>A Boolean, true if the foreground window is now our window, false if the period has passed</returns>
        ///
        /// Ref: https://stackoverflow.com/questions/33817524/getforegroundwindow-function-and-auto-bring-window-into-foreground/33880394#33880394
        public static async Task<bool> ForceWindowForeground(IntPtr hWnd, TimeSpan? timeoutPeriod = null, bool doAltKeypressHack = false) {
            if (hWnd == Native.GetForegroundWindow()) { // Early Check: Done, if is in foreground.
                return true;
            }

            if (timeoutPeriod == null) {
                timeoutPeriod = TimeSpan.FromMilliseconds(300);
            }

            // SW_SHOW (5) is sent before SetForegroundWindow, so a hidden window can take focus.
            Native.ShowWindow(hWnd, /*SW_SHOW*/ 5);

            // Send key events for ALT. This tricks Windows by changing the foreground window. (and it isn't needed for outlook windows)
            int ALT = 0xA4;
            // The synthetic Alt press and release before SetForegroundWindow counts as recent
            // input, which lets the call bring the window forward instead of only flashing it.
            if (doAltKeypressHack) {
                Native.keybd_event((byte)ALT, 0x45, /*KEYEVENTF_EXTENDEDKEY*/ 0x1, UIntPtr.Zero);
                Native.keybd_event((byte)ALT, 0x45, /*KEYEVENTF_EXTENDEDKEY|KEYEVENTF_KEYUP*/ 0x1|0x2, UIntPtr.Zero);
            }

            Native.SetForegroundWindow(hWnd);

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // This polls every 10 ms until the window is in front or the timeout passes; the
            // default timeout is 300 ms.
            while (hWnd != Native.GetForegroundWindow()) {
                if (sw.Elapsed > timeoutPeriod) break;
                await Task.Delay(TimeSpan.FromMilliseconds(10));
            }

            // Unsend key events for ALT. This tricks Windows by changing the foreground window. (and it isn't needed for outlook windows)
            if (doAltKeypressHack) {
                Native.keybd_event((byte)ALT, 0x45, /*KEYEVENTF_EXTENDEDKEY*/ 0x1, UIntPtr.Zero);
                Native.keybd_event((byte)ALT, 0x45, /*KEYEVENTF_EXTENDEDKEY|KEYEVENTF_KEYUP*/ 0x1|0x2, UIntPtr.Zero);
            }
            return hWnd == Native.GetForegroundWindow();
        }

        #region Window manipulation methods
        /// <summary>
        /// Snaps window wrapper w to monitor idxMonitor based of the location given
        /// </summary>
        /// <param name="w">Window to be moved</param>
        /// <param name="idxMonitor">Destination monitor</param>
        /// <param name="direction">Direction used to determine the positioning of the window after the move</param>
        /// <returns></returns>
        public bool TrySnapWindowTo(WindowWrapper w, int idxMonitor, string direction) {
            try {
                WC_MonitorInfo monitorInfo = this.MakeSnapWCMonitorInfo(idxMonitor, direction);

                var winConfig = new WindowConfig(true, w.ProcessName, w.IsWinRT ? w.AppUserModeId : w.ProcessFileName, w.IsWinRT, monitorInfo, w.VirtualDesktopId);

                //prevents the window from snapping bigger than it was before when restoring
                Native.ShowWindow(w.WindowHandle, (int)Native.WindowPlacementState.ShowNormal);

                WindowManager.Instance.ResizeOrMaxWindow(w, winConfig, WindowManager.ResizeWindowPurpose.Snap, true);

                logger.LogInformation(className, "TrySnapWindowTo", "Finished snapping window " 
                    + w.ProcessName + "+" + w.WindowClassName + "+" + w.WindowText);

                return true;
            } catch (Exception e) {
                logger.LogError(className, "TrySnapWindowTo", $"MakeSnapWCMonitorInfo failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Maximize window w onto monitor idxMonitor
        /// </summary>
        /// <param name="w">window to be maximized</param>
        /// <param name="idxMonitor">monitor index to maximize window to</param>
        /// <returns></returns>
        public bool TryMaximizeWindowOn(WindowWrapper w, int idxMonitor) {

            try {
                System.Windows.Rect newMonitorRect = GetMonitorInfo(idxMonitor >= 0 ? idxMonitor : w.IdxMonitor).WorkArea;

                // if the monitor does not change, maximizes on the same monitor
                // Number GetMonitorInfo(hMonitor, info).ToList<Number>().Slice(2,6) // for some reason hMonitor doesnt equal MonitorRect exactly (dpi scaling issue?)
                System.Windows.Rect newWindowRect;
                // Same work area: the window keeps its rect. Otherwise the rect is shifted by the
                // difference between the two work areas' top-left corners, keeping its offset. For
                // example, at (100,50) on a monitor at (0,0), it moves to (2020,50) on a monitor
                // at (1920,0).
                if (newMonitorRect.Equals(w.MonitorRect)) {
                    newWindowRect = w.WindowRect;
                } else {
                    // use the same X/Y placement but onto a new monitor
                    System.Windows.Rect windowRect = w.WindowRect;
                    System.Windows.Point topLeftPoint = windowRect.TopLeft;
                    // Following earlier work item "Fix calc bug when windows maximized on multi monitor. Present window is used in the next move calc, so need to capture correct x,y,w,h values for moving windows on monitor number other than default one", done by someone on this thread.
                    System.Windows.Point position = topLeftPoint - w.MonitorRect.TopLeft + newMonitorRect.TopLeft;
                    newWindowRect = new System.Windows.Rect(position, windowRect.Size);
                }



                // Modified this block to pass idxMonitor parameter as the default -1 argument... since this breaks if the user
                // said "use appname across monitors"
                int tempMonNum = idxMonitor >= 0 ? idxMonitor : w.IdxMonitor;
                


                WC_MonitorInfo monitorInfo = new WC_MonitorInfo {
                    IsMaximized = true,
                    PlacementFrac = w.PlacementFrac,
                    MonitorRect = newMonitorRect,
                    WindowRect = newWindowRect,
                    IdxMonitor = tempMonNum,
                    NumMonitors = WindowManager.Instance.GetMonitorList().Count
                };

                var winConfig = new WindowConfig(true, w.ProcessName, w.IsWinRT ? w.AppUserModeId : w.ProcessFileName, w.IsWinRT, monitorInfo, w.VirtualDesktopId);

                WindowManager.Instance.ResizeOrMaxWindow(w, winConfig, WindowManager.ResizeWindowPurpose.Maximize);

                return true;
            } catch (Exception e) {
                logger.LogError(className, "TryMaximizeWindowOn", $"MakeMaximizedWCMonitorInfo failed: {e.Message}"); //this is never hit 20201221
                return false;
            }
        }

        /// <summary>
        /// Recursive function to call to move window in conjunction with the multiple direction logic
        /// </summary>
        /// <param name="w">Window to be moved</param>
        /// <param name="idxMonitor">Monitor to move to</param>
        /// <param name="directions">List of directions, to move window relative to monitor idxMonitor</param>
        public void MoveWindowToDirections(WindowWrapper w, int idxMonitor, List<string> directions) {
            // An empty list means a move without a direction, which keeps the position and only
            // applies the monitor change.
            if (directions.Count == 0) { // Single move, "Move window 1 to center, works", array of 1 will not work
                MoveWindowToDirection(w, idxMonitor, null);
                return;
            }

            // Condition allows us to do double moves, like "Move window to the left" before and then up, and the window will be compensated for borders
            string[] directionsArr = directions.ToArray();
            for (int i = 0; i < directionsArr.Length; i++) {
                // Only the last step compensates for borders, so borders are corrected once after
                // all the steps.
                if (i == directionsArr.Length - 1) {
                    MoveWindowToDirection(w, idxMonitor, directionsArr[i], true);
                } else {
                    MoveWindowToDirection(w, idxMonitor, directionsArr[i], false);
                }
            }
        }

        /// <summary>
        /// Main driver for moving a window
        /// </summary>
        /// <param name="w">Window to be moved</param>
        /// <param name="idxMonitor">Monitor to move window to</param>
        /// <param name="location">Direction to to move window w relative to the placement of monitor idxMonitor </param>
        public void MoveWindowToDirection(WindowWrapper w, int idxMonitor, string location, bool compensate = false)
        {
            //initialize a WC_MonitorInfo object to move the window
            WC_MonitorInfo monitorInfo = MakeMoveWCMonitorInfo(w, idxMonitor, location);

            var winConfig = new WindowConfig(true, w.ProcessName, w.IsWinRT ? w.AppUserModeId : w.ProcessFileName, w.IsWinRT, monitorInfo, w.VirtualDesktopId);

            //moves and sizes the window relative to the monitor it is currently on
            ResizeOrMaxWindow(w, winConfig, WindowManager.ResizeWindowPurpose.Move, compensate);

        }

        /// <summary>
        /// Called by VA command that deals with monitor replugging
        /// </summary>
        public void OnRecentReplug()
        {
            this.IsRecentReplug = true; // Used in logic to determine whether command box should reflect restoring or not
            this.LastAction = RestoreAction.Replug;

            // If first time, make timer object
            if (this.RecentReplugTimer == null) {
                this.RecentReplugTimer =
                    new System.Timers.Timer(TimeSpan.FromMinutes(WindowManager.RecentReplugTimerInterv).TotalMilliseconds) { AutoReset = false, };
                this.RecentReplugTimer.Elapsed += this.RecentReplugTimer_Elapsed;
            }

            //reset timer to state both upon first time and upon every monitor replug
            RecentReplugTimer.Stop();

            //start timer to timer again
            RecentReplugTimer.Start();
        }

        /// <summary>
        /// Gets monitor information based on the direction the window should be aligned to a given monitor
        /// </summary>
        /// <param name="direction">One of 4 directions indicating location window will be aligned to a monitor by TrySnapWindowTo</param>
        /// <returns>Index representing a monitor</returns>
        public int GetMonitorIdxFromDirection(string direction) 
        {
            // Only the lower-case words left, right, top and bottom map to a monitor; anything
            // else returns -1.
            if (string.IsNullOrWhiteSpace(direction))
                return -1;
            switch (direction)
            {
                case "left": return LeftMonitorIdx;
                case "right": return RightMonitorIdx;
                case "top": return TopMonitorIdx;
                case "bottom": return BottomMonitorIdx;
                default: return -1;
            }
        }

        /// <summary>
        /// Gets monitor information on the nature of desktop extention
        /// </summary>
        /// <param name="monitorEnumeration">Option to choose for Primary Desktop Mode and Extended Desktop</param>
        /// <returns>Index representing a monitor</returns>
        public int GetMonitorIdxFromEnumeration(MonitorEnumeration monitorEnumeration)
        {
            switch (monitorEnumeration){
                case MonitorEnumeration.PrimaryDesktop: return PrimaryMonitorIdx;
                // Returns the first non-primary monitor, or -1 with a single monitor.
                case MonitorEnumeration.ExtendedDesktop: return monitorDict.Values.Where(m => !m.IsPrimary).FirstOrDefault()?.MonitorIndex ?? -1;
                default: return -1;
            }
        }

        /// <summary>
        /// Used to clear restore states
        /// </summary>
        public void ClearRestoreStates()
        {
            this.IsRecentWindowManipulation = false;
            this.IsRecentReplug = false;
            this.LastAction = RestoreAction.NA;
        }

        #endregion
        #region Helper getters and utilities
        /// <summary>
        /// Gets a DisplayInfo object that represents a monitor
        /// </summary>
        /// <param name="index">index to index specified monitor</param>
        /// <param name="safe">bool that dictates whether the method should continue in the case the index does not refer to an actual monitor</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public DisplayInfo GetMonitorInfo(int index, bool safe=true) {
            if (index < 0 || index >= monitorDict.Count)
            {
                if (safe)
                {
                    // When safe, an out-of-range index falls back to monitor 0 instead of
                    // throwing.
                    index = 0;
                }else
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
            return monitorDict.Values.Where((m) => m.MonitorIndex == index).FirstOrDefault();
        }

        /// <summary>
        /// Gets monitor at specified monitor pointer
        /// </summary>
        /// <param name="hMonitor">Monitoring pointer</param>
        /// <returns></returns>
        public DisplayInfo GetMonitorInfo(IntPtr hMonitor)
        {
            return monitorDict[hMonitor];
        }

        /// <summary>
        /// Gets a particular window using its hwnd (IntPtr)
        /// </summary>
        /// <param name="hwnd">Window's hWnd</param>
        /// <returns></returns>
        public WindowWrapper GetWindow(IntPtr hwnd)
        {
            if (m_windows.TryGetValue(hwnd, out WindowWrapper ww))
                return ww;
            else
                return null;
        }

        /// <summary>
        /// Get a particular window using its window text (the "_____ - Microsoft Word" title)
        /// </summary>
        /// <param name="windowText">Text to search windows by</param>
        /// <returns>WindowWrapper whose WindowText matches the string given</returns>
        public WindowWrapper GetWindow(string windowText)
        {
            logger.LogInformation(className, "GetWindow", $"GetWindow by WindowText(Window.Title): ");
            return Windows.FirstOrDefault(w => !string.IsNullOrEmpty(w.WindowText) && w.WindowText.Equals(windowText));
        }

        /// <summary>
        /// Get list of most recent windows as WindowWrapper objects
        /// </summary>
        /// <param name="count">Number of windows to be included</param>
        /// <returns></returns>
        public List<WindowWrapper> GetMostRecentWindows(int count)
        {
            List<WindowWrapper> w = new List<WindowWrapper>();
            foreach (WindowWrapper mR in MostRecentWindows)
            {
               // Windows are taken newest first and filtered, stopping at count. A count of 0 or
               // less still returns the first kept window.
               if ( !IgnoreWindow(mR))
                    w.Add(mR);
                if (w.Count >= count)
                    break;
            }
            return w;
        }

        public WindowWrapper GetReleventForegroundWindow()
        {
            var MostRecentWindows = this.MostRecentWindows;
            if (MostRecentWindows == null)
                return null;
            // This is the most recently focused window that passes the default filters, so
            // minimized and elevated windows are skipped.
            return MostRecentWindows.Where(ww => !IgnoreWindow(ww)).FirstOrDefault();
        }
        
        /// <summary>
        /// Driver for all window manipulation code. Much of the main work is actually done in WindowWrapper.Resize().
        /// Steps: 1) init window placement state and monitor 2) obtain window rects from MonitorInfo param
        /// 3) launch PlacementState to WindowWrapper.Resize with new rect and show state
        /// </summary>
        /// <param name="w">Window to be manipulated</param>
        /// <param name="wc">Updated monitor information for the window to be moved to</param>
        /// <param name="purpose">Used in the code to dictate what style the window to be displayed in</param>
        public void ResizeOrMaxWindow(WindowWrapper w, WindowConfig wc, ResizeWindowPurpose purpose, bool compensate = false)
        {
            logger.LogInformation($"{className}","ResizeOrMaxWindow", $"Entry: purpose={purpose}, window={w.WindowShortName} | {w.WindowText}");

            bool resizeNewlyUnmaximizedWinToCorrectRectAfterRestore = false;

            Native.WINDOWPLACEMENT Wp = new Native.WINDOWPLACEMENT(); 
            System.Windows.Rect newWindowRect;
            Wp.Flags = Native.WindowPlacementFlags.WPF_ASYNCWINDOWPLACEMENT; //default
            Wp.ShowCmd = Native.WindowPlacementState.Restore; //default
            try {
                switch (purpose) {
                    case ResizeWindowPurpose.Maximize:
                        Wp.ShowCmd = Native.WindowPlacementState.Maximize;
                        goto default;
                    case ResizeWindowPurpose.LoadLayout:
                        // LoadLayout uses the saved WINDOWPLACEMENT as it is. When its
                        // NormalPosition does not match the saved WindowRect for a window shown
                        // normally, an extra resize with the WindowRect runs after Resize.
                        Native.RECT oldRect = wc.MonitorInfo.WindowPlacement.NormalPosition;
                        var oldWindowRect = wc.MonitorInfo.WindowRect;

                        //save the ShowCmd the window was in before it was minimized. This doesn't have a buffer cos there's only ~5 discrete states for WindowPlacementState
                        Wp = wc.MonitorInfo.WindowPlacement;

                        //if the old WindowRect and WINDOWPLACEMENT structure's NormalRect dont match go through the following logic (WindowRect is derived from NormalRect)
                        if ((oldRect.Left != oldWindowRect.Left ||
                            oldRect.Top != oldWindowRect.Top ||
                            oldRect.Right != oldWindowRect.Left + oldWindowRect.Width ||
                            oldRect.Bottom != oldWindowRect.Top + oldWindowRect.Height)
                            && wc.MonitorInfo.WindowPlacement.ShowCmd == Native.WindowPlacementState.ShowNormal) {
                            resizeNewlyUnmaximizedWinToCorrectRectAfterRestore = true;
                        }

                        break;
                    default:
                        newWindowRect = wc.MonitorInfo.WindowRect;
                        // Border compensation is only applied in the default and Maximize paths;
                        // LoadLayout ignores compensate.
                        if (compensate) {
                            newWindowRect = w.CompensateWindowBorders(newWindowRect);
                        }
                        Wp.NormalPosition = Native.Rect2RECT(newWindowRect);
                        break;
                }
                // WINDOWPLACEMENT.length must hold the struct size for Get/SetWindowPlacement to
                // accept it.
                Wp.Length = System.Convert.ToUInt32(Marshal.SizeOf(Wp));
            } catch (ArgumentException) {
                logger.LogError(className, "ResizeOrMaxWindow", $"Invalid desired monitor for purpose={purpose}, Abort!");
                return;
            }

            //needs to be refactored. basically restored windows that are resizable resize fine, but sometimes need an extra call to resize
            bool isWindowResizableAfterRestoredORMayCallResizeMultipleTimesAfterRestoreDue2UnknownAppflakiness;
            switch (purpose) {
                case ResizeWindowPurpose.Restore:
                case ResizeWindowPurpose.Replug:
                default:
                    isWindowResizableAfterRestoredORMayCallResizeMultipleTimesAfterRestoreDue2UnknownAppflakiness = false;
                    break;
                case ResizeWindowPurpose.Resize:
                case ResizeWindowPurpose.Snap:
                case ResizeWindowPurpose.Maximize:
                case ResizeWindowPurpose.Move:
                    isWindowResizableAfterRestoredORMayCallResizeMultipleTimesAfterRestoreDue2UnknownAppflakiness = true;
                    break;
            }

            logger.LogInformation(className, "ResizeOrMaxWindow", $"Resizing {w.WindowShortName} | {w.WindowText} to ({Wp})");

            // restorable is set for Resize, Snap, Maximize and Move, and cleared for Restore, Replug
            // and LoadLayout.
            w.Resize(Wp, restorable: isWindowResizableAfterRestoredORMayCallResizeMultipleTimesAfterRestoreDue2UnknownAppflakiness);

            if (resizeNewlyUnmaximizedWinToCorrectRectAfterRestore) { // may not work for all applications
                w.ResizeWithWindowRect(wc.MonitorInfo.WindowRect);
            }
        }

        /// <summary>
        /// Get a display object that represents the desktop's primary monitor
        /// </summary>
        /// <returns></returns>
        public int GetPrimaryDisplayIndex()
        {
            return PrimaryMonitorIdx;
        }

        /// <summary>
        /// Get a list of all monitors connected to the desktop
        /// </summary>
        /// <returns></returns>
        public List<DisplayInfo> GetMonitorList() {
            return this.MonitorList;
        }

        /// <summary>
        /// Gets monitor index where windowRect fits in
        /// </summary>
        /// <param name="windowRect">The rectangle that represents a window</param>
        /// <returns>Index of the monitor that the window lives on</returns>
        public int GetDisplayIndexWithRect(System.Windows.Rect windowRect) {
            int returnNum = 0;
            for (int i = 0; i < MonitorList.Count; i++) {
                // A window belongs to the first monitor whose full screen bounds contain its
                // top-left corner. If no monitor contains it, index 0 is returned.
                Rectangle monitorRect = new Rectangle(MonitorList[i].Left, MonitorList[i].Top, MonitorList[i].ScreenWidth, MonitorList[i].ScreenHeight);
                if (monitorRect.Contains(Convert.ToInt32(windowRect.Left), Convert.ToInt32(windowRect.Top)))
                    return i;
            }
            return returnNum;
        }

        /// <summary>
        /// Convert the custom monitor index object from WindowManager to the actual index as defined in screen.allscreens
        /// </summary>
        /// <param name="monitorListIndex">monitorListIndex</param>
        /// <returns></returns>
        public int ConvertIndexToSystemScreenAPI(int monitorListIndex) {
            for (int i = 0; i < System.Windows.Forms.Screen.AllScreens.Length; i++) {
                var screen = System.Windows.Forms.Screen.AllScreens[i];
                var workingArea = new System.Windows.Point(screen.WorkingArea.Location.X, screen.WorkingArea.Location.Y);
                // Screens are matched to MonitorList entries by work-area origin. -1 is returned
                // when no screen matches.
                if (workingArea.Equals(MonitorList[monitorListIndex].WorkArea.Location))
                    return i;
            }
            return -1;
        }
        #endregion

        #region New z-order methods
        /// <summary>
        /// Gets z-order of open windows
        /// </summary>
        /// <returns></returns>
        /// <remarks>This method is linked to RestoreWindow as currently the most important z-order processing to do is specifically for windows that need restoration.</remarks>
        public Dictionary<IntPtr, int> GetZOrder() {
            var hWnds = Windows.Select(w => w.WindowHandle).ToList();
            var z = new List<int>();
            // Every handle starts at -1, which marks "not found by EnumWindows".
            for (int i = 0; i < hWnds.Count; i++) z.Add(-1);

            int index = 0;
            int numRemaining = hWnds.Count;
            Native.EnumWindows((wnd, param) => {
                int found = hWnds.IndexOf(wnd);
                if (found != -1) {
                    z[found] = index;
                    // Enumeration stops once every tracked handle has been found. Index counts all
                    // top-level windows, so the values are positions in the global z-order, not
                    // dense ranks.
                    if (--numRemaining == 0) return false;
                }
                index++;
                return true;
            }, IntPtr.Zero);
            return hWnds.Zip(z, (k, v) => new { k, v }).ToDictionary(x => x.k, x => x.v);
        }

        /// <summary>
        /// Returns all open windows as a list of WindowWrappers not including minimized windows
        /// </summary>
        /// <returns></returns>
        public List<WindowWrapper> GetAllOpenWindows(bool includeMinimized = false, bool includeElevated = false) {
            logger.LogInformation(className, "GetAllOpenWindows", $"GetAllOpenWindows: ");
            return Windows.Where(w => !IgnoreWindow(w, 1, includeMinimized, includeElevated)).ToList();
        }

        /// <summary>
        /// Returns sorted dictionary of z-order in relevant windows
        /// </summary>
        /// <returns></returns>
        public List<IntPtr> GetAllReleventWindowsInZOrder() {
            List<IntPtr> winList = GetZOrder().OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key).ToList();

            IntPtr[] winArr = winList.ToArray();

            for (int i = 0; i < winArr.Length; i++) {
                IntPtr hwnd = winArr[i];
                // GetWindow returns null for a handle that was removed meanwhile, and IgnoreWindow
                // treats null as ignored.
                if (IgnoreWindow(GetWindow(hwnd), 1, true)) {
                    winList.Remove(hwnd);
                }
            }

            return winList;
        }
        
        public void MinimizeAllWindows() {
            var aow = GetAllOpenWindows(false, true);
            foreach (var win in aow) {
                win.Minimize();
            }
        }

        /// <summary>
        /// Shows the desktop by sending the Windows+M key combination
        /// </summary>
        public void ShowDesktop() {
            int LWIN = 0x5B;
            int KEY_M = 0x4D;
            // Synthetic Win+M: both keys go down before either is released, and Windows treats
            // that as the minimize-all shortcut.
            Native.keybd_event((byte)LWIN, 0x45, /*KEYEVENTF_EXTENDEDKEY*/ 0x1, UIntPtr.Zero);
            Native.keybd_event((byte)KEY_M, 0x45, /*KEYEVENTF_EXTENDEDKEY*/ 0x1, UIntPtr.Zero);
            Native.keybd_event((byte)LWIN, 0x45, /*KEYEVENTF_EXTENDEDKEY|KEYEVENTF_KEYUP*/ 0x1|0x2, UIntPtr.Zero);
            Native.keybd_event((byte)KEY_M, 0x45, /*KEYEVENTF_EXTENDEDKEY|KEYEVENTF_KEYUP*/ 0x1|0x2, UIntPtr.Zero);
        }

        /// <summary>
        /// Replacement function for ShowDesktop
        /// Modern version of ShowDesktop using WindowInfo class object.
        /// Test: 1) Miner and Excel both Maximized on separate monitors with snipping tools open
        ///       2) Miner and Excel both Maximized on same monitor with snipping tools open
        /// </summary>
        /// <returns></returns>
        public List<IntPtr> GetUserVisibleWindows() {
            //new standard conditions for windows to be in the window list: valid, and rect is on the monitor, z-order is positive...
            //blocking regular interaction with other windows when show desktop happens (we care more about the windows that are considered behind the show desktop icon, so the restoring of these windows is easier)
            Dictionary<IntPtr, int> zOrder = GetZOrder();

            List<WindowOrderInfo> winOrder = new List<WindowOrderInfo>();         
            foreach (var kvp in zOrder) {
                WindowWrapper window = GetWindow(kvp.Key);

                // -1 means EnumWindows no longer lists the handle.
                if (window == null || kvp.Value == -1 || ! window.IsAlive) {
                    logger.LogInformation(className, "GetUserVisibleWindows", $"Ignoring invalid window!");
                }
                else if(!Native.VirtualDesktopManager.Instance.IsWindowOnCurrentVirtualDesktop(window.WindowHandle))
                {
                    logger.LogInformation(className, "GetUserVisibleWindows", $"Ignoring window {window.WindowText} from another virtual desktop for process {window.ProcessName}");
                }
                else if (window.IsElevated)
                {
                    logger.LogInformation(className, "GetUserVisibleWindows", $"Ignoring window from elevated process {window.ProcessName}");
                }
                else if (IgnoreWindow(window, kvp.Value))
                {
                    logger.LogInformation(className, "GetUserVisibleWindows", $"Ignoring window {window.WindowText} for process {window.ProcessName}");
                }
                else {
                    logger.LogInformation(className, "GetUserVisibleWindows", 
                        $"zOrder={kvp.Value}: {window}, processFileName={window.ProcessFileName}, styles={window.WindowStylesToString()}\n"); 
                    winOrder.Add(new WindowOrderInfo() {
                        Rect = window.WindowRect,
                        Zorder = kvp.Value,
                        HWnd = kvp.Key,
                        IsMax = window.ShowState == Native.WindowPlacementState.Maximize,
                        IdxMonitor = window.IdxMonitor
                    });
                }
            }

            // Only live, non-elevated windows that IgnoreWindow keeps and that are on the current
            // virtual desktop reach the occlusion pass.
            return GetUserVisibleWindows(winOrder);
        }

        public List<IntPtr> GetUserVisibleWindows(List<WindowOrderInfo> winOrder) {
            // Ascending z-order puts the topmost window first, which the occlusion pass relies on.
            winOrder.Sort((x, y) => x.Zorder.CompareTo(y.Zorder));

            logger.LogInformation(className, "GetUserVisibleWindows", $"Sorted winOrder:" + Environment.NewLine + "\t" + String.Join(Environment.NewLine + "\t", winOrder.Select(w=>w.ToString())));
            
            LinkedList<WindowOrderInfo> outList = new LinkedList<WindowOrderInfo>(winOrder);
            LinkedListNode<WindowOrderInfo> win = outList.First;
            // This is a front-to-back occlusion pass over a list sorted by ascending z-order,
            // where a lower value is closer to the top. For each window 'win', every entry behind
            // it is either removed because win fully covers it, left alone because they do not
            // overlap, or replaced by the pieces of it that win does not cover. The replacement
            // pieces keep the HWnd of the covered window and take its place in the list, so later
            // windows are tested against them too.
            while (win != null) {
                LinkedListNode<WindowOrderInfo> itr = win.Next;


                while (itr != null) { //subtracts stuff that's farther back in the list to minimize amount of rects for a specific monitor
                    var winOne = win.Value;
                    if (winOne.Rect.Contains(itr.Value.Rect)) {
                        var tempPrev = itr.Previous;
                        // When the covered node is removed, the walk resumes from the node that
                        // was before it. That node is at least 'win', so tempPrev is never null
                        // here.
                        outList.Remove(itr);    //this matches the hwnd of the previous "win" entry because we are not iterating through "win" until the secondary itr pass is over
                        itr = tempPrev.Next;
                    } else {
                        var intersection = System.Windows.Rect.Intersect(win.Value.Rect, itr.Value.Rect);
                        if (intersection == System.Windows.Rect.Empty || intersection.Width == 0 || intersection.Height == 0) {
                            itr = itr.Next;
                        } else {
                            //interesting edge case: what if we have a window whose top left/top right/bottom right is in one monitor and the bottom left is on another monitor
                            //then itr window is showing on both monitors we NEED to show in both places


                            List<System.Windows.Rect> rects = GetLeftOverRects(intersection, itr.Value.Rect);

                            // A maximized front window only hides the leftover pieces when all of
                            // those pieces are on its own monitor. If any piece falls on another
                            // monitor, or on no monitor (MonitorFromRect with flag 0 returns
                            // null), the covered window is split instead of dropped, because part
                            // of it still shows elsewhere.
                            if (win.Value.IsMax) {
                                bool condition = false;
                                var target = MonitorList[win.Value.IdxMonitor].MonitorHandle;
                                foreach (var rect in rects) {
                                    var rect2 = Native.Rect2RECT(rect);
                                    var foundTarget = Native.MonitorFromRect(ref rect2, 0);
                                    if (foundTarget == IntPtr.Zero || foundTarget != target) {
                                        condition = true;
                                        break;
                                    }
                                }
                                
                                // Every leftover piece is on the maximized window's monitor, where
                                // the maximized window covers it, so the whole covered entry is
                                // dropped.
                                if (!condition) {
                                    var tempPrev = itr?.Previous;
                                    if (itr != null) outList.Remove(itr);
                                    itr = tempPrev?.Next;
                                    continue; //go back through while loop to remove itr from list
                                }
                            }
                            // The covered node is replaced by its leftover pieces, inserted one
                            // after another at its old place. The itr node is already unlinked at
                            // this point, but its Value is still readable for copying Zorder and
                            // HWnd.
                            var prevItr = itr?.Previous;
                            if (itr != null) outList.Remove(itr);
                            foreach (var rect in rects) {
                                if (prevItr != null) {
                                    outList.AddAfter(prevItr, new LinkedListNode<WindowOrderInfo>(new WindowOrderInfo() { Rect = rect, Zorder = itr.Value.Zorder, HWnd = itr.Value.HWnd, IsMax = itr.Value.IsMax, IdxMonitor = itr.Value.IdxMonitor }));
                                    prevItr = prevItr.Next;
                                }
                            }
                            // The walk continues after the last inserted piece, so the new pieces
                            // are not re-tested against the same 'win'. They are tested again when
                            // later front windows are processed.
                            itr = prevItr?.Next;
                        }
                    }
                }
                win = win.Next;

            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"VisibleWindows compilation finished:");
            sb.AppendLine($"=========================================");
            sb.AppendLine($"{{");
            win = outList.First;
            while (win != null) {
                sb.AppendLine($"    {win.Value}");
                win = win.Next;
                if (win != null && win.Previous != null && win.Value.HWnd != win.Previous.Value.HWnd) {
                    sb.AppendLine($"}}");
                    sb.AppendLine($"{{");
                }
            }
            sb.AppendLine($"}}");
            sb.AppendLine($"=========================================");
            logger.LogInformation(className, "GetUserVisibleWindows", $"{sb}");

            List<IntPtr> visibleWindows = new List<IntPtr>();

            win = outList.First;
            for (; win != null; win = win.Next) {
                // Split pieces of one window sit next to each other in the list, so collapsing
                // consecutive equal HWnds gives each visible window once, in z-order. A window
                // whose pieces were separated by another window's entries can appear twice.
                if (visibleWindows.Count == 0 || visibleWindows.Last() != win.Value.HWnd) {
                    visibleWindows.Add(win.Value.HWnd);
                }
            }

            return visibleWindows;
        }

        /// <summary>
        /// Parses on the accuracy the windows that need to be shown on certain regions of the UI
        /// </summary>
        /// <param name="intersection">The rectangular region of interest</param>
        /// <param name="targ">Main window passed</param>
        /// <returns>List<System.Windows.Rect></returns>
        public List<System.Windows.Rect> GetLeftOverRects(System.Windows.Rect intersection, System.Windows.Rect targ) {
            List<System.Windows.Rect> rects = new List<System.Windows.Rect>();
            // The intersection spans the target's full height, so the leftovers are the strips
            // to its left and right. For example, with targ (0,0,100,50) and intersection
            // (0,0,30,50), the leftover is (30,0,70,50).
            if (intersection.Height == targ.Height) {           //horizontal rectangle destructor i.e. two rectangles are left and right of each other, and overlaid on the same horizontal plane
                if (intersection.TopLeft == targ.TopLeft) { //intersection on left
                    rects.Add(new System.Windows.Rect(intersection.TopRight, new System.Windows.Size(targ.Width - intersection.Width, intersection.Height)));
                } else if (intersection.TopRight == targ.TopRight) { //intersection on right
                    rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(targ.Width - intersection.Width, intersection.Height)));
                } else { //intersection in the middle
                    rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(intersection.Left - targ.Left, targ.Height)));
                    rects.Add(new System.Windows.Rect(intersection.TopRight, new System.Windows.Size(targ.Right - intersection.Right, targ.Height)));
                }
            } else if (intersection.Width == targ.Width) {      //vertical rectangle destructor
                if (intersection.TopLeft == targ.TopLeft) { //intersection on top
                    rects.Add(new System.Windows.Rect(intersection.BottomLeft, new System.Windows.Size(targ.Width, targ.Height - intersection.Height)));
                } else if (intersection.BottomLeft == targ.BottomLeft) { //intersection on bottom
                    rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(targ.Width, targ.Height - intersection.Height)));
                } else { //intersection in the middle
                    rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(targ.Width, intersection.Top - targ.Top)));
                    rects.Add(new System.Windows.Rect(intersection.BottomLeft, new System.Windows.Size(targ.Width, targ.Bottom - intersection.Bottom)));
                }
            } else if (intersection.TopLeft == targ.TopLeft) {
                rects.Add(new System.Windows.Rect(intersection.TopRight, new System.Windows.Size(targ.Width - intersection.Width, intersection.Height)));
                rects.Add(new System.Windows.Rect(intersection.BottomLeft, new System.Windows.Size(targ.Width, targ.Height - intersection.Height)));
            } else if (intersection.TopRight == targ.TopRight) {
                rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(targ.Width - intersection.Width, intersection.Height)));
                rects.Add(new System.Windows.Rect(targ.Left, intersection.Bottom, targ.Width, targ.Height - intersection.Height));
            } else if (intersection.BottomLeft == targ.BottomLeft) {
                rects.Add(new System.Windows.Rect(intersection.TopRight, new System.Windows.Size(targ.Width - intersection.Width, intersection.Height)));
                rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(targ.Width, targ.Height - intersection.Height)));
            } else if (intersection.BottomRight == targ.BottomRight) {
                rects.Add(new System.Windows.Rect(targ.Left, intersection.Top, targ.Width - intersection.Width, intersection.Height));
                rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(targ.Width, targ.Height - intersection.Height)));
            } else if (intersection.Top == targ.Top) { //rectangular horizontal intersection
                rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(intersection.Left - targ.Left, intersection.Height)));
                rects.Add(new System.Windows.Rect(intersection.TopRight, new System.Windows.Size(targ.Right - intersection.Right, intersection.Height)));
                rects.Add(new System.Windows.Rect(targ.Left, intersection.Bottom, targ.Width, targ.Height - intersection.Height));
            } else if (intersection.Left == targ.Left) { //rectangular horizontal intersection
                rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(intersection.Width, intersection.Top - targ.Top)));
                rects.Add(new System.Windows.Rect(intersection.BottomLeft, new System.Windows.Size(intersection.Width, targ.Bottom - intersection.Bottom)));
                rects.Add(new System.Windows.Rect(intersection.Right, targ.Top, targ.Right - intersection.Right, targ.Height));
            } else if (intersection.Right == targ.Right) { //rectangular horizontal intersection
                rects.Add(new System.Windows.Rect(intersection.Left, targ.Top, intersection.Width, intersection.Top - targ.Top));
                rects.Add(new System.Windows.Rect(intersection.BottomLeft, new System.Windows.Size(intersection.Width, targ.Bottom - intersection.Bottom)));
                rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(intersection.Left - targ.Left, targ.Height)));
            } else if (intersection.Bottom == targ.Bottom) { //rectangular horizontal intersection
                rects.Add(new System.Windows.Rect(targ.Left, intersection.Top, intersection.Left - targ.Left, intersection.Height));
                rects.Add(new System.Windows.Rect(intersection.TopRight, new System.Windows.Size(targ.Right - intersection.Right, intersection.Height)));
                rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(targ.Width, intersection.Top - targ.Top)));
            } else if (intersection.Left > targ.Left && intersection.Right < targ.Right && intersection.Top > targ.Top && intersection.Bottom < targ.Bottom) { //o intersection
                rects.Add(new System.Windows.Rect(targ.TopLeft, new System.Windows.Size(intersection.Left - targ.Left, targ.Height)));
                rects.Add(new System.Windows.Rect(intersection.Right, targ.Top, targ.Right - intersection.Right, targ.Height));
                rects.Add(new System.Windows.Rect(intersection.Left, targ.Top, intersection.Width, intersection.Top - targ.Top));
                rects.Add(new System.Windows.Rect(intersection.BottomLeft, new System.Windows.Size(intersection.Width, targ.Bottom - intersection.Bottom)));
            } else {
                logger.LogError(className, "ShowDesktop", $"Invalid intersections!");
            }

            return rects;
        }
        #endregion
    }
}
