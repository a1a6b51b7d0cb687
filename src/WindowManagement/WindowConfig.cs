/*
 * Saved placement of one window: the owning app, the monitor, the fraction of that monitor's work
 * area it covered, optional window details and a virtual desktop ID, all read and written by
 * Json.NET. GetRealRect turns the stored fractions back into pixels on that monitor as it is now,
 * so the same entry yields a right-sized window at a different resolution. ToString prints either
 * a short or a full form, depending on Concise.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using Newtonsoft.Json;
using static Evritra.Voice.ActionEngine.WindowManagement.Native;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    // Processname and executionstr must be kept together here because ProcessName == ExecStr unless the application is WinRT type, then ProcesName != execStr
    public class WindowConfig
    {
        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<WindowConfig>();

        [JsonProperty]
        public bool Concise { get; internal set; }

        [JsonProperty]
        public bool IsWinRT { get; internal set; }

        [JsonProperty]
        public string ProcessName { get; internal set; }

        [JsonProperty]
        public string ExecStr { get; internal set; }

        [JsonProperty]
        public WC_OptInfo OptInfo { get; internal set; }

        [JsonProperty]
        public WC_MonitorInfo MonitorInfo { get; internal set; }

        /// <summary>
        /// Desktop ID
        /// </summary>
        [JsonProperty]
        public Guid VirtualDesktopId { get; internal set; }

        /// <summary>
        /// OptInfo is filled with null texts and the WS_OVERLAPPED and WS_EX_LEFT styles, so the
        /// full ToString has values to print.
        /// </summary>
        public WindowConfig(bool isConcise, string processName, string execStr, bool isWinRT, WC_MonitorInfo monitorInfo, Guid virtualDesktopId)
        {
            this.Concise = isConcise;
            this.ProcessName = processName;
            this.ExecStr = execStr;
            this.IsWinRT = isWinRT;
            this.MonitorInfo = monitorInfo;
            this.VirtualDesktopId = virtualDesktopId;
            this.OptInfo = new WC_OptInfo()
            {
                WindowText = null,
                WindowClassName = null,
                MainWindowTitle = null,
                WindowStyle = WindowStyle.WS_OVERLAPPED,
                WindowStyleEx = WindowStyleEx.WS_EX_LEFT
            };
        }

        /// <summary>
        /// Used by Json.NET when reading; OptInfo is taken as stored.
        /// </summary>
        [JsonConstructor]
        public WindowConfig(bool isConcise, string processName, string execStr, bool isWinRT, WC_MonitorInfo monitorInfo, WC_OptInfo optInfo, Guid virtualDesktopId)
        {
            this.Concise = isConcise;
            this.ProcessName = processName;
            this.ExecStr = execStr;
            this.IsWinRT = isWinRT;
            this.MonitorInfo = monitorInfo;
            this.OptInfo = optInfo;
            this.VirtualDesktopId = virtualDesktopId;
        }

        /// <summary>
        /// Concise entries print only the maximized state and placement; full entries also read
        /// OptInfo's text, class name, title and styles.
        /// </summary>
        public override string ToString()
        {
            string processFileName = (this.IsWinRT) ? "WinRT AppUserModelId = " + this.ExecStr : "ProcessFileName = " + this.ExecStr;
            if (this.Concise)
            {
                return string.Format("Concise WindowConfig: ProcessName={0}, {1}, IsMaximized={2}, PlacementFrac=({3})",
                    ProcessName, processFileName, MonitorInfo.IsMaximized, MonitorInfo.PlacementFrac.ToString()
                );
            }

            return string.Format("WindowConfig: ProcessName={0}, {1}, WindowText={2}, WindowClassName={3}, MainWindowTitle={4}, PlacementFrac=({5}), WindowStyle=({6}), WindowStyleEx=({7})",
            ProcessName, processFileName,
            OptInfo.WindowText, OptInfo.WindowClassName, OptInfo.MainWindowTitle,
            MonitorInfo.PlacementFrac.ToString(), OptInfo.WindowStyle, OptInfo.WindowStyleEx
            );
        }

        /// Return a rectangle in dimension to the screen edges
        public Rect GetRealRect()
        {
            /*** Adjust to screen resolution ***/
            DisplayInfo myDI = WindowManager.Instance.GetMonitorInfo(MonitorInfo.IdxMonitor, true);
            // Scales into the current work area of the display at the saved IdxMonitor, as
            // WindowManager reports it now.
            return CalcRect(myDI);
        }

        // Calculates actual 'Rect' from proportional format
        private Rect CalcRect(DisplayInfo targetDI)
        {
            // PlacementFrac is (left, top, width, height) as fractions of the work area: with a
            // work area from 0,0 to 1920,1040 and (0.5, 0, 0.5, 1), X = 0 + 0.5 * 1920 = 960, Y =
            // 0, width = 960 and height = 1040.
            double X = targetDI.WorkArea.Left + MonitorInfo.PlacementFrac.Item1 * (targetDI.WorkArea.Right - targetDI.WorkArea.Left);
            double Y = targetDI.WorkArea.Top + MonitorInfo.PlacementFrac.Item2 * (targetDI.WorkArea.Bottom - targetDI.WorkArea.Top);
            double dx = 1;
            double dy = 1;
            double width = MonitorInfo.PlacementFrac.Item3 * (targetDI.WorkArea.Right - targetDI.WorkArea.Left) * dx;
            double height = MonitorInfo.PlacementFrac.Item4 * (targetDI.WorkArea.Bottom - targetDI.WorkArea.Top) * dy;

            // The int casts truncate toward zero, e.g. 960.7 becomes 960, so the rectangle lands
            // on whole pixels.
            return new Rect((int)X, (int)Y, (int)width, (int)height);
        }
    }
}
