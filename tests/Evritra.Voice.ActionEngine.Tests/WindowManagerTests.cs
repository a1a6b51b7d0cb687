/*
 * Integration tests that drive the shared WindowManager singleton on a live two-monitor desktop,
 * starting real X programs through TestApp and checking the results with xUnit asserts. Each test
 * that needs windows opens them in using blocks so they close when the test ends. Because the
 * manager is a process-wide instance, its restore history and event subscriptions carry over
 * between tests. The last test needs no windows and only checks the pure rectangle subtraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Evritra.Voice.ActionEngine.WindowManagement;
using Xunit;

namespace Evritra.Voice.ActionEngine.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, so tests that share this desktop do
    /// not move each other's windows.
    /// </summary>
    [Collection("Desktop")]
    public class WindowManagerTests
    {
        private readonly WindowManager manager = WindowManager.Instance;

        private static TestApp Clock(int left, int top, int width, int height)
        {
            // The xclock geometry string is WIDTHxHEIGHT+X+Y, so Clock(100, 100, 300, 200) passes
            // "-geometry 300x200+100+100".
            return TestApp.Start("/usr/bin/xclock", $"-geometry {width}x{height}+{left}+{top}");
        }

        [Fact]
        public void MonitorsAreTheTwoHeadsOfTheDesktop()
        {
            var monitors = manager.GetMonitorList();

            Assert.Equal(2, monitors.Count);
            // The expected layout is a 1280x800 primary head at the origin with a 1024x768 head
            // directly to its right, starting at x = 1280.
            Assert.Equal(new Rect(0, 0, 1280, 800), monitors[0].WorkArea);
            Assert.True(monitors[0].IsPrimary);
            Assert.Equal(new Rect(1280, 0, 1024, 768), monitors[1].WorkArea);
            Assert.NotEqual(monitors[0].MonitorDeviceID, monitors[1].MonitorDeviceID);
            Assert.All(monitors, m => Assert.Equal(96u, m.XDpi));
            Assert.Equal(0, manager.GetPrimaryDisplayIndex());
            Assert.Equal(1, manager.GetMonitorIdxFromDirection("right"));
            Assert.Equal(1, manager.GetMonitorIdxFromEnumeration(MonitorEnumeration.ExtendedDesktop));
            Assert.Equal(1, manager.ConvertIndexToSystemScreenAPI(1));
            // A rect at x = 1300 lies past 1280, so it falls on monitor 1.
            Assert.Equal(1, manager.GetDisplayIndexWithRect(new Rect(1300, 10, 100, 100)));
        }

        [Fact]
        public void MonitorLookupsRefuseWhatIsNotThere()
        {
            Assert.Equal(-1, manager.GetMonitorIdxFromDirection("up"));
            // With the default argument, index 5 falls back to monitor 0; passing false makes the
            // same lookup throw instead.
            Assert.Equal(0, manager.GetMonitorInfo(5).MonitorIndex);
            Assert.Throws<ArgumentOutOfRangeException>(() => manager.GetMonitorInfo(5, false));
            // A rect that touches no monitor resolves to index 0 rather than to an error value.
            Assert.Equal(0, manager.GetDisplayIndexWithRect(new Rect(5000, 5000, 10, 10)));
        }

        [Fact]
        public void NewWindowIsTrackedUntilItCloses()
        {
            var destroyed = new List<IntPtr>();
            // The handler only records handles, so the assertion after the using block can poll
            // for the event.
            EventHandler<WindowWrapper> onDestroyed = (sender, w) => destroyed.Add(w.WindowHandle);
            manager.WindowDestroyed += onDestroyed;
            IntPtr handle;
            using (var app = TestApp.Start("/usr/bin/xterm"))
            {
                handle = app.Window.WindowHandle;
                // Single also asserts that exactly one tracked window has this handle.
                var window = manager.GetAllOpenWindows().Single(w => w.WindowHandle == handle);
                Assert.Equal("xterm", window.ProcessName);
                Assert.Equal("/usr/bin/xterm", window.ProcessFileName);
                Assert.Equal("xterm", window.WindowText);
                Assert.False(window.IsWinRT);
                Assert.Same(window, manager.GetWindow("xterm"));
                Assert.Same(window, manager.GetMostRecentWindows(1).Single());
                Assert.Same(window, manager.GetReleventForegroundWindow());
                Assert.True(manager.GetZOrder()[handle] >= 0);
                Assert.Contains(handle, manager.GetAllReleventWindowsInZOrder());
            }
            // WindowDestroyed is raised just after the window leaves the list, on the hook's thread.
            TestApp.WaitUntil(() => destroyed.Contains(handle), "WindowDestroyed not raised");
            manager.WindowDestroyed -= onDestroyed;
            Assert.DoesNotContain(manager.GetAllOpenWindows(), w => w.WindowHandle == handle);
        }

        [Fact]
        public void SnapPutsTheWindowOnTheHalfOfTheMonitor()
        {
            using (var app = Clock(100, 100, 300, 200))
            {
                Assert.True(manager.TrySnapWindowTo(app.Window, 1, "right"));
                // The right half of monitor 1 starts at 1280 + 1024 / 2 = 1792 and is 512 wide and
                // the full 768 high.
                Assert.Equal(new Rect(1792, 0, 512, 768), app.Window.WindowRect);
                Assert.Equal(1, app.Window.IdxMonitor);

                // An unknown direction returns false and must leave the earlier snap untouched.
                Assert.False(manager.TrySnapWindowTo(app.Window, 0, "middle"));
                Assert.Equal(new Rect(1792, 0, 512, 768), app.Window.WindowRect);
            }
        }

        [Fact]
        public void MaximizeFillsTheOtherMonitor()
        {
            using (var app = Clock(100, 100, 300, 200))
            {
                Assert.True(manager.TryMaximizeWindowOn(app.Window, 1));
                Assert.Equal(Native.WindowPlacementState.Maximize, app.Window.ShowState);
                // A maximized window fills exactly the work area of monitor 1.
                Assert.Equal(new Rect(1280, 0, 1024, 768), app.Window.WindowRect);
            }
            // -1 maximizes the window on the monitor it is on.
            using (var app = Clock(1400, 100, 300, 200))
            {
                Assert.True(manager.TryMaximizeWindowOn(app.Window, -1));
                Assert.Equal(new Rect(1280, 0, 1024, 768), app.Window.WindowRect);
            }
        }

        [Fact]
        public void MoveCentresTheWindowAndCarriesItAcrossMonitors()
        {
            using (var app = Clock(100, 100, 300, 200))
            {
                // The size is read back from the live window rather than taken as 300x200.
                Size size = app.Window.WindowRect.Size;
                manager.MoveWindowToDirections(app.Window, 0, new List<string> { "center" });
                // For a 300x200 window this gives ((1280 - 300) / 2, (800 - 200) / 2) = (490,
                // 300).
                Assert.Equal(new Rect(new Point((1280 - size.Width) / 2, (800 - size.Height) / 2), size), app.Window.WindowRect);

                // Moving left on monitor 1 puts the left edge at that monitor's left edge, 1280,
                // and the window's monitor index changes to 1.
                manager.MoveWindowToDirection(app.Window, 1, "left");
                Assert.Equal(1280, app.Window.WindowRect.Left);
                Assert.Equal(1, app.Window.IdxMonitor);
            }
        }

        [Fact]
        public void MinimizeAllAndShowDesktopMinimizeEveryWindow()
        {
            using (var first = Clock(0, 0, 200, 200))
            using (var second = Clock(300, 0, 200, 200))
            {
                var windows = new[] { first.Window, second.Window };
                manager.MinimizeAllWindows();
                Assert.All(windows, w => Assert.True(w.WindowStyle.HasFlag(Native.WindowStyle.WS_ICONIC)));
                // Minimized windows are no longer listed as open.
                Assert.Empty(manager.GetAllOpenWindows());

                foreach (var w in windows) w.ShowStateRestoreWrapper();
                Assert.All(windows, w => Assert.False(w.WindowStyle.HasFlag(Native.WindowStyle.WS_ICONIC)));

                manager.ShowDesktop();
                Assert.All(windows, w => Assert.True(w.WindowStyle.HasFlag(Native.WindowStyle.WS_ICONIC)));
            }
        }

        [Fact]
        public void RestoreUndoesTheLastChangeOnce()
        {
            using (var app = Clock(100, 100, 300, 200))
            {
                WindowWrapper w = app.Window;
                Rect before = w.WindowRect;
                // With no recorded change, Restore has nothing to undo and returns false.
                Assert.False(w.Restore());

                manager.TrySnapWindowTo(w, 0, "left");
                Assert.True(manager.IsRecentWindowManipulation);
                Assert.Equal(RestoreAction.WindowManipulation, manager.LastAction);
                Assert.True(w.Restore());
                Assert.Equal(before, w.WindowRect);
                // A second Restore after one undo returns false, so each change is undone only
                // once.
                Assert.False(w.Restore());

                w.Maximize();
                Assert.Equal(Native.WindowPlacementState.Maximize, w.ShowState);
                Assert.True(w.Restore());
                Assert.Equal(Native.WindowPlacementState.ShowNormal, w.ShowState);
                Assert.Equal(before, w.WindowRect);

                w.Minimize();
                Assert.Equal(Native.WindowPlacementState.ShowMinimized, w.ShowState);
                Assert.True(w.Restore());
                Assert.Equal(before, w.WindowRect);

                // Clearing the restore state resets both the recent-manipulation flag and the last
                // action.
                manager.ClearRestoreStates();
                Assert.False(manager.IsRecentWindowManipulation);
                Assert.Equal(RestoreAction.NA, manager.LastAction);
            }
        }

        [Fact]
        public async Task ForceWindowForegroundBringsABackWindowToTheFront()
        {
            using (var back = Clock(0, 0, 200, 200))
            using (var front = Clock(100, 100, 200, 200))
            {
                // The clock started last is expected to hold the foreground.
                Assert.Equal(front.Window.WindowHandle, Native.GetForegroundWindow());
                // The call is awaited with a two-second limit and must report success.
                Assert.True(await WindowManager.ForceWindowForeground(back.Window.WindowHandle, TimeSpan.FromSeconds(2)));
                Assert.Equal(back.Window.WindowHandle, Native.GetForegroundWindow());
            }
        }

        [Fact]
        public void VisibleWindowsLeaveOutOnlyTheCoveredOnes()
        {
            // The covered clock spans (100,100)-(300,300), wholly inside the cover at
            // (50,50)-(450,450); narrow overlaps both wide and cover only in part.
            using (var covered = Clock(100, 100, 200, 200))
            using (var cover = Clock(50, 50, 400, 400))
            using (var wide = Clock(0, 500, 700, 150))
            using (var narrow = Clock(250, 460, 200, 300))
            {
                var visible = manager.GetUserVisibleWindows();

                Assert.DoesNotContain(covered.Window.WindowHandle, visible);
                // Only the fully hidden window is dropped, and the others appear in the reverse of
                // their start order.
                Assert.Equal(new[] { narrow.Window.WindowHandle, wide.Window.WindowHandle, cover.Window.WindowHandle }, visible);
            }
        }

        [Fact]
        public void LeftOverRectsAreThePartsOfTheTargetOutsideTheIntersection()
        {
            // In each call below the first rect is the intersection and the second the target
            // whose remaining parts are listed.
            var square = new Rect(0, 0, 100, 100);

            // Removing the bottom 40 rows of the square leaves only the top 100x60 strip.
            Assert.Equal(new[] { new Rect(0, 0, 100, 60) }, manager.GetLeftOverRects(new Rect(0, 60, 100, 40), square));
            // A hole on the left edge leaves the parts of the left column above and below it,
            // 40x30 each, then the full 60x100 column to its right.
            Assert.Equal(new[] { new Rect(0, 0, 40, 30), new Rect(0, 70, 40, 30), new Rect(40, 0, 60, 100) },
                manager.GetLeftOverRects(new Rect(0, 30, 40, 40), square));
            // A centered hole yields the two full-height side strips first, then the top and
            // bottom pieces of the middle column.
            Assert.Equal(new[] { new Rect(0, 0, 30, 100), new Rect(70, 0, 30, 100), new Rect(30, 0, 40, 30), new Rect(30, 70, 40, 30) },
                manager.GetLeftOverRects(new Rect(30, 30, 40, 40), square));
            Assert.Equal(new[] { new Rect(0, 0, 100, 100), new Rect(200, 0, 100, 100) },
                manager.GetLeftOverRects(new Rect(100, 0, 100, 100), new Rect(0, 0, 300, 100)));
            Assert.Equal(new[] { new Rect(0, 0, 100, 100), new Rect(0, 200, 100, 100) },
                manager.GetLeftOverRects(new Rect(0, 100, 100, 100), new Rect(0, 0, 100, 300)));
        }
    }
}
