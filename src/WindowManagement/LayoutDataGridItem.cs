/*
 * Gives a flat, display-ready view of a stored layout and its windows for a data grid,
 * serializable with Json.NET. The window count and each window's icon are not stored but worked
 * out on every read: NumWindows counts the nested items, and AppIcon loads the icon from ExecStr,
 * logging any failure at debug level and giving null instead.
 */
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using System.Windows;
using System.Drawing;
using Microsoft.Extensions.Logging;


namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public class LayoutDataGridItem
    {
        #region Properties

        [JsonProperty]
        public string LayoutDataId { get; set; }

        [JsonProperty]
        public bool IsCorrupted { get; set; }

        [JsonProperty]
        public string LayoutName { get; set; }

        [JsonProperty]
        public int NumMonitors { get; set; }

        [JsonProperty]
        public List<WindowDataGridItem> WindowDataGridItems { get; set; }

        /// <summary>
        /// Counted anew on each read; WindowDataGridItems must be set first, since the
        /// parameterless constructor leaves it null.
        /// </summary>
        [JsonProperty]
        public int NumWindows { get { return WindowDataGridItems.Count(); } }

        [JsonProperty]
        public MonitorConfig MonConfig { get; set; }

        #endregion
        #region CTORs

        public LayoutDataGridItem()
        {

        }

        #endregion
        #region child class
        public class WindowDataGridItem
        {
            [JsonProperty]
            public string WindowDataId { get; set; }

            [JsonProperty]
            public string WindowText { get; set; }

            [JsonProperty]
            public string AppName { get; set; }

            [JsonProperty]
            public Rect WindowPlacement { get; set; }

            [JsonProperty]
            public string ExecStr { get; set; }

            /// <summary>
            /// Not cached: every read, serialization included, extracts the icon from disk again.
            /// </summary>
            [JsonProperty]
            public Icon AppIcon
            {
                get
                {
                    return GetAppIconFromExecStr();
                }
            }

            [JsonProperty]
            public int MonitorIndex { get; set; }

            /// <summary>
            /// Each grid item creates its own logger from the shared factory.
            /// </summary>
            private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<WindowDataGridItem>();

            private Icon GetAppIconFromExecStr()
            {
                try
                { 
                    // ExecStr must be a file path; a WinRT app ID or missing file fails.
                    return System.Drawing.Icon.ExtractAssociatedIcon(ExecStr);
                }
                catch (System.Exception e)
                {
                    // The exception is swallowed, so callers and the grid see a null icon instead
                    // of an error.
                    logger.LogDebug($"Exception when retrieving icon for application {e.Message}");
                    return null;
                }
            }
        }
        #endregion
    }
}
