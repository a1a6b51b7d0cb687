/*
 * Two monitor layouts, primary or extended desktop, each tagged with a camel-case JSON name.
 */
using Newtonsoft.Json;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public enum MonitorEnumeration
    {
        [JsonProperty("primaryDesktop")]
        PrimaryDesktop = 0,
        [JsonProperty("extendedDesktop")]
        ExtendedDesktop = 1,
    }
}
