using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Evritra.Voice.ActionEngine.BrowserLaunch;
using Evritra.Voice.ActionEngine.WindowManagement;
using Microsoft.Win32;

namespace LayoutTour
{
    /// <summary>
    /// What a voice assistant does with the library: launch two apps, arrange them, save the layout,
    /// disturb it, reopen it, open a URL and close the apps. Run it in stubs/desktop.sh.
    /// </summary>
    public static class Program
    {
        private static readonly BlockingCollection<IntPtr> opened = new BlockingCollection<IntPtr>();

        public static void Main()
        {
            WindowManager.CreateInstanceInBackground().Wait();
            WindowManager windows = WindowManager.Instance;
            Console.WriteLine($"monitors: {string.Join(", ", windows.GetMonitorList().ConvertAll(m => m.WorkArea.ToString()))}");
            windows.NewWindowOpened += (sender, hWnd) => opened.Add(hWnd);

            var xtermApp = new AppLaunchManager("xterm", new AppLaunchParams("xterm", AppLaunchParams.Win32, "/usr/bin/xterm", null, null, null));
            var xclockApp = new AppLaunchManager("xclock", new AppLaunchParams("xclock", AppLaunchParams.Win32, "/usr/bin/xclock", null, null, null));
            Console.WriteLine($"launch xterm: {xtermApp.DoAppLaunch()}");
            WindowWrapper xterm = NextWindow();
            Console.WriteLine($"launch xclock: {xclockApp.DoAppLaunch()}");
            WindowWrapper xclock = NextWindow();
            Console.WriteLine($"windows opened: {xterm} at {xterm.WindowRect}, {xclock} at {xclock.WindowRect}");

            Console.WriteLine($"snap xterm to the left of monitor 0: {windows.TrySnapWindowTo(xterm, 0, "left")} -> {xterm.WindowRect}");
            Console.WriteLine($"maximize xclock on monitor 1: {windows.TryMaximizeWindowOn(xclock, 1)} -> {xclock.WindowRect} {xclock.ShowState}");

            LayoutManager layouts = LayoutManager.Instance;
            layouts.Initialize("en", "layout-tour");
            Console.WriteLine($"save layout 'tour': {layouts.TrySaveCurrentLayout("tour")}");
            Console.WriteLine($"saved: {layouts.GetLayout("tour")}");

            windows.MoveWindowToDirection(xterm, 1, "center");
            xclock.Minimize();
            Console.WriteLine($"moved away: xterm at {xterm.WindowRect}, xclock {xclock.ShowState}");

            Console.WriteLine($"reopen layout 'tour': {layouts.TryOpenLayoutWithoutLaunch(layouts.GetLayout("tour"))}");
            Console.WriteLine($"after reopening: xterm at {xterm.WindowRect} {xterm.ShowState}, xclock at {xclock.WindowRect} {xclock.ShowState}");

            Console.WriteLine($"open example.com: {OpenUrl("example.com")}");

            Console.WriteLine($"close xterm: {xtermApp.DoAppClose()}");
            WaitUntilClosed(xterm);
            Console.WriteLine($"close xclock: {xclockApp.DoAppClose()}");
            WaitUntilClosed(xclock);
            Console.WriteLine($"open windows left: {windows.GetAllOpenWindows(true).Count}");
        }

        private static WindowWrapper NextWindow()
        {
            if (!opened.TryTake(out IntPtr hWnd, TimeSpan.FromSeconds(20)))
            {
                throw new TimeoutException("no window opened");
            }
            return WindowManager.Instance.GetWindow(hWnd);
        }

        private static void WaitUntilClosed(WindowWrapper window)
        {
            var watch = Stopwatch.StartNew();
            while (WindowManager.Instance.GetWindow(window.WindowHandle) != null && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Installs stubs/browser as Chrome, the default browser, and opens the URL in it.
        /// </summary>
        private static string OpenUrl(string url)
        {
            string browser = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "../../../../../stubs/browser/browser"));
            string log = Path.Combine(Path.GetTempPath(), "layout-tour-browser.log");
            File.Delete(log);
            Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", log);
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe")) key.SetValue("", browser);
            using (var key = Registry.CurrentUser.CreateSubKey(BrowserLaunchParams.UserChoiceKey)) key.SetValue("Progid", "ChromeHTML");

            bool launched = BrowserLaunchManager.Instance.LaunchBrowser(url);
            var watch = Stopwatch.StartNew();
            while (!File.Exists(log) && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                System.Threading.Thread.Sleep(50);
            }
            return $"{launched}, the browser got: {(File.Exists(log) ? File.ReadAllText(log).Trim() : "nothing")}";
        }
    }
}
