/*
 * Wraps one top-level window handle and the process that owns it, reading class, text, styles,
 * rectangle, placement, show state and monitor on demand through Native calls, and refusing most
 * reads once WindowClosed has marked it dead. The constructor fixes identity once (handle, process
 * ID, elevation, names, and whether the owner is ApplicationFrameHost). For such hosted apps the
 * real app process is resolved later by WaitForWinRTInit, which the Active* getters and
 * AppUserModeId call lazily. Resize, Minimize and Maximize record the current geometry in the Old*
 * properties as fractions of a monitor work area, and Restore maps those fractions back onto a
 * monitor and clears them. All-zero Old values and OldMonitorIdx of -1 mean nothing is saved.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Evritra.Voice.ActionEngine.WindowManagement {
    public class WindowWrapper {
        /// <summary>
        /// Passed as the first argument of every logger call here, followed by the member name and
        /// the message.
        /// </summary>
        private static readonly string className = "WindowWrapper";
        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<WindowWrapper>();
        /// <summary>
        /// NA_Win32 is for ordinary windows; NotInitialized holds for ApplicationFrameHost windows
        /// until WaitForWinRTInit runs, which then sets InitOk, InitFail, or NA_WinRT for a
        /// minimized or cloaked window.
        /// </summary>
        public enum WrapperStatus {
            NA_Win32,
            NA_WinRT,
            NotInitialized,
            InitOk,
            InitFail
        }
        public DateTime LastTimeAsForeground { get; set; }
        // Important status
        public bool IsAlive { get; private set; }
        // Useful static members(r/o)
        public IntPtr WindowHandle { get; }
        public uint ProcessID { get; }
        public Process Process { get; }
        public bool IsElevated { get; }
        public bool IsWinRT { get; }
        /// <summary>
        /// When the constructor returns early for a dead or elevated process this is never assigned
        /// and keeps the enum default, NA_Win32.
        /// </summary>
        public WrapperStatus AppInitDone { get; private set; }
        public string ProcessName { get; }
        public string ProcessFileName { get; }
        // Possibly Restorable members(r/o)
        public (double, double, double, double) OldPlacementFrac { get; private set; }
        /// <summary>
        /// Saved with OldPlacementFrac, but Restore rebuilds the rectangle from the fractions and
        /// monitor index only.
        /// </summary>
        public Rect OldWindowRect { get; private set; }
        public Rect OldMonitorRect { get; private set; }
        /// <summary>
        /// -1 means no saved monitor. Restore also ignores it when it is no longer a valid position
        /// in the monitor list and uses the current IdxMonitor instead.
        /// </summary>
        public int OldMonitorIdx { get; private set; }
        // Shortcut properties(r/o)
        public string WindowShortName {
            // While alive, the text is rebuilt and cached on every read, so after WindowClosed the
            // last cached text is shown behind the "Closed Window | " prefix. If it was never read
            // while alive, only the prefix and an empty remainder appear.
            get {
                if (IsAlive) {
                    // Try showing WinRT window info
                    if (IsWinRT) {
                        switch (AppInitDone) {
                            case WrapperStatus.NotInitialized:
                                m_WindowShortName = $"{{Handle={WindowHandle}}}, uninitialized WinRT-app WindowWrapper";
                                break;
                            case WrapperStatus.InitFail:
                                m_WindowShortName = $"{{Handle={WindowHandle}}}, WinRT-app WindowWrapper failed to initialize";
                                break;
                            case WrapperStatus.NA_WinRT:
                                m_WindowShortName = $"{{Handle={WindowHandle}}}, WinRT-app WindowWrapper cannot initialize, maybe minimized?";
                                break;
                            case WrapperStatus.InitOk:
                                // Reading ActiveProcessName here does not wait again, because
                                // AppInitDone is already InitOk.
                                m_WindowShortName = $"{{Handle={WindowHandle}, WinRT-app {ActiveProcessName}({ActiveProcessID})}}";
                                break;
                            default:
                                m_WindowShortName = $"{{Handle={WindowHandle}}}, AppInitDone={AppInitDone}";
                                break;
                        }
                    }
                    else {
                        m_WindowShortName = $"{{Handle={WindowHandle}, Win32-app {ProcessName}({ProcessID})}}";
                    }
                    return m_WindowShortName;
                }
                else {
                    return "Closed Window | " + m_WindowShortName;
                }
            }
        }
        public string WindowClassName {
            // A closed window is only logged here, not rejected; the class name is still queried
            // on the stored handle, and a null result stays null through the ?. operator.
            get {
                if (!IsAlive) logger.LogError(className, "WindowClassName", $"WindowWrapper: WindowClassName requested for closed window {WindowShortName}");
                try {
                    return Native.GetWindowClassName(WindowHandle)?.ToLower();
                }
                catch (Exception ex) {
                    throw new WindowWrapperException("Error at WindowWrapper.WindowClassName: " + ex.Message, ex);
                }
            }
        }
        public string WindowText {
            get {
                if (!IsAlive) throw new InvalidOperationException($"WindowWrapper: WindowText requested for closed window {WindowShortName}");
                try {
                    // GetWindowText doesn't work for WINRT windows, returns empty.
                    return Native.GetWindowText(WindowHandle);
                }
                catch (Exception ex) {
                    // Native failures surface as WindowWrapperException carrying only the message
                    // text, without the inner exception.
                    throw new WindowWrapperException("Error at WindowWrapper.WindowText: " + ex.Message);
                }
            }
        }
        public string MainWindowTitle {
            // Read from the owning Process object. Any failure is logged and becomes an empty
            // string, so only a closed window makes this getter throw.
            get {
                if (!IsAlive) throw new InvalidOperationException("WindowWrapper: MainWindowTitle requested for closed window " + WindowShortName);
                try {
                    return Process.MainWindowTitle;
                }
                catch (Exception exc) {
                    logger.LogError(className, "MainWindowTitle", "Error in getter for MainWindowTitle: " + exc.Message + ". Returning empty.");
                    return string.Empty;
                }
            }
        }
        public Native.WindowStyle WindowStyle {
            // A closed window is logged rather than thrown, and both that case and a failed query
            // return the style read for a null handle. This lets Is_Popup and Is_GROUPwin be
            // evaluated on any wrapper.
            get {
                if (!IsAlive) {
                    logger.LogError(className, "WindowStyle", "WindowWrapper: WindowStyle requested for closed window " + WindowShortName);
                    return Native.GetWindowStyle(IntPtr.Zero);
                }
                try {
                    return Native.GetWindowStyle(WindowHandle);
                }
                catch (Exception exc) {
                    logger.LogError(className, "WindowStyle", "Error at WindowWrapper.WindowStyle: " + exc.Message);
                    // Default window style, no items
                    return Native.GetWindowStyle(IntPtr.Zero);
                }
            }
        }
        public bool Is_Popup {  // GW_POPUP window, only visible when owner is visible. That means GW_POPUP is an instant visible window.
            get {
                // True only for WS_POPUP without WS_MINIMIZEBOX. Each WindowStyle read is a
                // separate native query, so this issues two.
                return WindowStyle.HasFlag(Native.WindowStyle.WS_POPUP) &&
                        (! WindowStyle.HasFlag(Native.WindowStyle.WS_MINIMIZEBOX));
            }
        }
        public bool Is_GROUPwin {
            get {
                // Any window with a minimize box counts here, whether or not WS_POPUP is also set.
                return WindowStyle.HasFlag(Native.WindowStyle.WS_MINIMIZEBOX);
            }
        }
        public Native.WindowStyleEx WindowStyleEx {
            get {
                if (!IsAlive) throw new InvalidOperationException("WindowWrapper: WindowStyleEx requested for closed window " + WindowShortName);
                try {
                    return Native.GetExtendedWindowStyle(WindowHandle);
                }
                catch (Exception ex) {
                    throw new WindowWrapperException("Error at WindowWrapper.WindowStyleEx: " + ex.Message);
                }
            }
        }
        public Rect WindowRect {
            get {
                if (!IsAlive) throw new InvalidOperationException("WindowWrapper: WindowRect requested for closed window " + WindowShortName);
                try {
                    return Native.GetTargetWindowRect(WindowHandle);
                }
                catch (Exception ex) {
                    throw new WindowWrapperException("Error at WindowWrapper.WindowRect: " + ex.Message);
                }
            }
            // Each edge is rounded with Convert.ToInt32, which rounds halves to even (10.5 becomes
            // 10, 11.5 becomes 12), then applied through Native.SetWindowPlacement. Callers such
            // as Restore and ResizeWithWindowRect can therefore work in WPF Rect units.
            private set {
                if (!IsAlive) throw new InvalidOperationException("WindowWrapper: WindowRect requested for closed window " + WindowShortName);
                try {
                    Native.RECT rNew = new Native.RECT {
                        Left = Convert.ToInt32(value.Left),
                        Right = Convert.ToInt32(value.Right),
                        Top = Convert.ToInt32(value.Top),
                        Bottom = Convert.ToInt32(value.Bottom)
                    };
                    Native.SetWindowPlacement(WindowHandle, rNew);
                }
                catch (Exception ex) {
                    throw new WindowWrapperException("Error at WindowWrapper.WindowRect: " + ex.Message);
                }
            }
        }
        public Native.WINDOWPLACEMENT WindowPlacement {
            get {
                if (!IsAlive) throw new InvalidOperationException("WindowPlacement requested for closed window " + WindowShortName);
                try {
                    return Native.GetTargetWindowPlacement(WindowHandle);
                }
                catch (Exception ex) {
                    throw new WindowWrapperException("Error at WindowWrapper.WindowPlacement: " + ex.Message);
                }
            }
            private set {
                if (!IsAlive) throw new InvalidOperationException("WindowPlacement requested for closed window " + WindowShortName);
                try {
                    // A false return from the native call is turned into an exception so that the
                    // catch below reports it as a WindowWrapperException.
                    if (!Native.SetWindowPlacement(WindowHandle, ref value)) throw new InvalidOperationException();
                }
                catch (Exception exc) {
                    throw new WindowWrapperException("Error at WindowWrapper.WindowPlacement: " + exc.Message);
                }
            }
        }
        /// <summary>
        /// Position and size as fractions of the work area of the window's current monitor.
        /// Example: work area 0..1920 by 0..1040, window at (480, 260) with size 960x520 gives
        /// (0.25, 0.25, 0.5, 0.5).
        /// </summary>
        public (double, double, double, double) PlacementFrac {
            get {
                if (!IsAlive) throw new InvalidOperationException("WindowWrapper: PlacementFrac requested for closed winodw " + WindowShortName);
                // For a minimized window the on-screen rectangle is not used. The placement's
                // restore rectangle is used instead, or the whole work area (0, 0, 1, 1) when the
                // placement flags say it restores to maximized.
                if (ShowState == Native.WindowPlacementState.Minimize
                    || ShowState == Native.WindowPlacementState.ShowMinimized) {
                    Native.RECT rOld;
                    Native.WindowPlacementState showOld;
                    Native.WindowPlacementFlags flags;
                    Native.GetWindowPlacement(WindowHandle, out rOld, out showOld, out flags);
                    if ((flags & Native.WindowPlacementFlags.WPF_RESTORETOMAXIMIZED) == Native.WindowPlacementFlags.WPF_RESTORETOMAXIMIZED) {
                        return (0.0, 0.0, 1.0, 1.0);
                    }
                    else {
                        Rect rMinimized = Native.RECT2Rect(rOld);
                        // IdxMonitor yields a MonitorIndex, which is used here as a position in
                        // the monitor list.
                        DisplayInfo monitorMini = WindowManager.Instance.GetMonitorList()[IdxMonitor];
                        double leftMinimized = (rMinimized.Left - monitorMini.WorkArea.Left) / (monitorMini.WorkArea.Right - monitorMini.WorkArea.Left);
                        double topMinimized = (rMinimized.Top - monitorMini.WorkArea.Top) / (monitorMini.WorkArea.Bottom - monitorMini.WorkArea.Top);
                        double widthMinimized = rMinimized.Width / (monitorMini.WorkArea.Right - monitorMini.WorkArea.Left);
                        double heightMinimized = rMinimized.Height / (monitorMini.WorkArea.Bottom - monitorMini.WorkArea.Top);
                        return (leftMinimized, topMinimized, widthMinimized, heightMinimized);
                    }
                } // Done showstate Minimized
                // A window that is not minimized uses its live rectangle and the same division by
                // work-area width and height.
                Rect rAct = WindowRect;
                DisplayInfo monitorAct = WindowManager.Instance.GetMonitorList()[IdxMonitor];
                double left = (rAct.Left - monitorAct.WorkArea.Left) / (monitorAct.WorkArea.Right - monitorAct.WorkArea.Left);
                double top = (rAct.Top - monitorAct.WorkArea.Top) / (monitorAct.WorkArea.Bottom - monitorAct.WorkArea.Top);
                double width = rAct.Width / (monitorAct.WorkArea.Right - monitorAct.WorkArea.Left);
                double height = rAct.Height / (monitorAct.WorkArea.Bottom - monitorAct.WorkArea.Top);

                return (left, top, width, height);
            }
        }
        /// <summary>
        /// Only the show command from the native placement query is returned; the rectangle and
        /// flags are discarded.
        /// </summary>
        public Native.WindowPlacementState ShowState {
            get {
                if (!IsAlive) throw new InvalidOperationException("WindowWrapper: ShowState requested for closed window " + WindowShortName);
                Native.WindowPlacementState tmpShow;
                Native.RECT tmpRect;
                Native.WindowPlacementFlags tmpFlags;
                Native.GetWindowPlacement(WindowHandle, out tmpRect, out tmpShow, out tmpFlags);

                return tmpShow;
            }
            private set {
                // The value is passed straight to ShowWindow as its command, with no alive check.
                Native.ShowWindow(WindowHandle, (int)value);
            }
        }
        /// <summary>
        /// Gets the nearest monitor handle and matches it against WindowManager's list. A null
        /// manager, a null list or no matching handle all yield 0, so callers that index the list
        /// then use the first monitor.
        /// </summary>
        public int IdxMonitor {
            get {
                if (!IsAlive) throw new InvalidOperationException("WindowWrapper: IdxMonitor requested for closed window " + WindowShortName);
                IntPtr hMonitor = IntPtr.Zero;
                try {
                    hMonitor = Native.MonitorFromWindow(WindowHandle, Native.MONITOR_DEFAULTTONEAREST);
                    // A zero handle is only logged; the lookup below still runs and finds no
                    // match.
                    if (hMonitor == IntPtr.Zero) logger.LogError(className, "IdxMonitor", "Unable to determine Monitor from Window. What to do?");
                }
                catch (Exception ex) {
                    throw new WindowWrapperException("Error at WindowWrapper.IdxMonitor: " + ex.Message);
                }
                return WindowManager.Instance?.GetMonitorList()
                                                ?.Where(m => m.MonitorHandle == hMonitor)
                                                ?.Select(m => m.MonitorIndex)
                                                ?.FirstOrDefault() ?? 0;
            }
        }
        /// <summary>
        /// Uses the same lookup but returns the work area. An unknown monitor gives a zero Rect,
        /// which Resize treats as "nothing saved" for OldMonitorRect.
        /// </summary>
        public Rect MonitorRect {
            get {
                if (!IsAlive) throw new InvalidOperationException("WindowWrapper: MonitorRect requested for closed window " + WindowShortName);
                IntPtr hMonitor = IntPtr.Zero;
                try {
                    hMonitor = Native.MonitorFromWindow(WindowHandle, Native.MONITOR_DEFAULTTONEAREST);
                    if (hMonitor == IntPtr.Zero) logger.LogError(className, "IdxMonitor", "Unable to determine Monitor from Window. What to do?");
                }
                catch (Exception ex) {
                    throw new WindowWrapperException("Error at WindowWrapper.MonitorRect: " + ex.Message);
                }
                return WindowManager.Instance?.GetMonitorList()
                                                ?.Where(m => m.MonitorHandle == hMonitor)
                                                ?.Select(m => m.WorkArea)
                                                ?.FirstOrDefault() ?? new Rect(0, 0, 0, 0);
            }
        }
        /// <summary>
        /// For ApplicationFrameHost windows, the first read triggers WaitForWinRTInit (up to 5 s by
        /// default) and returns the resolved app's PID. The value stays -1 if resolution returned
        /// early for a minimized or cloaked window, and is always -1 for Win32 windows.
        /// </summary>
        public int ActiveProcessID {
            get {
                if (IsWinRT) {
                    if (!IsAlive)
                        logger.LogInformation(className, "ActiveProcessID", "WindowWrapper: ActiveProcessID requested for closed window " + WindowShortName);
                    else if (AppInitDone == WrapperStatus.NotInitialized)
                        WaitForWinRTInit();
                    return m_ActiveProcessId;
                }
                else
                    return -1;
            }
        }
        /// <summary>
        /// Null for Win32 windows and whenever WaitForWinRTInit returned before resolving a
        /// process.
        /// </summary>
        public Process ActiveProcess {
            get {
                if (IsWinRT) {
                    if (!IsAlive) 
                        logger.LogInformation(className, "ActiveProcess", "WindowWrapper: ActiveProcess requested for closed window " + WindowShortName);
                    else if (AppInitDone == WrapperStatus.NotInitialized) 
                        WaitForWinRTInit();
                    return m_ActiveProcess;
                }
                else 
                    return null;
            }
        }
        public string ActiveProcessName {
            get {
                if (IsWinRT) {
                    if (!IsAlive)
                        logger.LogInformation(className, "ActiveProcessName", "WindowWrapper: ActiveProcessName requested for closed window " + WindowShortName);
                    // Unlike ActiveProcessID, this also calls WaitForWinRTInit for a closed
                    // window, which then only marks the wrapper InitFail.
                    if (AppInitDone == WrapperStatus.NotInitialized)
                        WaitForWinRTInit();
                    return m_ActiveProcessName;
                }
                else
                    return null;
            }
        }
        /// <summary>
        /// Filled only when WaitForWinRTInit ends with InitOk; otherwise null.
        /// </summary>
        public string AppUserModeId {
            get {
                if (IsWinRT) {
                    if (!IsAlive)
                        logger.LogInformation(className, "AppUserModeId", "WindowWrapper: ActiveProcessPkgName requested for closed window " + WindowShortName);
                    if (AppInitDone == WrapperStatus.NotInitialized)
                        WaitForWinRTInit();
                    return m_AppUserModeId;
                }
                else
                    return null;
            }
        }
        public Guid VirtualDesktopId {
            get {
                // Queried on every read, with no alive check.
                return Native.VirtualDesktopManager.Instance.GetWindowDesktopId(WindowHandle);
            }
        }


        public uint GetRealProcessIDForApplicationFrameHostWindow() {
            // Starts with the host's own PID, so a window without children returns ProcessID.
            uint retPid = ProcessID;
            // Enumerates child windows and records each child's owning PID.
            Native.EnumChildWindows(
                WindowHandle,
                new Native.EnumWindowsProc((childWindowHandle, childWindowlParam) => {
                    Native.GetWindowThreadProcessId(childWindowHandle, out retPid);
                    // Returning false stops the enumeration at the first child owned by another
                    // process, leaving that PID in retPid. If every child belongs to the host, the
                    // host PID is returned.
                    return retPid == ProcessID ? true : false;
                }),
                IntPtr.Zero);
            return retPid;
        }
        // Windows+"RIGHT ARROW" jsut doesn't work in Win10, 
        // thus, try compensating ClientArea size with DwmWindowAttribute
        public Rect CompensateWindowBorders(Rect curW) {
            // Compares the outer window rectangle with the client rectangle; diff.x is the total
            // horizontal non-client width in pixels.
            Native.POINT diff;
            Native.RECT clientRect;
            Native.GetClientRect(WindowHandle, out clientRect);
            
            Native.RECT sizingRect;
            Native.GetWindowRect(WindowHandle, out sizingRect);

            diff = new Native.POINT {
                x = sizingRect.Right - sizingRect.Left - clientRect.Right,
                y = sizingRect.Bottom - sizingRect.Top - clientRect.Bottom
            };

            // Only frames wider than 2 px in total are compensated. Thinner frames return curW
            // unchanged.
            int borderThick = 2;
            if (diff.x > borderThick) {
                // top-left at (curW.left, curW.top), clock-wise, in px
                int compensate = 8;
                // Grows the target by 8 px on the left, right and bottom while the top stays
                // fixed. Example: (100, 0)-(900, 600) becomes (92, 0)-(908, 608).
                Native.RECT newRect = new Native.RECT {
                    Left = (int)(curW.Left - compensate),
                    Top = (int)curW.Top,
                    Right = (int)(curW.Right + compensate),
                    Bottom = (int)(curW.Bottom + compensate)
                };
                return Native.RECT2Rect(newRect);
            }
            else {
                return curW;
            }
        }

        // Construction
        public WindowWrapper(IntPtr hwnd, bool waitWinRT = false, Process[] procList = null) {
            try {
                WindowHandle = hwnd;
                // The PID comes from the window's owning thread.
                Native.GetWindowThreadProcessId(hwnd, out uint tmpPid);
                ProcessID = tmpPid;
                // When procList is given, the matching entry must be in it, so many wrappers can
                // share one process snapshot. Without procList, the process is looked up by ID.
                Process = (procList == null)
                            ? Process.GetProcessById((int)ProcessID)
                            : procList.FirstOrDefault(pr => pr.Id == ProcessID);
                // Elevated processes are taken as alive without checking HasExited. They are named
                // from Process.ProcessName, and their ProcessFileName stays null.
                IsElevated = Native.IsProcessElevated(tmpPid);
                if (IsElevated) {
                    IsAlive = true;
                }
                else {
                    IsAlive = !Process.HasExited;
                }
                // A dead process returns here with null names, IsWinRT false and Old* members at
                // their type defaults, including OldMonitorIdx 0 rather than -1.
                if (!IsAlive) {
                    logger.LogInformation(className, "WindowWrapper", $"I (hWnd={hwnd}) am DEAD!!!");
                    return;
                }
                ProcessName = IsElevated
                                ? Process.ProcessName.ToLower()
                                : Native.GetProcessName(ProcessID).ToLower();
                ProcessFileName = IsElevated
                                ? null
                                : Native.GetPathToApp(ProcessID).ToLower();
                // Initially, no restorable info
                OldPlacementFrac = (0, 0, 0, 0);
                OldWindowRect = new Rect(0, 0, 0, 0);
                OldMonitorRect = new Rect(0, 0, 0, 0);
                OldMonitorIdx = -1;
                // Elevated windows return before IsWinRT is computed, so they are always handled
                // as Win32 windows.
                if (IsElevated) {
                    return;
                }
                // ProcessName is already lowercased, so the case-insensitive comparison is what
                // makes the match succeed.
                IsWinRT = ProcessName?.Equals("ApplicationFrameHost", StringComparison.InvariantCultureIgnoreCase) ?? false;
                AppInitDone = IsWinRT ? WrapperStatus.NotInitialized : WrapperStatus.NA_Win32;
                // Both operands are evaluated by the non-short-circuit &. When both are true, the
                // 500 ms pause and WaitForWinRTInit block the calling thread.
                if (IsWinRT & waitWinRT) {   // wait several seconds for WinRT to initialize, cost!
                    Task.Delay(500).Wait();
                    logger.LogInformation(className, "WindowWrapper", $"Process(hWnd={hwnd}) is WinRT, waiting for init");
                    WaitForWinRTInit();
                }
            }
            catch (Exception ex) {
                // Construction failures are logged at information level and then rethrown to the
                // caller.
                logger.LogInformation(className, "WindowWrapper", $"Problem initializing WindowWrapper({hwnd}): {ex.Message}", ex);
                throw ex;
            }
        }

        public override string ToString() {
            return WindowShortName;
        }

        public string WindowStylesToString() {
            StringBuilder bld = new StringBuilder();
            // The style is formatted as eight hex digits followed by its flag names. WindowStyleEx
            // throws for a closed window, so this method throws too.
            bld.Append($"Window Style: 0x{System.Convert.ToUInt32(WindowStyle):X8} ({WindowStyle})");
            bld.Append($"\tExtended Window Style: 0x{System.Convert.ToUInt32(WindowStyleEx):X8} ({WindowStyleEx})");
            return bld.ToString();
        }
        /// <summary>
        /// Set innerted status of this window after Evritra.Voice.ActionEngin detected the windows is closed
        /// </summary>
        /// <param name="hWnd"></param>
        public void WindowClosed(IntPtr hWnd) {
            // Any other handle leaves the wrapper unchanged.
            if (hWnd == WindowHandle) {
                IsAlive = false;
                logger.LogInformation(className, "WindowClosed", $"Window ({WindowShortName}) closed");
            }
        }
        /// <returns>Whether restore successfully</returns>
        public bool Restore() {
            // Example: saved (0.25, 0.25, 0.5, 0.5) on a work area at (0, 0) sized 1920x1040 gives
            // Rect(480, 260, 960, 520). The saved monitor is used only while its index is still in
            // range.
            if (! OldPlacementFrac.Equals((0.0, 0.0, 0.0, 0.0))) {  // re-bind rect to monitor
                int monIdx = (OldMonitorIdx >= 0 && WindowManager.Instance.GetMonitorList().Count > OldMonitorIdx) ? OldMonitorIdx : IdxMonitor;
                var monitor = WindowManager.Instance.GetMonitorList()[monIdx];
                double leftNew = monitor.WorkArea.Left + OldPlacementFrac.Item1 * (monitor.WorkArea.Right - monitor.WorkArea.Left);
                double topNew = monitor.WorkArea.Top + OldPlacementFrac.Item2 * (monitor.WorkArea.Bottom - monitor.WorkArea.Top);
                double widthNew = OldPlacementFrac.Item3 * (monitor.WorkArea.Right - monitor.WorkArea.Left);
                double heightNew = OldPlacementFrac.Item4 * (monitor.WorkArea.Bottom - monitor.WorkArea.Top);
                // If this setter throws, the saved state below is not cleared. After a successful
                // call the state is cleared, so a second Restore returns false.
                WindowRect = new Rect(System.Convert.ToInt32(leftNew),
                                        System.Convert.ToInt32(topNew),
                                        System.Convert.ToInt32(widthNew),
                                        System.Convert.ToInt32(heightNew));
                OldPlacementFrac = (0.0, 0.0, 0.0, 0.0);
                OldWindowRect = new Rect(0, 0, 0, 0);
                OldMonitorRect = new Rect(0, 0, 0, 0);
                OldMonitorIdx = -1;

                return true;
            }
            else {
                return false;
            }
        }
        protected internal void Resize(Native.WINDOWPLACEMENT placement, bool restorable = false) {
            if (restorable) {
                // Geometry is captured only when nothing is saved yet, so a chain of restorable
                // resizes restores to the state before the first one. Capture must precede
                // SetWindowPlacement, or the new geometry would be saved instead.
                OldPlacementFrac = OldPlacementFrac.Equals((0.0, 0.0, 0.0, 0.0)) ? PlacementFrac : OldPlacementFrac;
                OldWindowRect = OldWindowRect.Equals(new Rect(0, 0, 0, 0)) ? WindowRect : OldWindowRect;
                OldMonitorRect = OldMonitorRect.Equals(new Rect(0, 0, 0, 0)) ? MonitorRect : OldMonitorRect;
                OldMonitorIdx = OldMonitorIdx == -1 ? IdxMonitor : OldMonitorIdx;
            }
            Native.SetWindowPlacement(WindowHandle, ref placement);
            if (restorable) {
                // Restorable changes are reported to WindowManager; any other resize discards
                // saved geometry through ResetOldRect.
                WindowManager.Instance.OnRecentRestorableWindowManipulation();
            }
            else {
                ResetOldRect();
            }
        }
        public void ResetOldRect() {
            // Saved fractions and rectangle are cleared only when the window is neither minimized
            // nor maximized. OldMonitorRect and OldMonitorIdx are left as they are.
            if (ShowState != Native.WindowPlacementState.Minimize
                && ShowState != Native.WindowPlacementState.ShowMinNoActive
                && ShowState != Native.WindowPlacementState.ShowMinimized
                && ShowState != Native.WindowPlacementState.Maximize
                && ShowState != Native.WindowPlacementState.Maximize) {

                OldPlacementFrac = (0.0, 0.0, 0.0, 0.0);
                OldWindowRect = new Rect(0, 0, 0, 0);
            }
        }
        /// <summary>
        /// Precisely set the pixel-level size of window
        /// </summary>
        /// <param name="winRect">New size of the window, in pixels</param>
        protected internal void ResizeWithWindowRect(Rect winRect) {
            // Changes the window directly, without saving or clearing any Old* state.
            WindowRect = winRect;
        }
        public void Minimize() {
            // Saves geometry as Resize does, but not the monitor index, so Restore falls back to
            // the current monitor. Saving must happen before the show state changes.
            OldPlacementFrac = OldPlacementFrac.Equals((0.0, 0.0, 0.0, 0.0)) ? PlacementFrac : OldPlacementFrac;
            OldWindowRect = OldWindowRect.Equals(new Rect(0, 0, 0, 0)) ? WindowRect : OldWindowRect;
            ShowState = Native.WindowPlacementState.Minimize;
        }
        public void Maximize() {
            // Saves geometry before maximizing, so the pre-maximize rectangle, not the maximized
            // one, is what Restore brings back.
            OldPlacementFrac = OldPlacementFrac.Equals((0.0, 0.0, 0.0, 0.0)) ? PlacementFrac : OldPlacementFrac;
            OldWindowRect = OldWindowRect.Equals(new Rect(0, 0, 0, 0)) ? WindowRect : OldWindowRect;
            ShowState = Native.WindowPlacementState.Maximize;
        }
        public void ShowStateRestoreWrapper() {
            // Changes only the show state; saved Old* geometry stays for a later Restore.
            ShowState = Native.WindowPlacementState.Restore;
        }
        /// <summary>
        /// (1). Get ActiveProcessID for minimized WINRT windows;
        /// (2). setup corr. property m_ActiveProcessID.
        /// As I test, the restore target might change.
        /// </summary>
        /// <returns>True if succeeds, false otherwise</returns>
        public bool QueryAppUserModeId() {
            /* The only information I have got is Process info (which process is hosting minimized ApplicationFrameHost),
                 * and hwnd.
                 * What is the main issue of finding real target process, while the to-find-process is minimized?
                 */
            throw new NotImplementedException("JUST KIDDING I DONT KNOW HOW TO FIND AUMID FOR MINIMIZED WinRT APP!");
        }
        /// <summary>
        /// return within <paramref name="waitMS"/> milliseconds if WrapperStatus is not NotInitialized yet
        /// </summary>
        /// <param name="waitMS">= 5000 by default</param>
        public void WaitForWinRTInit(int waitMS = 5000) {
            // Only an alive ApplicationFrameHost window in NotInitialized state gets past the
            // checks below; each early exit sets or keeps a final status.
            int thrdId = Thread.CurrentThread.ManagedThreadId;
            string desc = $"WindowWrapper.WaitForWinRTInit (threadId={thrdId}) for {{Handle={WindowHandle}, ProcName={ProcessName}}}";
            // Already done job or nothing to be done
            if (! IsWinRT) {
                logger.LogInformation(className, "WaitForWinRTInit", desc + ": Nothing to be done for non-WinRT app");
                AppInitDone = WrapperStatus.NA_Win32;
                return;
            }
            if (!IsAlive) {
                logger.LogInformation(className, "WaitForWinRTInit", desc + ": Nothing to be done for closed window");
                AppInitDone = WrapperStatus.InitFail;
                return;
            }
            if (AppInitDone != WrapperStatus.NotInitialized) {
                logger.LogInformation(className, "WaitForWinRTInit", $"{desc}: Nothing to be done for WinRT app already failed WrapperInit, AppInitDone={AppInitDone}");
                return;
            }
            // Flag indicates this window is minimized to taskbar
            if (WindowStyle.HasFlag(Native.WindowStyle.WS_ICONIC)) {
                logger.LogInformation(className, "WaitForWinRTInit", $"{desc}: Minimized WinRT app with WindowText={WindowText}, nothing to be done");
                AppInitDone = WrapperStatus.NA_WinRT;
                return;
            }
            var res = (uint)0;
            // A nonzero DWMWA_CLOAKED value means the window is cloaked, so it is marked NA_WinRT
            // without a lookup.
            Native.DwmGetWindowAttribute(WindowHandle, Native.DwmWindowAttribute.DWMWA_CLOAKED, out res, sizeof(int));
            if (res != 0) {
                AppInitDone = WrapperStatus.NA_WinRT;
                return;
            }
            m_ActiveProcessId = (int)GetRealProcessIDForApplicationFrameHostWindow();
            m_ActiveProcess = Process.GetProcessById(m_ActiveProcessId);
            m_ActiveProcessName = m_ActiveProcess.ProcessName;
            var iterCnt = 0;
            var sw = Stopwatch.StartNew();
            // Polls without sleeping until the child owner is no longer ApplicationFrameHost or
            // waitMS has elapsed. With the default 5000, a host that never yields another owner
            // ends after about 5 s.
            while (m_ActiveProcessName.Equals("ApplicationFrameHost", StringComparison.InvariantCultureIgnoreCase) && sw.ElapsedMilliseconds <= waitMS) {
                m_ActiveProcessId = (int)GetRealProcessIDForApplicationFrameHostWindow();
                m_ActiveProcess = Process.GetProcessById(m_ActiveProcessId);
                m_ActiveProcessName = m_ActiveProcess.ProcessName;
                iterCnt++;
            }
            sw.Stop();

            // A name still equal to ApplicationFrameHost means failure, and m_ActiveProcessId then
            // holds the host's own PID.
            AppInitDone = m_ActiveProcessName.Equals("ApplicationFrameHost", StringComparison.InvariantCultureIgnoreCase)
                                ? WrapperStatus.InitFail
                                : WrapperStatus.InitOk;
            if (AppInitDone == WrapperStatus.InitOk) {
                // The app user model ID is read only from a resolved app process.
                m_AppUserModeId = Native.GetAppUserModeId(ActiveProcess);
            }
            logger.LogInformation(className, "WaitForWinRTInit", $"{desc} finished after {sw.ElapsedMilliseconds/1000.0} seconds ({iterCnt} iterations), AppInitDone={AppInitDone}");
        }
        #region Private fields and functions
        /// <summary>
        /// Stays -1 until WaitForWinRTInit resolves a process.
        /// </summary>
        private int m_ActiveProcessId = -1;
        private Process m_ActiveProcess;
        private string m_ActiveProcessName;
        private string m_AppUserModeId;
        /// <summary>
        /// Cache that lets WindowShortName still describe the window after it is closed.
        /// </summary>
        private string m_WindowShortName;
        #endregion
    }
}
