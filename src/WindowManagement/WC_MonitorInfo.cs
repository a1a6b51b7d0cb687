/*
 * A plain data record of a window: maximized and minimized flags, a four-part fractional
 * placement, window and monitor rectangles, native placement, a monitor index with a monitor
 * count, and DPI.
 */
using System.Windows;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public struct WC_MonitorInfo
    {
        public bool IsMaximized;
        public bool IsMinimized;
        public (double frac_left, double frac_top, double frac_width, double frac_height) PlacementFrac;
        public Rect WindowRect;
        public Native.WINDOWPLACEMENT WindowPlacement;
        public Rect MonitorRect;
        public int IdxMonitor;
        public int NumMonitors;
        public uint XDpi;
        public uint YDpi;
    }
}
