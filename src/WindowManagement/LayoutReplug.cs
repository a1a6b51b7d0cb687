/*
 * Carries window handles paired with their saved window configs, together with display infos, for
 * replugging. One constructor keeps the caller's lists as given; the other starts both lists
 * empty, so entries can be added at once.
 */
using static Evritra.Voice.ActionEngine.WindowManagement.Native;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    /// <summary>
    /// A helper class to transport window infos for replugging
    /// </summary>
    public class LayoutReplug
    {
        #region Members
        /// <summary>
        /// A list of pairs rather than a dictionary, so order is kept and one handle may appear
        /// more than once.
        /// </summary>
        [JsonProperty]
        public List<KeyValuePair<IntPtr, WindowConfig>> HWndWCList { get; set; }

        [JsonProperty]
        public List<DisplayInfo> DisplayInfos { get; set; }
        #endregion
        #region CTOR
        public LayoutReplug(List<KeyValuePair<IntPtr, WindowConfig>> hWndWCList, List<DisplayInfo> displayInfos)
        {
            HWndWCList = hWndWCList;
            DisplayInfos = displayInfos;
        }
        public LayoutReplug()
        {
            HWndWCList = new List<KeyValuePair<IntPtr, WindowConfig>>();
            DisplayInfos = new List<DisplayInfo>();
        }
        #endregion


    }
}
