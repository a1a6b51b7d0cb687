/*
 * Shared setup for tests that need real windows. The assembly runs tests one at a time, and the
 * Desktop collection builds DesktopFixture once for its tests. TestApp starts an X program and
 * returns the window WindowManager reports for its process. Every wait here has a deadline, so a
 * window that never shows or never goes away fails with a TimeoutException instead of hanging the
 * run.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Voice.ActionEngine.WindowManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evritra.Voice.ActionEngine.Tests
{
    /// <summary>
    /// Starts WindowManager on the stand-in desktop, with a window open as on a user's desktop,
    /// and closes that window before any test window opens.
    /// </summary>
    public sealed class DesktopFixture
    {
        public DesktopFixture()
        {
            using (var open = Process.Start(new ProcessStartInfo("/usr/bin/xterm") { UseShellExecute = false }))
            {
                // The foreground window's owning process must be the xterm just started, so an
                // unrelated foreground window does not pass.
                TestApp.WaitUntil(() => Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out uint pid) != 0 && pid == open.Id, "xterm did not open");
                // The start task is waited on a pool thread with a 30-second cap, so a start that
                // never completes fails the fixture instead of blocking.
                Assert.True(Task.Run(() => WindowManager.CreateInstanceInBackground().Wait()).Wait(TimeSpan.FromSeconds(30)), "WindowManager did not start");
                open.Kill();
                // WaitForExit makes sure the xterm is gone before the first test runs.
                open.WaitForExit();
            }
        }
    }

    [CollectionDefinition("Desktop")]
    public class DesktopCollection : ICollectionFixture<DesktopFixture>
    {
    }

    /// <summary>
    /// An X program a test starts, with the window WindowManager registered for it; disposing it
    /// ends the program and waits until WindowManager has dropped the window.
    /// </summary>
    public sealed class TestApp : IDisposable
    {
        public Process Process { get; private set; }
        public WindowWrapper Window { get; private set; }

        public static TestApp Start(string program, string arguments = "")
        {
            var opened = new BlockingCollection<IntPtr>();
            EventHandler<IntPtr> handler = (sender, hWnd) => opened.Add(hWnd);
            // The handler is attached before the process starts, so a window that opens at once is
            // not missed. finally detaches it even when no window shows.
            WindowManager.Instance.NewWindowOpened += handler;
            var app = new TestApp();
            try
            {
                app.Process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
                app.Window = WaitForWindowOf(opened, app.Process.Id);
                return app;
            }
            finally
            {
                WindowManager.Instance.NewWindowOpened -= handler;
            }
        }

        public static WindowWrapper WaitForWindowOf(BlockingCollection<IntPtr> opened, int pid)
        {
            var deadline = DateTime.Now.AddSeconds(20);
            // Each TryTake waits only for the time left until the single 20-second deadline,
            // clamped at zero. Windows of other processes therefore use up the budget instead of
            // resetting it. When the deadline passes, TryTake returns false and the
            // TimeoutException follows.
            while (opened.TryTake(out IntPtr hWnd, deadline - DateTime.Now > TimeSpan.Zero ? deadline - DateTime.Now : TimeSpan.Zero))
            {
                WindowWrapper window = WindowManager.Instance.GetWindow(hWnd);
                // Handles WindowManager does not track (GetWindow returns null) and windows of
                // other processes are skipped.
                if (window != null && window.ProcessID == pid)
                {
                    return window;
                }
            }
            throw new TimeoutException($"no window of process {pid} opened");
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms and gives up once 10 seconds have passed.
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    throw new TimeoutException(what);
                }
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // A process that has already exited is not killed again. Either way, the wait ensures
            // the next step starts without this window still tracked.
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            WaitUntil(() => WindowManager.Instance.GetWindow(Window.WindowHandle) == null, $"{Window} still tracked");
        }
    }
}
