/*
 * Launches and closes apps through AppLaunchManager on the shared desktop fixture. One test
 * listens to WindowManager's NewWindowOpened event to find the window of the launched process. It
 * then retries closing until WindowManager drops that window. The other test expects each launch
 * that cannot start here to return 1.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using Evritra.Voice.ActionEngine.WindowManagement;
using Xunit;

namespace Evritra.Voice.ActionEngine.Tests
{
    [Collection("Desktop")]
    public class AppLaunchTests
    {
        private static AppLaunchManager Launcher(string type, string execStr) =>
            new AppLaunchManager("app", new AppLaunchParams("app", type, execStr, null, null, null));

        [Fact]
        public void LaunchedAppOpensItsWindowAndCloseEndsIt()
        {
            // Every new window handle is queued so the test can pick the one owned by the launched
            // process. The handler is detached in finally so later tests do not feed this queue.
            var opened = new BlockingCollection<IntPtr>();
            EventHandler<IntPtr> handler = (sender, hWnd) => opened.Add(hWnd);
            WindowManager.Instance.NewWindowOpened += handler;
            var xclock = Launcher(AppLaunchParams.Win32, "/usr/bin/xclock");
            try
            {
                // 0 means the launch succeeded. Single then requires exactly one xclock process to
                // be running.
                Assert.Equal(0, xclock.DoAppLaunch());
                WindowWrapper window = TestApp.WaitForWindowOf(opened, Process.GetProcessesByName("xclock").Single().Id);
                Assert.Equal("/usr/bin/xclock", window.ProcessFileName);

                // Under Mono a process that exits mid-pass makes DoAppClose return 1 having killed nothing, so a retry is sound.
                TestApp.WaitUntil(() => xclock.DoAppClose() == 0, "xclock was not closed");
                TestApp.WaitUntil(() => WindowManager.Instance.GetWindow(window.WindowHandle) == null, "xclock still tracked");
                // Once nothing is left to close, DoAppClose is expected to return 1.
                Assert.Equal(1, xclock.DoAppClose());
            }
            finally
            {
                WindowManager.Instance.NewWindowOpened -= handler;
            }
        }

        [Fact]
        public void LaunchFailsForWhatCannotStartHere()
        {
            // The three cases are a missing executable, a packaged app id absent from the package
            // store, and a settings URI.
            Assert.Equal(1, Launcher(AppLaunchParams.Win32, "/nowhere/app").DoAppLaunch());
            Assert.Equal(1, Launcher(AppLaunchParams.WinRT, "Microsoft.WindowsCalculator_8wekyb3d8bbwe!App").DoAppLaunch());
            Assert.Equal(1, Launcher(AppLaunchParams.URI, "ms-settings:display").DoAppLaunch());
        }
    }
}
