using Evritra.Voice.FuzzyMatching;
using Evritra.Voice.Utilities.Collections;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public class LayoutManager
    {
        public enum TryOpenLayoutResult
        {
            Success = 0,
            Fail_MonitorConfigNotMatch,
            Fail_LayoutDataCorrupted,
        }

        public enum TrySaveCurrentLayoutResult
        {
            Success = 0,
            Fail_NoActiveWindow,
        }

        public string Language { get; private set; }

        public Dictionary<string, Layout> LayoutList { get; protected set; }

        /// <summary>
        /// Identifies whether the system is allowed to automatically apply the last active layout on monitor re-plug.
        /// Client applications can use this property to turn on/off such a capability.
        /// </summary>
        public bool AutoRestoreLayoutOnMonitorReplug { get; set; }

        public event EventHandler MonitorReplugChanged;

        #region Singleton

        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<LayoutManager>();

        private static string className = "LayoutManager";

        private static readonly Lazy<LayoutManager> lazyInstance = new Lazy<LayoutManager>(() => new LayoutManager());

        private string layoutFilename = ConfigurationFileManager.Instance.CreatePathname("layouts.json", ConfigurationFileManager.WindowManagementFolders.Layouts);

        public static LayoutManager Instance => lazyInstance.Value;

        /// <summary>
        /// Holds a per-connect configuration for multi screen cases.
        /// </summary>
        private readonly LRUCache<string, LayoutReplug> layoutReplugData = new LRUCache<string, LayoutReplug>(100);

        #endregion Singleton

        #region fields for layout file loading
        private List<AppConfig> curAppConfigs;

        private EventHandler<IntPtr>[] handlerRefs;

        private System.Threading.Timer[] handlerTimers;

        private List<WindowWrapper>[] openedWins;

        private int appLeft;

        private HashSet<IntPtr> hMatched;

        private List<WindowWrapper>[] hIncomplete;

        private bool layoutIterDone;

        private const int APP_HANDLER_TIMEOUT = 10000;

        private const int TIMER_DUE_TIME = 2000;

        private const int SW_SHOWNORMAL = 1;

        #endregion

        #region fields for monitor replug restore
        private LayoutReplug curLayoutReplug = new LayoutReplug();

        private List<string> processIgnoreList;

        private readonly string[] defaultProcessIgnoreList = {"textinputhost", "idle", "startmenuexperiencehost"};

        #endregion

        #region CTOR

        private LayoutManager()
        {
            logger.LogInformation($"{className}", @"LayoutManager", @"LayoutManager private constructor");
            Language = null;
        }

        /// <summary>
        /// Should be called before user can do anything with Layout manager.
        /// </summary>
        /// <param name="language">The language that is set in Preferences.</param>
        public void Initialize(string language, string layoutFilename, IEnumerable<string> processIgnoreList = null)
        {
            Language = language;
            this.LayoutList = new Dictionary<string, Layout>();
            this.layoutFilename = string.IsNullOrEmpty(layoutFilename) ? this.layoutFilename : ConfigurationFileManager.Instance.CreatePathname(layoutFilename, ConfigurationFileManager.WindowManagementFolders.Layouts);
            ClearIngorableProcesses();
            if (null != processIgnoreList)
                AddIgnorableProcesses(processIgnoreList);
            if (File.Exists(this.layoutFilename))
            {
                LoadLayouts();
            }
            else
            {
                logger.LogWarning($"{className}", @"Initialize", $"'{this.layoutFilename}' not exist, make default layouts");
            }

            WindowManager.Instance.MonitorUpdatedEvent -= OnMonitorUpdateEvent;
            WindowManager.Instance.MonitorUpdatedEvent += OnMonitorUpdateEvent;
            if (WindowManager.Instance.GetMonitorList().Count() > 1)
            {
                UpdateLayoutReplug();
                RegisterEventHandlers();
            }
        }

        private void RegisterEventHandlers()
        {
            UnregisterEventHandlers();
            WindowManager.Instance.ForegroundWindowChanged += OnWindowEvent;
            WindowManager.Instance.ForegroundWindowSizeMoveStarted += OnWindowEvent;
            WindowManager.Instance.ForegroundWindowSizeMoveEnded += OnWindowEvent;
            WindowManager.Instance.NewWindowOpened += OnWindowEvent;
            WindowManager.Instance.WindowDestroyed += OnWindowEvent;
        }

        private void UnregisterEventHandlers()
        {
            WindowManager.Instance.ForegroundWindowChanged -= OnWindowEvent;
            WindowManager.Instance.ForegroundWindowSizeMoveStarted -= OnWindowEvent;
            WindowManager.Instance.ForegroundWindowSizeMoveEnded -= OnWindowEvent;
            WindowManager.Instance.NewWindowOpened -= OnWindowEvent;
            WindowManager.Instance.WindowDestroyed -= OnWindowEvent;
        }

        private void OnWindowEvent(object sender, IntPtr foregroundHwnd) { UpdateLayoutReplug(); }
        private void OnWindowEvent(object sender, WindowWrapper destroyedWindowWrapper) { UpdateLayoutReplug(); }

        private void OnMonitorUpdateEvent(object sender, bool monitorUpdated)
        {
            // Key of the monitor set that was current before this event; curLayoutReplug still
            // holds the previous DisplayInfos here.
            var curKey = GenerateMonitorSetKey(curLayoutReplug.DisplayInfos);
            var newKey = GenerateMonitorSetKey(WindowManager.Instance.GetMonitorList());

            // Same set of monitors (for example a resolution or DPI change) keeps the current
            // snapshot; it is just refreshed.
            if (curKey == newKey)
            {
                UpdateLayoutReplug();
                return;
            }

            // Stores the snapshot under the old monitor set's key before it is replaced, so it can
            // be restored when that set comes back.
            SaveLayoutReplug();

            // Snapshots and window tracking only run with more than one monitor; with a single
            // monitor the window events are unsubscribed.
            if (WindowManager.Instance.GetMonitorList().Count() > 1)
            {
                var key = GenerateMonitorSetKey(WindowManager.Instance.GetMonitorList());
                if (layoutReplugData.TryGetValue(key, out LayoutReplug replugFound))
                {
                    MonitorReplugChanged?.Invoke(this, new EventArgs());
                }
                WindowManager.Instance.OnRecentReplug();
                if (AutoRestoreLayoutOnMonitorReplug)
                {
                    LoadLayoutReplug();
                }
                // Takes a fresh snapshot for the new monitor set after any restore, so it reflects
                // the restored positions.
                UpdateLayoutReplug();
                // RegisterEventHandlers drops the earlier subscriptions first, so repeated changes
                // between multi-monitor sets attach OnWindowEvent once.
                RegisterEventHandlers();
            }
            else
            {
                UnregisterEventHandlers();
            }
        }

        public void AddIgnorableProcesses(IEnumerable<string> processes)
        {
            if (processIgnoreList == null) //just in case
                ClearIngorableProcesses();
            processIgnoreList.AddRange(processes);
        }

        public void ClearIngorableProcesses() { processIgnoreList = new List<string>(defaultProcessIgnoreList); }

        private bool IsProcessIgnored(string processName)
        {
            if (processIgnoreList == null) //just in case
                ClearIngorableProcesses();

            try
            {
                return processIgnoreList.Contains(processName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Key is the sorted device IDs joined by "||", so monitor order does not matter: IDs B and
        /// A give "A||B".
        /// </summary>
        private string GenerateMonitorSetKey(List<DisplayInfo> DisplayInfos)
        {
            return String.Join("||", DisplayInfos.Select(x => (x.MonitorDeviceID)).OrderBy(x => x));
        }

        public MonitorConfig GenerateCurrentMonitorConfig()
        {
            int x = Native.GetSystemMetrics(Convert.ToInt32(Native.SystemMetrics.SM_XVIRTUALSCREEN));
            int y = Native.GetSystemMetrics(Convert.ToInt32(Native.SystemMetrics.SM_YVIRTUALSCREEN));
            int cxList = Native.GetSystemMetrics(Convert.ToInt32(Native.SystemMetrics.SM_CXVIRTUALSCREEN));
            int cyList = Native.GetSystemMetrics(Convert.ToInt32(Native.SystemMetrics.SM_CYVIRTUALSCREEN));
            int numMonitors = WindowManager.Instance.GetMonitorList().Count;
            var mcList = new ReadOnlyCollection<DisplayInfo>(WindowManager.Instance.GetMonitorList());
            return new MonitorConfig(numMonitors, cxList, cyList, x, y, mcList);
        }

        private void SaveLayoutReplug()
        {
            // Only multi-monitor snapshots are kept; the current snapshot is always replaced
            // afterwards.
            if (curLayoutReplug.DisplayInfos.Count > 1)
            {
                try
                {
                    string key = GenerateMonitorSetKey(curLayoutReplug.DisplayInfos);
                    // The LRU cache keeps at most 100 monitor sets; an existing key is overwritten
                    // with the newest snapshot.
                    layoutReplugData[key] = curLayoutReplug;
                }
                catch (Exception e)
                {
                    logger.LogError($"{className}", @"SaveLayoutReplug", @"Error in saving layoutsReplug: " + e.Message);
                }
            }

            curLayoutReplug = new LayoutReplug();
        }
        private void UpdateLayoutReplug()
        {
            // Window list is taken in z-order so that restoring in list order keeps relative
            // stacking.
            List<IntPtr> orderedHWndList = WindowManager.Instance.GetAllReleventWindowsInZOrder();
            curLayoutReplug.HWndWCList = new List<KeyValuePair<IntPtr, WindowConfig>>();
            foreach (IntPtr hWnd in orderedHWndList)
            {
                // A window that fails to convert is skipped so one bad handle does not drop the
                // whole snapshot.
                try { curLayoutReplug.HWndWCList.Add(GenerateHWndWCPair(hWnd)); } catch { };
            }
            curLayoutReplug.DisplayInfos = WindowManager.Instance.GetMonitorList();
        }

        private KeyValuePair<IntPtr, WindowConfig> GenerateHWndWCPair(IntPtr hWnd)
        {
            try
            {
                WindowWrapper wrapper = WindowManager.Instance.GetWindow(hWnd);
                // A handle with no wrapper still gets an entry, with an empty process, a zero rect
                // and 96 DPI, so the list stays aligned with the z-order.
                if (wrapper == null)
                {
                    return new KeyValuePair<IntPtr, WindowConfig>(hWnd,
                        new WindowConfig(false,
                            "",
                            "",
                            false,
                            new WC_MonitorInfo()
                            {
                                IsMaximized = false,
                                IsMinimized = false,
                                PlacementFrac = (0, 0, 0, 0),
                                WindowRect = new Rect(0, 0, 0, 0),
                                WindowPlacement = new Native.WINDOWPLACEMENT(),
                                MonitorRect = new Rect(0, 0, 0, 0),
                                IdxMonitor = 0,
                                NumMonitors = 1,
                                XDpi = 96u,
                                YDpi = 96u
                            },
                            Guid.Empty));
                }

                bool isInvalid = wrapper == null;
                string processName = wrapper.ProcessName;
                // WinRT apps are identified by their AppUserModelId rather than an executable
                // path.
                string processFFName = wrapper.IsWinRT ? wrapper.AppUserModeId : wrapper.ProcessFileName;
                bool isWinRT = wrapper.IsWinRT;

                var windowMonitorInfo = new WC_MonitorInfo()
                {
                    IsMaximized = wrapper.ShowState == Native.WindowPlacementState.Maximize,
                    IsMinimized = wrapper.ShowState == Native.WindowPlacementState.Minimize ||
                        wrapper.ShowState == Native.WindowPlacementState.ShowMinimized,
                    PlacementFrac = wrapper.PlacementFrac,
                    WindowRect = wrapper.WindowRect,
                    WindowPlacement = wrapper.WindowPlacement,
                    MonitorRect = wrapper.MonitorRect,
                    IdxMonitor = wrapper.IdxMonitor,
                    NumMonitors = WindowManager.Instance.GetMonitorList().Count,
                    XDpi = WindowManager.Instance.GetMonitorList()[wrapper.IdxMonitor].XDpi,
                    YDpi = WindowManager.Instance.GetMonitorList()[wrapper.IdxMonitor].YDpi
                };

                var windowConfig = new WindowConfig(isInvalid, processName, processFFName, isWinRT, windowMonitorInfo, new WC_OptInfo()
                {
                    WindowText = wrapper.WindowText,
                    WindowClassName = wrapper.WindowClassName,
                    MainWindowTitle = wrapper.MainWindowTitle,
                    WindowStyle = wrapper.WindowStyle,
                    WindowStyleEx = wrapper.WindowStyleEx
                }, wrapper.VirtualDesktopId);
                return new KeyValuePair<IntPtr, WindowConfig>(hWnd, windowConfig);
            }
            catch (Exception e)
            {
                logger.LogError(@"LayoutManager", @"GenerateHWndWCPair", @"Failed for {0}", e.Message);
                throw;
            }
        }

        #endregion CTOR

        /// <summary>
        /// Method to load the Layouts from the local Store.
        /// </summary>
        private void LoadLayouts()
        {
            try
            {
                var data = File.ReadAllText(layoutFilename);
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }
                // On success the whole dictionary is replaced; when the file is empty or
                // unreadable the empty dictionary from Initialize is kept.
                LayoutList = JsonConvert.DeserializeObject<Dictionary<string, Layout>>(data);
            }
            catch (Exception e)
            {
                logger.LogError(className, @"LoadLayouts", @"Error loading layouts: " + e.Message);
            }
        }

        /// <summary>
        /// Method to save the Layouts in the local Store.
        /// </summary>
        private void SaveLayouts()
        {
            try
            {
                string data = JsonConvert.SerializeObject(LayoutList, Formatting.Indented);
                File.WriteAllText(layoutFilename, data);
            }
            catch (Exception e)
            {
                logger.LogError(className, @"SaveLayouts", @"Error in saving layouts: " + e.Message);
            }
        }

        /// <summary>
        /// Computes the placement fractions of the given frac rect on the given monitor after
        /// widening it by a fixed compensation on the left, right and bottom edges.
        /// </summary>
        /// <param name="placementFrac"></param>
        /// <returns></returns>
        private (double, double, double, double) MakeSnapFracRectWithCompensation((double, double, double, double) placementFrac, int idxMonitor = 0)
        {
            var windowMonitorInfo = new WC_MonitorInfo()
            {
                IsMaximized = false,
                PlacementFrac = placementFrac,
                IdxMonitor = idxMonitor,
                NumMonitors = WindowManager.Instance.GetMonitorList().Count
            };
            // Throwaway config used only to turn the fractions back into a real rect on the chosen
            // monitor.
            var windowConfig = new WindowConfig(true, null, null, true, windowMonitorInfo, Guid.Empty);
            Rect windowRectOrig = windowConfig.GetRealRect();
            // Grows the rect by 8 px left, right and bottom, not top. Example: work area 1920
            // wide, rect 0..960 becomes -8..968, giving l ≈ -0.0042 and w ≈ 0.5083.
            int selfCompensation = 8;
            Rect windowRectCompensated = Native.RECT2Rect(new Native.RECT()
            {
                Left = (int)(windowRectOrig.Left - selfCompensation),
                Top = (int)(windowRectOrig.Top),
                Right = (int)(windowRectOrig.Right + selfCompensation),
                Bottom = (int)(windowRectOrig.Bottom + selfCompensation)
            });
            DisplayInfo mi = WindowManager.Instance.GetMonitorList()[idxMonitor];
            double l = (windowRectCompensated.Left - mi.WorkArea.Left) /
                (mi.WorkArea.Right - mi.WorkArea.Left);
            double t = (windowRectCompensated.Top - mi.WorkArea.Top) /
                (mi.WorkArea.Bottom - mi.WorkArea.Top);
            double w = (windowRectCompensated.Width) /
                (mi.WorkArea.Right - mi.WorkArea.Left);
            double h = (windowRectCompensated.Height) /
                (mi.WorkArea.Bottom - mi.WorkArea.Top);
            return (l, t, w, h);
        }

        /// <summary>
        /// Groups windows by their (process name, process id): every group window starts its own group,
        /// and a popup window is added to the group of its process when that group is unambiguous.
        /// </summary>
        /// <param name="winList"></param>
        /// <returns></returns>
        public List<List<WindowWrapper>> GroupWindows(List<WindowWrapper> winList)
        {
            List<List<WindowWrapper>> winGroups = new List<List<WindowWrapper>>();

            // Maps (process, pid) to the indexes of groups owned by that process; more than one
            // index means a popup's owner is ambiguous.
            Dictionary<(string, uint), List<int>> lookupHelp = new Dictionary<(string, uint), List<int>>();
            for (int i = 0; i < winList.Count; i++)
            {
                var w = winList[i];
                // For WinRT windows the active hosted process is used, so windows of different UWP
                // apps sharing one frame host are not lumped together.
                string process = w.IsWinRT ? w.ActiveProcessName : w.ProcessName;
                uint pid = w.IsWinRT ? (uint)w.ActiveProcessID : w.ProcessID;
                if (w.Is_GROUPwin) //it's a proper window. 
                {
                    // Every group window starts a new group, so a process with two main windows
                    // gets two groups.
                    winGroups.Add(new List<WindowWrapper>() { w });
                    if (!lookupHelp.ContainsKey((process, pid))) { lookupHelp[(process, pid)] = new List<int>(); }
                    lookupHelp[(process, pid)].Add(winGroups.Count - 1);
                }
            }
            for (int i = 0; i < winList.Count; i++)
            {
                var w = winList[i];
                string process = w.IsWinRT ? w.ActiveProcessName : w.ProcessName;
                uint pid = w.IsWinRT ? (uint)w.ActiveProcessID : w.ProcessID;
                if (w.Is_Popup && !w.Is_GROUPwin) // relevant popup found
                {
                    // A popup joins a group only when its process owns exactly one group;
                    // otherwise, or with no group at all, it is dropped.
                    if (lookupHelp.ContainsKey((process, pid)) && lookupHelp[(process, pid)].Count <= 1) // unambiguous
                    {
                        winGroups[lookupHelp[(process, pid)][0]].Add(w);
                    }
                }
            }

            return winGroups;
        }

        /// <summary>
        /// On a match the chosen group is removed from windowGroups, so a later app in the same
        /// layout cannot claim the same windows.
        /// </summary>
        public bool AppAlreadyExist(AppConfig app, ref List<List<WindowWrapper>> windowGroups, out List<WindowWrapper> winGroup) //used as bool exists, out winGroup
        {
            int importantMatchIndex = BestOpenAppMatch(app, windowGroups);
            if (importantMatchIndex < 0)
            {
                winGroup = null;
                return false;
            }
            winGroup = windowGroups[importantMatchIndex];
            windowGroups.RemoveAt(importantMatchIndex);
            return true;
        }
        /// <summary>
        /// Consider a situation when an app has multiple similar windows opened that are possible matches for a new app launch.
        /// Using this function we tryto determine and return the index of the most similar match amongst the possibilities.
        /// </summary>
        /// <param name="app"> The new app against which we need to check for matches </param>
        /// <param name="windowGroups"> List of all existing apps opened on the machine </param>
        /// <returns></returns>
        private int BestOpenAppMatch(AppConfig app, List<List<WindowWrapper>> windowGroups)
        {
            // Entries are (score, |saved window count − group size|, group index); only groups
            // whose first window's process name matches exactly are candidates.
            var possibleMatches = new LinkedList<(double Score, int CountDiff, int GroupIdx)>();
            double maxScore = 0;
            int minCountDiff = int.MaxValue;
            for (int i = 0; i < windowGroups.Count; i++)
            {
                var current = windowGroups[i];
                if (current[0].ProcessName.Equals(app.ProcessName, StringComparison.InvariantCulture))
                {
                    var score = WindowScore(current[0], app.WinConfigs[0]);
                    maxScore = score.Score > maxScore ? score.Score : maxScore;
                    var countDiff = Math.Abs(app.WinConfigs.Count - current.Count);
                    minCountDiff = countDiff < minCountDiff ? countDiff : minCountDiff;
                    possibleMatches.AddLast((score.Score, countDiff, i));
                }
            }

            //we couldn't find ain match, a new window is needed
            if (possibleMatches.Count == 0) { return -1; }
            if (possibleMatches.Count == 1) { return possibleMatches.First.Value.GroupIdx; }

            //weed out matches based on score
            var cur = possibleMatches.First;
            while (cur != null)
            {
                var nxt = cur.Next;
                // First pass compares whole-number scores only, so groups differing just in the
                // fuzzy fraction survive. Example: maxScore 2.7 keeps 2.1 and drops 1.9.
                if (Math.Truncate(cur.Value.Score) < Math.Truncate(maxScore))
                {
                    possibleMatches.Remove(cur);
                }
                cur = nxt;
            }

            //out of all possible matches we have found, there is only one match, return it
            if (possibleMatches.Count == 1) { return possibleMatches.First.Value.GroupIdx; }

            //weed out matches based on match count
            minCountDiff = possibleMatches.Min(m => m.CountDiff);
            cur = possibleMatches.First;
            while (cur != null)
            {
                var nxt = cur.Next;
                // Second pass keeps groups whose window count differs least from the saved app.
                if (cur.Value.CountDiff > minCountDiff)
                {
                    possibleMatches.Remove(cur);
                }
                cur = nxt;
            }

            //out of all possible matches we have found, there is only one match, return it
            if (possibleMatches.Count == 1) { return possibleMatches.First.Value.GroupIdx; }

            //weed out matches based on score again
            maxScore = possibleMatches.Max(m => m.Score);
            cur = possibleMatches.First;
            while (cur != null)
            {
                var nxt = cur.Next;
                // Last pass keeps the best exact score among the survivors, so First is never
                // null here.
                if (cur.Value.Score < maxScore)
                {
                    possibleMatches.Remove(cur);
                }
                cur = nxt;
            }
            return possibleMatches.First.Value.GroupIdx;
        }

        private struct WinMatchResult
        {
            public bool WindowClassNameMatch;
            public bool WindowTextMatch;
            public bool WindowStyleMatch;
            public double WindowTextFuzzyMatch;
            /// <summary>
            /// Three exact tests give 0 to 3, plus a fuzzy title ratio from 0 to 1, so the score
            /// ranges from 0 to 4.
            /// </summary>
            public double Score => (WindowClassNameMatch ? 1 : 0)
                + (WindowTextMatch ? 1 : 0)
                + (WindowStyleMatch ? 1 : 0)
                + WindowTextFuzzyMatch;
        }

        private WinMatchResult WindowScore(WindowWrapper w, WindowConfig wc)
        {
            bool classNameMatch = w.WindowClassName.Equals(wc.OptInfo.WindowClassName, StringComparison.InvariantCulture);
            bool windowTextMatch = w.WindowText.Equals(wc.OptInfo.WindowText, StringComparison.InvariantCulture);
            bool windowStyleMatch = WindowStyleMatch(w.WindowStyle, wc.OptInfo.WindowStyle);
            double windowTextFuzzyMatch = FuzzyCompare.Ratio(w.WindowText, wc.OptInfo.WindowText,
                RatioMethod.TokenSortRatio, true).Ratio / 100.0;
            return new WinMatchResult
            {
                WindowClassNameMatch = classNameMatch,
                WindowTextMatch = windowTextMatch,
                WindowStyleMatch = windowStyleMatch,
                WindowTextFuzzyMatch = windowTextFuzzyMatch,
            };
        }

        public List<WindowWrapper> ResizeExistingApp(AppConfig app, List<WindowWrapper> winGroup, bool anyMatch = false)
        {
            var information = $"WindowMgmt.ResizeExistingApp for {app.AppConfigTitle}";
            var matchResults = MatchWindows(app, winGroup, anyMatch);
            if (matchResults == null)
            {
                logger.LogInformation($"{className}", @"WindowScore", $"{information}: No windows were resized for existing app");
                return null;
            }
            foreach (var match in matchResults)
            {
                WindowManager.Instance.ResizeOrMaxWindow(match.Key, match.Value, WindowManager.ResizeWindowPurpose.LoadLayout);
            }
            logger.LogInformation($"{className}", @"WindowScore", $"{information}: {matchResults.Count} windows resized for existing app");
            return matchResults.Keys.ToList();
        }

        private Dictionary<WindowWrapper, WindowConfig> MatchWindows(AppConfig app, List<WindowWrapper> windows, bool anyMatch = false)
        {
            // Returns null, not empty, for an app with no saved windows; callers treat null as
            // "launch the app".
            if (app.WinConfigs.Count == 0) { return null; } //shouldn't be there in the first place

            var resizedWindows = new Dictionary<WindowWrapper, WindowConfig>();

            // A concise app describes one window and takes the first candidate without scoring, as
            // long as it is a group window.
            if (app.IsConcise && windows[0].Is_GROUPwin)
            {
                logger.LogInformation($"{className}", @"MatchWindows", "matching concise window description=" + app.WinConfigs[0]
                    .ToString() + " with Window=" + windows[0].WindowShortName);
                resizedWindows[windows[0]] = app.WinConfigs[0];
                return resizedWindows;
            }

            //Incomplete match hierarchy => Classname, WindowStyle
            var incompleteMatches = new Dictionary<WindowConfig, List<WindowWrapper>>();

            foreach (WindowConfig wc in app.WinConfigs) // For each windowConfigs we need to launch
            {
                bool foundMatch = false;
                List<WindowWrapper> matchedWindowsBasic = new List<WindowWrapper>();  // To hold the incomplete matches for the current window config

                // Iterate over all the already open apps to find a suitable match
                for (int j = 0; j < windows.Count; j++)
                {
                    WindowWrapper w = windows[j];
                    if (resizedWindows.ContainsKey(w)) { continue; }       //already taken care of

                    WinMatchResult score = WindowScore(w, wc);

                    // In relaxed mode any nonzero score counts as a match, even just a partial
                    // title ratio.
                    if (anyMatch && score.Score > 0)
                    {
                        resizedWindows[w] = wc;
                        foundMatch = true;
                        break;
                    }

                    // Above 2 needs at least two exact tests plus some title similarity, or all
                    // three exact tests.
                    if (score.Score > 2)
                    {
                        resizedWindows[w] = wc;
                        foundMatch = true;
                        break;
                    }
                    //add to incomplete matches list
                    else if (score.WindowClassNameMatch && score.WindowStyleMatch)
                    {
                        matchedWindowsBasic.Add(w);
                    }
                }
                if (!foundMatch && matchedWindowsBasic.Count > 0)
                {
                    // Fallbacks are recorded only for configs that got no strong match.
                    incompleteMatches[wc] = matchedWindowsBasic;
                }
            }

            foreach (KeyValuePair<WindowConfig, List<WindowWrapper>> incomplete in incompleteMatches)
            {
                var winConfig = incomplete.Key;
                var matchedWindows = incomplete.Value;
                for (int i = 0; i < matchedWindows.Count; i++)
                {
                    // Each fallback config takes the first of its candidates that no earlier
                    // config has already claimed.
                    if (!resizedWindows.ContainsKey(matchedWindows[i]))
                    {
                        var w = matchedWindows[i];
                        resizedWindows[w] = winConfig; //note no score
                        break;
                    }
                }
            }

            return resizedWindows;
        }

        private bool WindowStyleMatch(Native.WindowStyle ws, Native.WindowStyle toMatch)
        {
            // WS_MINIMIZEBOX is listed twice; it is just tested again. Only these style bits must
            // agree; the others are ignored.
            Native.WindowStyle[] testedFlags = {
                Native.WindowStyle.WS_CAPTION, Native.WindowStyle.WS_CHILD,
                Native.WindowStyle.WS_MINIMIZEBOX, Native.WindowStyle.WS_MINIMIZEBOX, Native.WindowStyle.WS_POPUP,
                Native.WindowStyle.WS_MAXIMIZEBOX
            };
            foreach (var flag in testedFlags)
            {
                if (ws.HasFlag(flag) != toMatch.HasFlag(flag)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// A handler that gets called every tmie a new window is opened. Checks if the new window
        /// is the one it is waiting for, in that case launches the required windows
        /// </summary>
        /// <param name="sender"> The event source </param>
        /// <param name="newWindowhandle"> Handle to the new window just open </param>
        /// <param name="appIdx"> Index of the AppConfig the handler is waiting for </param>
        private void NewWindowOpenedHandler(Object sender, IntPtr newWindowhandle, int appIdx)
        {
            if (appIdx < 0)
            {
                logger.LogInformation($"{className}", @"NewWindowOpenedHandler", $" appIdx={appIdx} < 0. Igoring!");
                return;
            }
            try
            {
                logger.LogInformation($"{className}", @"NewWindowOpenedHandler", $" CurAppConfigs[{appIdx}] has {curAppConfigs[appIdx].WinConfigs.Count} winConfigs");
                // A handle already placed for any app is ignored, since NewWindowOpened can fire
                // for it again or for another app's handler.
                if (hMatched.Contains(newWindowhandle))
                {
                    logger.LogInformation($"{className}", @"NewWindowOpenedHandler", @" handler already matched, ignoring");
                    return;
                }

                WindowWrapper curWindow = WindowManager.Instance.GetWindow(newWindowhandle);
                if (curWindow == null)
                {
                    return;
                }

                // Validate a couple things about the apps
                bool inputWinRT = curAppConfigs[appIdx].IsWinRT;
                // Win32 windows must match both process name and executable path; WinRT windows
                // must match the AppUserModelId. A Win32 window checked against a WinRT config, or
                // the reverse, passes both tests.
                bool win32Mismatch = !inputWinRT && !curWindow.IsWinRT && (curWindow.ProcessName != curAppConfigs[appIdx].ProcessName ||
                        curWindow.ProcessFileName != curAppConfigs[appIdx].LaunchParams.ExecStr);
                bool winRTMismatch = inputWinRT && curWindow.IsWinRT &&
                        curWindow.AppUserModeId != curAppConfigs[appIdx].LaunchParams.ExecStr;
                if (win32Mismatch | winRTMismatch)
                {
                    logger.LogInformation(
                        $"{className}", @"NewWindowOpenedHandler", @" NOT MY PROB, Looking for " + curAppConfigs[appIdx].AppConfigTitle +
                        ", got " + curWindow.ProcessName + " | " + curWindow.ProcessFileName + " | " +
                        (curWindow.IsWinRT ? curWindow.AppUserModeId : ""));
                    return;
                }
                else if (curAppConfigs[appIdx].IsConcise && curWindow.Is_GROUPwin)
                {
                    // Resize and remove the first window config
                    WindowManager.Instance.ResizeOrMaxWindow(curWindow, curAppConfigs[appIdx].WinConfigs[0], WindowManager.ResizeWindowPurpose.LoadLayout);
                    // Removing the placed config makes the count check below see the app as done.
                    curAppConfigs[appIdx].WinConfigs.RemoveAt(0);

                    // Unsubscribe the handler and dispose its timer, we are done here
                    WindowManager.Instance.NewWindowOpened -= handlerRefs[appIdx];
                    handlerTimers[appIdx].Dispose();
                    logger.LogInformation($"{className}", @"NewWindowOpenedHandler", @" Disposed handlers and timers");
                    openedWins[appIdx].Add(curWindow);
                    hMatched.Add(newWindowhandle);
                }
                else
                {
                    var curWindowList = new List<WindowWrapper>() { curWindow };
                    DoMatching(curWindowList, appIdx);
                }

                // WindowConfig is empty, means we matched all of them. We can do some cleanup
                if (curAppConfigs[appIdx].WinConfigs.Count == 0)
                {
                    logger.LogInformation($"{className}", @"NewWindowOpenedHandler", " " + curAppConfigs[appIdx].AppConfigTitle + " done opening!");
                    WindowManager.Instance.NewWindowOpened -= handlerRefs[appIdx];
                    handlerTimers[appIdx].Dispose();
                    appLeft--;
                }
            }
            catch (NullReferenceException e)
            {
                logger.LogWarning($"{className}", @"NewWindowOpenedHandler", @" Caught NullReferenceException " + e.Message + ".");
                return;
            }
            catch (Exception e)
            {
                logger.LogWarning($"{className}", @"NewWindowOpenedHandler", @" Caught exception " + e.Message);
                return;
            }

            DoZOrdering();
        }

        /// <summary>
        /// Called when the Handle responsible for processing and arranging new windows expires on its selke
        /// This may be due to not finding any match or we might have received minimal matchon which we do
        /// not want to actually do the bringing forward and z-ordering
        /// </summary>
        /// <param name="appIdx"> Index of the handler </param>
        private void AppTimeoutHandler(int appIdx)
        {
            AppConfig app = curAppConfigs[appIdx];
            logger.LogInformation($"{className}", @"AppTimeoutHandler", $"WindowMgmt({DateTime.Now:0:h:mm:ss.fff})(appIdx={appIdx}): AppConfigHandler expired for {app.AppConfigTitle} after {APP_HANDLER_TIMEOUT / 1000} seconds, with {app.WinConfigs.Count} windows left ({app.Groups?.Count} group windows, {app.Popups?.Count} popup windows)");
            handlerTimers[appIdx].Dispose();
            WindowManager.Instance.NewWindowOpened -= handlerRefs[appIdx];
            // Windows that opened but did not match strongly get one relaxed matching attempt
            // before the app is given up.
            if (hIncomplete[appIdx].Count > 0)
            {
                logger.LogInformation($"{className}", @"AppTimeoutHandler", $"WindowMgmt(appIdx={appIdx}): Attempt to resize Incomplete window matches for {app.AppConfigTitle}");
                DoMatching(hIncomplete[appIdx], appIdx, true);
            }
            // Counted as finished whether or not windows were placed, so DoZOrdering can still
            // run.
            appLeft--;
            DoZOrdering();
        }

        /// <summary>
        /// Used for handling the matching of a new window with our requirement specifications
        /// IF a match exists we resize the window in question to its appropriate properties. If a window is incomplete match (no reasonable match exists)
        /// we add the window to the list open matches
        /// </summary>
        /// <param name="candidates"> List of candidate windows that are the possible matches </param>
        /// <param name="appIdx"> The index of the AppConfig against which we wish to compare against </param>
        /// <param name="anyMatch"> Whether we wish to forcefully resize a window when no reasonable match exists </param>
        private void DoMatching(List<WindowWrapper> candidates, int appIdx, bool anyMatch = false)
        {
            string information = !anyMatch
                ? $"WindowMgmt.DoMatching(appIdx={appIdx})"
                : $"WindowMgmt.DoMatching relaxed(appIdx={appIdx})";
            if (appIdx < 0)
            {
                logger.LogError($"{className}", @"DoMatching", $"{information} called with appIdx={appIdx}, abort!");
                return;
            }
            if (candidates.Count == 0)
            {
                logger.LogError($"{className}", @"DoMatching", $"{information} called with 0 candidate windows, abort!");
                return;
            }

            if (candidates.Count > 0)
            {
                // Goes backwards so RemoveAt does not skip the next candidate.
                for (int j = candidates.Count - 1; j >= 0; j--)
                {
                    if (hMatched.Contains(candidates[j].WindowHandle) || !candidates[j].IsAlive)
                    {
                        candidates.RemoveAt(j);
                    }
                }
            }
            if (candidates.Count == 0)
            {
                logger.LogDebug($"{className}", @"DoMatching", @"All candidate windows already matched or dead. Nothing else to do.");
                return;
            }

            // The strict path is meant for exactly one new window; the relaxed path may take the
            // whole incomplete list.
            if (!anyMatch && candidates.Count > 1)
            {
                logger.LogError($"{className}", @"DoMatching", $"{information} called with anyMatch=false, but candidates.Count={candidates.Count} (>1), abort!");
                return;
            }

            var matchedWindows = MatchWindows(curAppConfigs[appIdx], candidates, anyMatch);
            if (matchedWindows == null)
            {
                logger.LogWarning($"{className}", @"DoMatching", $"{information}: MatchWindows returned null, nothing to match in appConfig {curAppConfigs[appIdx].AppConfigTitle}");
                return;
            }
            if (matchedWindows.Count == 0)
            {
                // Only a single strict candidate is stored as incomplete, to be retried when the
                // app times out.
                if (candidates.Count == 1 && !anyMatch)
                {
                    var w = candidates[0];
                    logger.LogInformation($"{className}", @"DoMatching", $"{information}: {w.WindowShortName} with WindowStyle={w.WindowStyle} and WindowClassName={w.WindowClassName} does not match any requested window in {curAppConfigs[appIdx]}. Adding window to hIncomplete");
                    hIncomplete[appIdx].Add(w);
                }
                else if (anyMatch)
                {
                    logger.LogInformation($"{className}", @"DoMatching", $"{information}: Incomplete matches still don't match any requested windows in {curAppConfigs[appIdx]} after relaxing constraints, it's hopeless!");
                }
                return;
            }

            foreach (KeyValuePair<WindowWrapper, WindowConfig> pair in matchedWindows)
            {
                try
                {
                    logger.LogInformation($"{className}", @"DoMatching", $"{information}: {pair.Key.WindowShortName} | {pair.Key.WindowText} matched, resizing and updating");
                    WindowManager.Instance.ResizeOrMaxWindow(pair.Key, pair.Value, WindowManager.ResizeWindowPurpose.LoadLayout);
                    // Removing the placed config means it cannot be matched twice, and the app
                    // counts as done when its list is empty.
                    curAppConfigs[appIdx].WinConfigs.Remove(pair.Value);
                    openedWins[appIdx].Add(pair.Key);
                    hMatched.Add(pair.Key.WindowHandle);
                }
                catch (Exception e)
                {
                    logger.LogWarning($"{className}", @"DoMatching", $"{information} exception: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Do z-ordering once all the windows have been launched. This ensures windows that come first
        /// in z-order are actually closer to top and the preceding windows relatively follow it.
        /// Also controls the user interrupt on the brinigng of forward of the windows when all apps have not 
        /// completely been readied up.
        /// </summary>
        private void DoZOrdering()
        {
            // Z-ordering runs only once every launched app has matched or timed out (appLeft
            // reaches 0) and the launch loop has finished, so windows are not brought forward
            // while others are still opening.
            if (appLeft == 0 && layoutIterDone)
            { // Ensure we show all the opened windows
                logger.LogInformation($"{className}", @"DoZOrdering", @" Layout done openning, ordering windows");

                // Walks apps from last to first, so the first app in the layout is forced to the
                // foreground last and ends up on top.
                for (int i = openedWins.Length - 1; i >= 0; i--)
                {
                    if (openedWins[i].Count == 0)
                    {
                        logger.LogWarning($"{className}", @"DoZOrdering", @" No windows exist corresponding to " + curAppConfigs[i].ProcessName);
                    }
                    else
                    {
                        foreach (WindowWrapper w in openedWins[i])
                        {
                            logger.LogInformation($"{className}", @"DoZOrdering", @" Bringing " + w.WindowShortName + " to front");
                            WindowManager.ForceWindowForeground(w.WindowHandle, TimeSpan.FromMilliseconds(0));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Implicitly called when the active monitor setup has changed, basically the monitor is added or removed.
        /// The goal is to restore the last used layout for this current monitor setup via this function.
        /// </summary>
        public bool LoadLayoutReplug()
        {
            string key = GenerateMonitorSetKey(WindowManager.Instance.GetMonitorList());
            if (layoutReplugData.TryGetValue(key, out LayoutReplug replug))
            {
                loadLayoutReplug(replug);
                return true;
            }
            return false;
        }

        /// <summary>
        /// It aactually loads the layout replug for the current monitor setup
        /// </summary>
        /// <param name="replug"> Replug to laod</param>
        private void loadLayoutReplug(LayoutReplug replug)
        {
            foreach (KeyValuePair<IntPtr, WindowConfig> p in replug.HWndWCList)
            {
                WindowWrapper w = WindowManager.Instance.GetWindow(p.Key);
                if (w == null || !w.IsAlive) { continue; }

                // A minimized window is not moved visibly; its restore position is written while
                // it stays minimized.
                if (p.Value.MonitorInfo.IsMinimized)
                {
                    int oldIdxMonitor = p.Value.MonitorInfo.IdxMonitor;
                    // Uses the saved monitor index against the current monitor list, so the index
                    // must still exist for this monitor set.
                    DisplayInfo oldDisplayInfo = WindowManager.Instance.GetMonitorList()[oldIdxMonitor];
                    double l = oldDisplayInfo.WorkArea.Left + p.Value.MonitorInfo.PlacementFrac.frac_left *
                        (oldDisplayInfo.WorkArea.Right - oldDisplayInfo.WorkArea.Left);
                    double t = oldDisplayInfo.WorkArea.Top + p.Value.MonitorInfo.PlacementFrac.frac_top *
                        (oldDisplayInfo.WorkArea.Bottom - oldDisplayInfo.WorkArea.Top);
                    double width = p.Value.MonitorInfo.PlacementFrac.frac_width *
                        (oldDisplayInfo.WorkArea.Right - oldDisplayInfo.WorkArea.Left);
                    double height = p.Value.MonitorInfo.PlacementFrac.frac_height *
                        (oldDisplayInfo.WorkArea.Bottom - oldDisplayInfo.WorkArea.Top);
                    Rect windowRect = new Rect((int)l, (int)t, (int)width, (int)height);

                    Native.WINDOWPLACEMENT wp = new Native.WINDOWPLACEMENT();
                    wp.Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf(wp);

                    // Asynchronous placement keeps the call from blocking on a window owned by
                    // another thread.
                    wp.Flags = Native.WindowPlacementFlags.WPF_ASYNCWINDOWPLACEMENT;
                    var mon = p.Value.MonitorInfo;
                    // A window that filled its whole work area restores as maximized when
                    // unminimized.
                    if (mon.PlacementFrac.Equals((0.0, 0.0, 1.0, 1.0)))
                    {
                        wp.Flags |= Native.WindowPlacementFlags.WPF_RESTORETOMAXIMIZED;
                    }

                    wp.ShowCmd = Native.WindowPlacementState.ShowMinimized;
                    wp.NormalPosition = Native.Rect2RECT(windowRect);
                    Native.SetWindowPlacement(w.WindowHandle, ref wp);
                }
                else
                {
                    WindowManager.Instance.ResizeOrMaxWindow(w, p.Value, WindowManager.ResizeWindowPurpose.Replug);
                }
            }
            // Called after every window is placed so WindowManager's saved restore state is
            // dropped.
            WindowManager.Instance.ClearRestoreStates();
        }

        /// <summary>
        /// Adds or modifies a layout in the database
        /// </summary>
        ///<remarks> THIS PATTERN PRONE TO ERROR. If a layout already exists replaced it with 
        ///the updated value, else simply add the layout. The problem is, this way, even if we 
        ///enter the wrong layout name (for modifcation) we would still stand to lose
        ///the originals </remarks>
        /// <param name="layout"> The layout object to be added </param>
        public void AddLayout(Layout layout)
        {
            if (layout.LayoutName == null)
            {
                logger.LogError($"{className}", @"AddLayout", @"LayoutMnger: Null LayoutName!");
                return;
            }
            // An existing name is overwritten without warning, and the file is rewritten on every
            // change.
            LayoutList[layout.LayoutName] = layout;
            SaveLayouts();
        }

        /// <summary>
        /// Updates the name of the layout in memory and persist onto disk
        /// </summary>
        /// <param name="oldLayoutName"> Layout to replace </param>
        /// <param name="newLayoutName"> Name to replace with </param>
        public void UpdateLayoutName(string oldLayoutName, string newLayoutName)
        {
            Layout currentLayout = GetLayout(oldLayoutName);
            if (currentLayout != null)
            {
                // Rebuilds the layout under the new name; GetLayout gives a deep copy, so the
                // stored entry is not shared.
                Layout updatedLayout = new Layout(newLayoutName, currentLayout.AppConfigs, currentLayout.NumMonitors, currentLayout.MonitorConfig);
                // Remove runs before add, so renaming to the same name still leaves the layout
                // stored.
                RemoveLayout(oldLayoutName);
                AddLayout(updatedLayout);
                SaveLayouts();
            }
        }

        /// <summary>
        /// Removes a Layout from the database and also persists the changes on disk
        /// </summary>
        /// <param name="layoutName"> The layout to delete from data base </param>
        public void RemoveLayout(string layoutName)
        {
            LayoutList.Remove(layoutName);
            SaveLayouts();
        }

        /// <summary>
        /// Get the list of layouts in memory, in the form of Grid objects
        /// </summary>
        /// <returns>list of layout objects</returns>
        public List<LayoutDataGridItem> GetLayoutDataGridItems()
        {
            List<LayoutDataGridItem> gridItems = new List<LayoutDataGridItem>();
            foreach (var layout in LayoutList)
            {
                List<LayoutDataGridItem.WindowDataGridItem> windowDataGridItems = new List<LayoutDataGridItem.WindowDataGridItem>();
                foreach (var appConfig in layout.Value.AppConfigs)
                {
                    windowDataGridItems.Add(new LayoutDataGridItem.WindowDataGridItem
                    {
                        WindowText = appConfig.WinConfigs.FirstOrDefault().OptInfo.WindowText,
                        ExecStr = appConfig.WinConfigs.FirstOrDefault().ExecStr,
                        AppName = appConfig.LaunchParams?.AppName ?? appConfig.ProcessName,
                        WindowPlacement = appConfig.WinConfigs.FirstOrDefault().MonitorInfo.WindowRect,
                        MonitorIndex = appConfig.WinConfigs.FirstOrDefault().MonitorInfo.IdxMonitor,
                        WindowDataId = appConfig.ConfigId.ToString()
                    });
                }
                gridItems.Add(new LayoutDataGridItem
                {
                    LayoutDataId = layout.Value.LayoutId.ToString(),
                    LayoutName = layout.Key,
                    NumMonitors = layout.Value.NumMonitors,
                    WindowDataGridItems = windowDataGridItems,
                    IsCorrupted = !CheckLayoutIntegrity(layout.Value),
                    MonConfig = layout.Value.MonitorConfig,
                });
            }
            return gridItems;
        }

        /// <summary>
        /// Remove a window config from given layout in memory. Must call CheckLayoutIntegrity()
        /// before calling this function.
        /// </summary>
        /// <param name="layoutName"></param>
        /// <param name="configId"></param>
        /// <returns></returns>
        public bool DeleteWindowfromLayout(string layoutName, string configId)
        {
            var match = GetLayout(layoutName);
            if (match == null || match.AppConfigs.Count == 0) { return false; }
            foreach (var app in match.AppConfigs)
            {
                // A null configId is turned into an empty string, and Guid.Parse throws on it.
                if (app.ConfigId == Guid.Parse(configId ?? string.Empty))
                {
                    match.AppConfigs.Remove(app);
                    break;
                }
            }
            // GetLayout gives a copy, so the edited copy must be written back to take effect.
            LayoutList[layoutName] = match;
            SaveLayouts();
            return true;
        }

        /// <summary>
        /// Remove a window config from given layout in memory. Must call CheckLayoutIntegrity()
        /// before calling this function.
        /// </summary>
        /// <param name="layoutName"></param>
        /// <param name="windowText"></param>
        /// <param name="windowRect"></param>
        /// <returns></returns>
        [Obsolete("WindowText/Rect match is deprecated, please use DeleteWindowfromLayout with configId instead.")]
        public bool DeleteWindowfromLayout(string layoutName, string windowText, Rect windowRect)
        {
            var match = GetLayout(layoutName);
            if (match == null || match.AppConfigs.Count == 0) { return false; }
            foreach (var app in match.AppConfigs)
            {
                if (app.WinConfigs.FirstOrDefault().OptInfo.WindowText == windowText)
                {
                    var windowMonitorInfo = app.WinConfigs.FirstOrDefault().MonitorInfo;
                    if (windowMonitorInfo.WindowRect.Equals(windowRect))
                    {
                        match.AppConfigs.Remove(app);
                        break;
                    }
                }
            }
            LayoutList[layoutName] = match;
            SaveLayouts();
            return true;
        }

        /// <summary>
        /// Fetches a layout based on its layout name
        /// </summary>
        /// <param name="layoutName"> The name of the layout to fetch </param>
        /// <returns> The found layout with its contents or null </returns>
        public Layout GetLayout(string layoutName)
        {
            if (!LayoutList.TryGetValue(layoutName, out var layout))
            {
                return null;
            }
            // A deep copy through a JSON round trip, so callers may change the result without
            // touching LayoutList.
            return Clone(layout);  //returns a deep copy
        }

        public bool CheckLayoutIntegrity(Layout layout)
        {
            if (layout.MonitorConfig == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fuzzy sort LayoutList by layoutName, output layoutList of count > length
        /// </summary> 
        /// <param name="layoutName"> Query that is to be matched </param>
        /// <param name="matchLayoutList"> The layouts that were matched based on name </param>
        /// <returns> True if atleast one layout was fuzzy matched false otherwise </returns>
        public bool FuzzySearchLayout(string layoutName, out List<string> matchLayoutList)
        {
            List<FuzzyResult> results = new List<FuzzyResult>();
            foreach (var lName in LayoutList)
            {
                // Only the query is lowercased; the stored names are compared as they are, with
                // preprocessing left to the fuzzy library.
                FuzzyResult fuzRes = FuzzyCompare.Ratio(layoutName.ToLowerInvariant(), lName.Key, RatioMethod.WeightedRatio, true);
                fuzRes.Target = lName.Key;
                results.Add(fuzRes);
            }

            // Keeps at most the 3 best names scoring above 70 out of 100.
            matchLayoutList = (results.Where(m => m.Ratio > 70).OrderByDescending(m => m.Ratio).Select(m => m.Target).Take(3)).ToList();

            if (matchLayoutList.Count <= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Tries to bring the windows to foreground.
        /// </summary>
        /// <param name="layout"></param>
        /// <returns></returns>
        public TryOpenLayoutResult TryOpenLayoutWithoutLaunch(Layout layout, bool showDesktop = true, bool nativeRestore = false)
        {
            logger.LogInformation($"{className}", @"TryOpenLayoutWithoutLaunch", "Layout : " + layout.ToString());
            var windows = new Dictionary<WindowWrapper, WindowConfig>();
            var openWins = WindowManager.Instance.GetAllOpenWindows(true, false);
            var winGroupList = GroupWindows(openWins);
            foreach (var app in layout.AppConfigs)
            {
                if (AppAlreadyExist(app, ref winGroupList, out var winGroup))
                {
                    var matchedWins = ExtractLaunchedApplications(app, winGroup);
                    if (matchedWins != null && matchedWins.Count > 0)
                    {
                        windows.AddRange(matchedWins);
                    }
                }
            }
            // Minimizing happens after matching so the existing windows are still found in their
            // current state, and before resizing so only layout windows are shown afterwards.
            if (showDesktop) {
                logger.LogInformation($"{className}", @"MinimizeAllWindows");
                WindowManager.Instance.MinimizeAllWindows();
            }

            logger.LogInformation($"{className}", @"ResizeOrMaxWindowWithCmdShowValidation", "windows ProcessName: " + String.Join(", ", windows.Values.Select(w => w.ProcessName)));
            // Reversed so the first matched window is resized and forced to the foreground last
            // and stays on top.
            foreach (var p in windows.Reverse())
            {
                if (nativeRestore) {
                    WindowManager.Instance.ResizeOrMaxWindow(p.Key, p.Value, WindowManager.ResizeWindowPurpose.LoadLayout);
                }
                else {
                    ResizeOrMaxWindowWithCmdShowValidation(p.Key, p.Value);
                }
                WindowManager.ForceWindowForeground(p.Key.WindowHandle, TimeSpan.FromMilliseconds(0));
            }
            WindowManager.Instance.ClearRestoreStates();

            logger.LogInformation($"{className}", @"Success", @"Done");
            return TryOpenLayoutResult.Success;
        }

        /// <summary>
        /// Loads a given layout to the users Desktop with the need to actually launch apps
        /// To achieve this look for apps in the users current environment to match to the window sizes and states
        /// </summary>
        /// <param name="layout"> The layout to load </param>
        /// <returns> Value indicatign status of the operation </returns>
        public TryOpenLayoutResult TryOpenLayout(Layout layout, out int failedLaunch, bool reuseWindows = true, bool showDesktop = true)
        {
            failedLaunch = 0;
            if (!CheckLayoutIntegrity(layout))
            {
                return TryOpenLayoutResult.Fail_LayoutDataCorrupted;
            }
            logger.LogInformation($"{className}", @"TryOpenLayout", "Layout : " + layout.ToString());
            // Layouts are opened only on a matching monitor setup; otherwise nothing is launched
            // or moved.
            if (GenerateCurrentMonitorConfig().Compares(layout.MonitorConfig))
            {
                // Same list as stored in the layout; matching removes entries from its WinConfigs.
                curAppConfigs = layout.AppConfigs;
                handlerRefs = new EventHandler<IntPtr>[curAppConfigs.Count];
                handlerTimers = new System.Threading.Timer[curAppConfigs.Count];
                openedWins = new List<WindowWrapper>[curAppConfigs.Count];
                hIncomplete = new List<WindowWrapper>[curAppConfigs.Count];

                for (int i = 0; i < curAppConfigs.Count; i++)
                {
                    openedWins[i] = new List<WindowWrapper>();
                    hIncomplete[i] = new List<WindowWrapper>();
                }

                hMatched = new HashSet<IntPtr>();
                appLeft = 0;
                layoutIterDone = false;
                var openWins = WindowManager.Instance.GetAllOpenWindows(true, false);
                var winGroupList = GroupWindows(openWins);

                // Minimizing happens after the open windows are captured and grouped above, so
                // they are still candidates for reuse.
                if (showDesktop)
                {
                    WindowManager.Instance.MinimizeAllWindows();
                }
                for (int appIdx = 0; appIdx < curAppConfigs.Count; appIdx++)
                {
                    // Copy of the loop variable so each handler lambda and timer callback captures
                    // its own index rather than the shared appIdx.
                    int tmpAppIdx = appIdx;

                    AppConfig curApp = curAppConfigs[tmpAppIdx];
                    if (reuseWindows && AppAlreadyExist(curApp, ref winGroupList, out var winGroup))
                    {
                        logger.LogInformation($"{className}", @"TryOpenLayout", $"Attempt to resizing existing {winGroup.Count} windows for app {curApp.AppConfigTitle}");
                        bool suc = false;

                        //Checking if we have an exact match for the window being requested
                        var resizedWins = ResizeExistingApp(curApp, winGroup);
                        if (resizedWins == null)
                        {
                            logger.LogInformation($"{className}", @"TryOpenLayout", "Resizing existing " + curApp.AppConfigTitle + " received resizedWins=null, will launch App");
                        }
                        //if says no match found, let's be a bit generous on the matching part and if we find a match
                        //after the rotten logic suc flag would be triggered to true
                        else if (resizedWins.Count == 0)
                        {
                            logger.LogInformation($"{className}", @"TryOpenLayout", " Resizing existing " + curApp.AppConfigTitle +
                                " found 0 matching windows, relaxing matching criteria");
                            resizedWins = ResizeExistingApp(curApp, winGroup, anyMatch: true);
                            if (resizedWins.Count == 0)
                            {
                                logger.LogInformation($"{className}", @"TryOpenLayout", " Resizing existing windows after relaxing match constraint for " + curApp.AppConfigTitle
                                + " still failed because no good match, will launch app");
                            }
                            else
                            {
                                logger.LogInformation($"{className}", @"TryOpenLayout", $" Successfully resized {resizedWins.Count} windows for {curApp.AppConfigTitle} after relaxing matching constraint");
                                suc = true;
                            }
                        }
                        else if (resizedWins.Count > 0)
                        {
                            logger.LogInformation($"{className}", @"TryOpenLayout", $"Successfully resized {resizedWins.Count} windows for app {curApp.AppConfigTitle}");
                            suc = true;
                        }
                        if (suc)
                        {
                            // A reused app gets no handler or timer and is not counted in appLeft.
                            openedWins[tmpAppIdx] = resizedWins;
                            handlerRefs[tmpAppIdx] = null;
                            handlerTimers[tmpAppIdx] = null;
                            continue;
                        }
                    }
                    int pid = -1;

                    //if an new app (matcing wasn't successful at all) found, subscribe for new window opened
                    //and then launch them which will be picked up by the handler
                    handlerRefs[tmpAppIdx] = new EventHandler<IntPtr>((sender, e) => NewWindowOpenedHandler(sender, e, tmpAppIdx));
                    WindowManager.Instance.NewWindowOpened += handlerRefs[tmpAppIdx];
                    string appLaunchAction = $"Launching app {curApp.LaunchParams.AppName ?? "None"}:\n{{\n  appType = {curApp.LaunchParams.AppType}\n  execStr to check = {curApp.LaunchParams.ExecStr}\n  initFile = {curApp.LaunchParams.InitFile ?? "None"}\n  initial args = {curApp.LaunchParams.Args ?? "None"}\n  workingDir = {curApp.LaunchParams.WorkingDir ?? "None"}\n}}";
                    logger.LogInformation($"{className}", @"TryOpenLayout", $"Added AppConfig handler with appIdx={tmpAppIdx}\n {appLaunchAction}");
                    // Timeout grows with position: appIdx 0 expires after 10 s, appIdx 2 after 30
                    // s, so later apps get extra time while earlier launches compete for the
                    // desktop. Period Infinite makes it fire once.
                    var appHandlerTimer = new System.Threading.Timer((y) => AppTimeoutHandler(tmpAppIdx), null, APP_HANDLER_TIMEOUT * (tmpAppIdx + 1), System.Threading.Timeout.Infinite);
                    handlerTimers[tmpAppIdx] = appHandlerTimer;
                    logger.LogInformation($"{className}", @"TryOpenLayout", $"Added handler timeout with appIdx={tmpAppIdx}");
                    appLeft++;

                    if (!curApp.IsWinRT)
                    {
                        var execStr = string.IsNullOrEmpty(curApp.LaunchParams.InitFile) ? curApp.LaunchParams.ExecStr : curApp.LaunchParams.InitFile;
                        var startInfo = new ProcessStartInfo(execStr)
                        {
                            WindowStyle = ProcessWindowStyle.Normal,
                            FileName = execStr,
                            WorkingDirectory = string.IsNullOrEmpty(curApp.LaunchParams.WorkingDir) ? null : curApp.LaunchParams.WorkingDir,
                            Arguments = string.IsNullOrEmpty(curApp.LaunchParams.Args) ? null : curApp.LaunchParams.Args,
                            UseShellExecute = false,
                            CreateNoWindow = false
                        };
                        try
                        {
                            using Process proc = Process.Start(startInfo);
                            proc.Refresh();
                            pid = proc.Id;
                        }
                        catch (Win32Exception)
                        {
                            logger.LogError($"{className}", @"TryOpenLayout", @"Exception launching Win32 process " + curApp.AppConfigTitle + ", most likely wrong app path, canceling AppConfig handler and timeout");
                            WindowManager.Instance.NewWindowOpened -= handlerRefs[tmpAppIdx];
                            // The timer may already have been created; disposing it keeps
                            // AppTimeoutHandler from running for a failed launch.
                            handlerTimers[tmpAppIdx]?.Dispose();
                            appLeft--;
                            failedLaunch++;
                        }
                        catch (Exception e)
                        {
                            logger.LogError($"{className}", @"TryOpenLayout", @"Exception launching Win32 process " + curApp.AppConfigTitle + ", canceling AppConfig handler and timeout\n " + e.Message);
                            WindowManager.Instance.NewWindowOpened -= handlerRefs[tmpAppIdx];
                            handlerTimers[tmpAppIdx]?.Dispose();
                            // Other launch errors roll back the handler but are not counted in
                            // failedLaunch.
                            appLeft--;
                        }
                    }
                    else
                    {
                        try
                        {
                            pid = Native.LaunchWinRTApp_ModelId(curApp.LaunchParams.ExecStr, curApp.LaunchParams.Args);
                        }
                        catch (Exception e)
                        {
                            logger.LogError($"{className}", @"TryOpenLayout", @"Exception launching WinRT process " + curApp.AppConfigTitle + ": " + e.Message + ", canceling AppConfig handler and timeout");
                            WindowManager.Instance.NewWindowOpened -= handlerRefs[tmpAppIdx];
                            handlerTimers[tmpAppIdx]?.Dispose();
                            appLeft--;
                            failedLaunch++;
                        }
                    }
                    logger.LogInformation($"{className}", @"TryOpenLayout", $"(appIdx={tmpAppIdx}): Launched PID for {curApp.AppConfigTitle} is {pid}");
                }

                // Set only after every app has been handled, so a handler that finishes early
                // cannot trigger DoZOrdering before the remaining apps are counted in appLeft.
                layoutIterDone = true;
                // Covers the case where every app reused an existing window or failed to launch,
                // so no handler or timer will ever call DoZOrdering.
                DoZOrdering();
                if(failedLaunch > 0)
                {
                    logger.LogInformation($"{className}", @"TryOpenLayout", $"{failedLaunch} apps failed to launch\n");
                }
                WindowManager.Instance.ClearRestoreStates();
                return TryOpenLayoutResult.Success;
            }
            else
            {
                return TryOpenLayoutResult.Fail_MonitorConfigNotMatch;
            }
        }

        /// <summary>
        /// Method which Extracts all the active windows and convet the active window object to app config 
        /// and Adds the layout to the database
        /// </summary>
        /// <param name="layoutName"> Name for the layout </param>
        public TrySaveCurrentLayoutResult TrySaveCurrentLayout(string layoutName)
        {
            var visibleWindows = WindowManager.Instance.GetUserVisibleWindows();
            var windowList = new List<WindowWrapper>();
            logger.LogInformation($"{className}", @"TrySaveCurrentLayout", @"==============Top to Bottom (z)=============");
            // Iterates a copy because failing handles are removed from visibleWindows inside the
            // loop.
            foreach (var winObj in visibleWindows.ToList())
            {
                try
                {
                    WindowWrapper window = WindowManager.Instance.GetWindow(winObj);
                    //ignore desktops windows etc
                    if (window == null || !window.IsAlive || IsProcessIgnored(window.ProcessName)) { continue; }

                    logger.LogInformation($"{className}", @"TrySaveCurrentLayout", window.ProcessName + "+" + window.WindowText);
                    windowList.Add(window);
                }
                catch (WindowWrapperException e)
                {
                    logger.LogWarning($"{className}", @"TrySaveCurrentLayout", @"Error accessing window (" + e.Message + "), removing handle!");
                    visibleWindows.Remove(winObj);
                }
            }

            var curWinList = GroupWindows(windowList);
            if (curWinList.Count == 0)
            {
                logger.LogError($"{className}", @"TrySaveCurrentLayout", @"unsuccessful: No appConfigs is added to layout " + layoutName);
                return TrySaveCurrentLayoutResult.Fail_NoActiveWindow;
            }

            var newAppList = new List<AppConfig>();
            foreach (var winGroup in curWinList)
            {
                if (winGroup.Count > 0)
                {
                    // First window of a group creates the app config; the rest, popups included,
                    // are added as more windows of it.
                    newAppList.Add(new AppConfig(winGroup[0]));
                    for (int i = 1; i < winGroup.Count; i++)
                    {
                        newAppList.Last().AddWindow(winGroup[i]);
                    }
                }
            }

            logger.LogInformation($"{className}", @"TrySaveCurrentLayout", $"Saving {newAppList.Count} appConfigs to layout {layoutName}");

            // The layout keeps the monitor count and virtual-screen setup so TryOpenLayout can
            // refuse a different setup later.
            Instance.AddLayout(new Layout(layoutName, newAppList, WindowManager.Instance.GetMonitorList().Count, GenerateCurrentMonitorConfig()));
            logger.LogInformation($"{className}", @"TrySaveCurrentLayout", @"Saving layout " + layoutName + ", with config");
            logger.LogInformation($"{className}", @"TrySaveCurrentLayout", $"    {Instance.GetLayout(layoutName)}");

            return TrySaveCurrentLayoutResult.Success;
        }

        /// <summary>
        /// Creates a Deep Copy of the given object and returns the same
        /// </summary>
        /// <typeparam name="T">Generic typeparam for copying objects</typeparam>
        /// <param name="source">Object which to be copied</param> 
        /// <returns>Copy of the Object Passed as param</returns>
        public static T Clone<T>(T source)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }

        /// <summary>
        /// Resize a window given its ShowCmd value. If the window is not minimized, it is first hidden with
        /// the saved placement, shown again and then resized with the saved show state.
        /// </summary>
        public void ResizeOrMaxWindowWithCmdShowValidation(WindowWrapper w, WindowConfig wc)
        {
            // Windows that are not minimized are first placed hidden and then shown, so the saved
            // placement applies before they appear.
            if (!IsShowCmdValidForRestore(w.ShowState, Native.WindowPlacementState.ForceMinimize, Native.WindowPlacementState.Minimize))
            {
                // Apply the saved placement hidden, show the window once, then restore the saved show state.
                var windowPlacementForRestore = Clone(wc.MonitorInfo.WindowPlacement);
                var previousShowState = windowPlacementForRestore.ShowCmd;
                windowPlacementForRestore.ShowCmd = Native.WindowPlacementState.Hide;
                // SetWindowPlacement requires Length to equal the struct size.
                windowPlacementForRestore.Length = Convert.ToUInt32(System.Runtime.InteropServices.Marshal.SizeOf(windowPlacementForRestore));
                Native.SetWindowPlacement(w.WindowHandle, ref windowPlacementForRestore);
                LogIfError($"{nameof(Native.SetWindowPlacement)}, ShowCmd = {windowPlacementForRestore.ShowCmd}");

                Native.ShowWindow(w.WindowHandle, SW_SHOWNORMAL);
                LogIfError($"{nameof(Native.ShowWindow)}, ShowCmd = {windowPlacementForRestore.ShowCmd}");

                windowPlacementForRestore.ShowCmd = previousShowState;
                windowPlacementForRestore.Length = Convert.ToUInt32(System.Runtime.InteropServices.Marshal.SizeOf(windowPlacementForRestore));
                w.Resize(windowPlacementForRestore);
                LogIfError($"{nameof(w.Resize)}, windowPlacementForRestore = {windowPlacementForRestore}");
                return;
            }

            // Resize window after validating its ShowCmd state
            w.Resize(w.WindowPlacement);
        }

        /// <summary>
        /// Selects a set of limited windows from all candidate windows currently open on the user desktop.
        /// We do this by 2 times of window group matching with defferent matching scores.The first time
        /// to find the exact matches to required windows and the second time to find the probable matches of
        /// any window that closeely resembles to what we require
        /// </summary>
        /// <param name="app"> reference option from curAPPconfigs </param>
        /// <param name="winGroup"> grouped window candidates we wish to extact from </param>
        /// <returns> DIctionary containing sgnificnat window objects</returns>
        public Dictionary<WindowWrapper, WindowConfig> ExtractLaunchedApplications(AppConfig app, List<WindowWrapper> winGroup)
        {
            //Checking if we have an exact match for the window being requested
            var launchedApps = MatchWindows(app, winGroup);
            if (launchedApps == null)
            {
                logger.LogInformation($"{className}", @"TryOpenLayout", "Resizing existing " + app.AppConfigTitle + " received resizedWins=null, will launch App");
            }
            //if says no match found, let's be a bit generous on the matching part
            else if (launchedApps.Count == 0)
            {
                logger.LogInformation($"{className}", @"TryOpenLayout", " Resizing existing " + app.AppConfigTitle + " found 0 matching windows, relaxing matching criteria");
                launchedApps = MatchWindows(app, winGroup, true);
                if (launchedApps == null)
                {
                    logger.LogInformation($"{className}", @"TryOpenLayout", "Resizing existing " + app.AppConfigTitle + " received resizedWins=null, will launch App");
                }
                else if (launchedApps.Count == 0)
                {
                    logger.LogInformation($"{className}", @"TryOpenLayout", " Resizing existing windows after relaxing match constraint for " + app.AppConfigTitle + " still failed because no good match, will launch app");
                }
                else
                {
                    logger.LogInformation($"{className}", @"TryOpenLayout", $" Successfully resized {launchedApps.Count} windows for {app.AppConfigTitle} after relaxing matching constraint");
                }
            }
            else if (launchedApps.Count > 0)
            {
                logger.LogInformation($"{className}", @"TryOpenLayout", $"Successfully resized {launchedApps.Count} windows for app {app.AppConfigTitle}");
            }

            return launchedApps;
        }

        /// <summary>
        /// Checks whether the given show state is one of the given values.
        /// </summary>
        /// <param name="showCmd"> show state of the window in question </param>
        /// <param name="correctValuesToCheck"> these are Enum values of native window states like Minimized, Maximized exactly 
        ///     what u see by the end</param>
        /// <returns></returns>
        private bool IsShowCmdValidForRestore(Native.WindowPlacementState showCmd, params Native.WindowPlacementState[] correctValuesToCheck)
        {
            return correctValuesToCheck.Contains(showCmd);
        }

        /// <summary>
        /// Utility function for logging native errors
        /// </summary>
        /// <param name="additionalMessage">the contextualizing information for the log </param>
        private void LogIfError(string additionalMessage)
        {
            // GetLastError holds the last native error code, so this must run right after the call
            // it reports on.
            var error = Native.GetLastError();
            if (error != 0) { logger.LogInformation($"{className}", $"{additionalMessage}, Native Error Code = {error}"); }
        }
    }
}
