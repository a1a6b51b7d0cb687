using static Evritra.Voice.ActionEngine.WindowManagement.Native;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Evritra.Voice.ActionEngine.WindowManagement
{


    /// <summary>
    /// Saved configuration of an application and its windows
    /// </summary>
    public class AppConfig
    {
        #region Members
        /// <summary>
        /// Generated afresh by the parameterless constructor, so the JSON value, when present, is
        /// what identifies a stored config.
        /// </summary>
        [JsonProperty]
        public Guid ConfigId { get; private set; }

        [JsonProperty]
        public List<WindowConfig> WinConfigs { get; protected set; }

        // Describes if a single window or one of multiple windows of this process is being restorded
        [JsonProperty]
        public bool IsConcise { get; protected set; }

        // Process name of the app
        [JsonProperty]
        public string ProcessName { get; protected set; }

        // Execution parameters to launch an executable with equal windows
        [JsonProperty]
        public AppLaunchParams LaunchParams { get; protected set; }

        // Is this a WinRT app?
        [JsonIgnore]
        public bool IsWinRT { get { return LaunchParams.AppType.Equals("WinRT"); } }

        // A pretty printed tiley of the config, also to display in data grid
        [JsonIgnore]
        public string AppConfigTitle
        {
            get
            {
#pragma warning disable IDE0045 // Bedingten Operator "?" verwenden
                // Reads LaunchParams, so a config whose launch parameters were never set throws
                // here.
                string appType = this.IsWinRT ? $"(WinRT: {this.LaunchParams.ExecStr})" : $"{this.LaunchParams.ExecStr}";
#pragma warning restore IDE0045 // Bedingten Operator "?" verwenden
                return $"App {ProcessName} ({appType})";
            }
        }

        // Pop-Up windows are to be restored to a single monitor in maximized mode
        [JsonIgnore]
        public List<WindowConfig> Popups
        {
            // Returns null rather than an empty list when concise, so callers must check for null.
            get
            {
                // If concise, skip popup calculation
                if (this.IsConcise)
                    return null;

                // A pop-up is a window with WS_POPUP but no minimize box; pop-ups with a minimize
                // box fall into Groups instead.
                return WinConfigs.Where(item => item.OptInfo.WindowStyle.HasFlag(WindowStyle.WS_POPUP) &&
                             !item.OptInfo.WindowStyle.HasFlag(WindowStyle.WS_MINIMIZEBOX)).ToList();
            }
        }

        /// <summary>
        /// Windows that belong to the app and group together (e.g. inner windows of MDI apps)
        /// </summary>
        [JsonIgnore]
        public List<WindowConfig> Groups
        {
            get
            {

                // If concise, skip group calculation
                if (this.IsConcise)
                    return null;

                // Any window with a minimize box counts as grouped, whether or not it is also a
                // pop-up.
                return WinConfigs.Where(item => item.OptInfo.WindowStyle.HasFlag(WindowStyle.WS_MINIMIZEBOX)).ToList();
            }
        }

        #endregion
        #region CTOR
        public AppConfig()
        {
            ConfigId = Guid.NewGuid();
            WinConfigs = new List<WindowConfig>();
        }

        /// <summary>
        ///      Init everything from a window instance, called only on saving, not loading
        /// </summary>
        public AppConfig(WindowWrapper w) : this()
        {
            this.IsConcise = false;
            this.ProcessName = w.ProcessName;

            // Try to find the application name from its exec string
            string execString = w.IsWinRT ? w.AppUserModeId : w.ProcessFileName;
            // The exec string is the AppUserModeId for WinRT windows and the process file path
            // otherwise.
            if (AppCataloger.Instance.GetAppNamefromExecStr(execString, out string appName))
            {
                this.LaunchParams = AppCataloger.Instance.GetAppInfo(appName);
            }
            // Create dummy custom app launch params
            else
            {
                // This string must match what IsWinRT compares against, or the app is treated as
                // Win32.
                string type = w.IsWinRT ? "WinRT" : "Win32";
                this.LaunchParams = new AppLaunchParams(null, type, execString, null, null, null);
            }

            // Add the window to the list of windows
            AddWindow(w);
        }

        /// <summary>
        /// Constructor used by serialization
        /// </summary>
        [JsonConstructor]
        public AppConfig(List<WindowConfig> wConfigs, bool isConcise, string processName, AppLaunchParams launchParams) : this()
        {
            // The list passed in replaces the empty one from the chained constructor, so a null
            // from the JSON leaves WinConfigs null.
            this.WinConfigs = wConfigs;
            this.IsConcise = isConcise;
            this.ProcessName = processName;
            this.LaunchParams = launchParams;
        }
        #endregion
        #region Methods

        /// <summary>
        /// Adds a window to the list of window.  Used by save and clone interaction procedures
        /// </summary>
        /// <param name="w"></param>
        public void AddWindow(WindowWrapper w)
        {
            
            // Relies on LaunchParams already being set, because IsWinRT reads it; the window
            // constructor sets it before calling this.
            string execString = this.IsWinRT ? w.AppUserModeId : w.ProcessFileName;
            bool isConcise = false;
            string processName = this.ProcessName;
            string execStr = this.LaunchParams.ExecStr;
            bool isWinRT = this.IsWinRT;
            // Monitor count and DPI come from the live monitor list at the moment of saving, and
            // IdxMonitor must be a valid index into that list.
            WC_MonitorInfo wcMi = new WC_MonitorInfo
            {
                IsMaximized = (w.ShowState == WindowPlacementState.Maximize),
                PlacementFrac = w.PlacementFrac,
                WindowRect = w.WindowRect,
                WindowPlacement = w.WindowPlacement,
                MonitorRect = w.MonitorRect,
                IdxMonitor = w.IdxMonitor,
                NumMonitors = WindowManager.Instance.GetMonitorList().Count,
                XDpi = WindowManager.Instance.GetMonitorList()[w.IdxMonitor].XDpi,
                YDpi = WindowManager.Instance.GetMonitorList()[w.IdxMonitor].YDpi
            };
            WC_OptInfo wcOi = new WC_OptInfo
            {
                WindowText = w.WindowText,
                WindowClassName = w.WindowClassName,
                MainWindowTitle = w.MainWindowTitle,
                WindowStyle = w.WindowStyle,
                WindowStyleEx = w.WindowStyleEx
            };

            // Each window copies the app's process name, exec string and WinRT flag, so changing
            // them on the app later does not update existing windows.
            WindowConfig wConfig = new WindowConfig(isConcise, processName, execStr, isWinRT, wcMi, wcOi, virtualDesktopId: w.VirtualDesktopId);

            this.WinConfigs.Add(wConfig);
            return;
        }

        public override string ToString()
        {
            // The result is multi-line, with one indented line per window.
            string repr = $"{this.AppConfigTitle} with {this.WinConfigs.Count} windows: ";
            foreach (var w in this.WinConfigs)
                repr += "\n    " + w;
            return repr;
        }

        #endregion
    }
}
