using System;
using System.Windows;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    /// <summary>
    /// A monitor as WindowManager enumerates it: its bounds, work area, DPI, index and device id.
    /// </summary>
    public class DisplayInfo
    {
        public IntPtr MonitorHandle { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public bool IsPrimary { get; set; }
        public Rect WorkArea { get; set; }
        public uint XDpi { get; set; }
        public uint YDpi { get; set; }
        public int MonitorIndex { get; set; }
        public string MonitorDeviceID { get; set; }

        public int ScreenWidth => Right - Left;
        public int ScreenHeight => Bottom - Top;

        public override string ToString()
        {
            return $"DisplayInfo: index={MonitorIndex}, bounds=({Left},{Top},{Right},{Bottom}), workArea={WorkArea}, primary={IsPrimary}, dpi={XDpi}x{YDpi}, deviceId={MonitorDeviceID}";
        }
    }
}
