/*
 * Snapshot of the display layout: the monitor count, the virtual screen's size and origin, and one
 * DisplayInfo per display, all stored through Json.NET and logged when built. Compares decides
 * whether two snapshots describe the same layout. It first checks the count and the virtual screen
 * values, then counts how many of this object's displays have a work area equal to one in the
 * other snapshot.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public class MonitorConfig
    {
        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<MonitorConfig>();

        [JsonProperty]
        public int NumMonitors { get; internal set; }

        [JsonProperty]
        public int VirScreenWidth;

        [JsonProperty]
        public int VirScreenHeight;
        [JsonProperty]
        public int VirScreenLeft;
        [JsonProperty]
        public int VirScreenTop;

        [JsonProperty]
        public ReadOnlyCollection<DisplayInfo> Displays;

        public MonitorConfig(int numMonitors, int virScreenWidth, int virScreenHeight, int virScreenLeft, int virScreenTop, ReadOnlyCollection<DisplayInfo> displays)
        {
            this.logger.LogDebug("Consctucting current monitorInfo!");
            this.NumMonitors = numMonitors;
            this.VirScreenWidth = virScreenWidth;
            this.VirScreenHeight = virScreenHeight;
            this.VirScreenLeft = virScreenLeft;
            this.VirScreenTop = virScreenTop;
            this.Displays = displays;
            this.logger.LogDebug(this.ToString());
        }

        public override string ToString()
        {
            string strOut = string.Format("MonitorConfig: Number of monitors= {0} Virtual screen width={1},Virtual screen height={2}, \n )", NumMonitors, VirScreenWidth, VirScreenHeight);
            foreach (DisplayInfo di in this.Displays)
            {
                strOut += di.ToString() + "\n";
            }
            return strOut;
        }

        /// <summary>
        /// Returns false for null or for an object of a different runtime type, before any field is
        /// read.
        /// </summary>
        public bool Compares(object obj)
        {
            if (obj == null || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }

            MonitorConfig other = (MonitorConfig)obj;
            int numMatches = 0;

            /*** Sanity check ***/
            if (this.NumMonitors != other.NumMonitors ||
                this.VirScreenHeight != other.VirScreenHeight ||
                this.VirScreenWidth != other.VirScreenWidth ||
                this.VirScreenLeft != other.VirScreenLeft)
            {
                return false;
            }

            /*** Check if all monitors in current system describe the same topology ***/
            foreach (DisplayInfo myDI in this.Displays)
            {
                foreach (DisplayInfo theirDI in other.Displays)
                {
                    if (myDI.WorkArea.Equals(theirDI.WorkArea))
                    {
                        numMatches++;
                        break;
                    }
                }
            }

            // Every display must find a partner, e.g. with NumMonitors 3 and only two work areas
            // found, numMatches is 2 and the result is false.
            if (numMatches != this.NumMonitors)
            {
                return false;
            }

            return true;
        }
    }
}
