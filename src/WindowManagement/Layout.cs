/*
 * Bundles a named layout: the per-application configs, a monitor count and a monitor
 * configuration, stored with Json.NET. The parameterless constructor only assigns a new LayoutId,
 * and the other constructor chains to it before filling the rest, so every layout gets an id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using static Evritra.Voice.ActionEngine.WindowManagement.Native;
using Microsoft.Extensions.Logging;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public class Layout
    {

        #region Members
        [JsonProperty]
        public Guid LayoutId { get;  private set; }

        [JsonProperty]
        public List<AppConfig> AppConfigs { get;  protected set; }

        [JsonProperty]
        public string LayoutName { get;  protected set; }

        [JsonProperty]
        public int NumMonitors { get;  protected set; }

        // Added in v1.1.1, and introduced breaking changes
        [JsonProperty]
        public MonitorConfig MonitorConfig { get; protected set; }

        #endregion
        #region CTOR
        // Constructor used by deserializer
        public Layout()
        {
            // A fresh Guid on each construction; when loading, Json.NET writes the stored LayoutId
            // over it through the private setter, because the property carries JsonProperty.
            LayoutId = Guid.NewGuid();
        }
        public Layout(string name, List<AppConfig> lAppconfig, int numMonitors, MonitorConfig monitorConfig) : this()
        {
            this.LayoutName = name;
            // Keeps the caller's list itself, not a copy, so later changes to that list show up in
            // this layout.
            this.AppConfigs = lAppconfig;
            this.NumMonitors = numMonitors;
            this.MonitorConfig = monitorConfig;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            // Builds a header line, then one indented line per app, e.g. "Layout Work has 2 apps:"
            // followed by two lines of title and window count.
            string repr = String.Format("Layout {0} has {1} apps:", LayoutName, AppConfigs.Count);
            foreach (var t in AppConfigs)
            {
                repr += "\r\n    " + String.Format("{0}: {1} windows", t.AppConfigTitle, t.WinConfigs.Count);
            }
            // Older stored layouts have no MonitorConfig, and then nothing is added for it.
            repr += this.MonitorConfig?.ToString();

            return repr;
        }

        #endregion

    }
}
