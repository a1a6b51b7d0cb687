/*
 * A plain record of a window's text, class name, main window title and native style flags.
 */
namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public struct WC_OptInfo
    {
        public string WindowText;
        public string WindowClassName;
        public string MainWindowTitle;
        public Native.WindowStyle WindowStyle;
        public Native.WindowStyleEx WindowStyleEx;
    }
}
