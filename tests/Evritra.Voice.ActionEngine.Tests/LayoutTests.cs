/*
 * Exercises LayoutManager on the shared desktop with real xterm and xclock windows. The tests save
 * the open windows as a layout and read it back from the layouts file. They also rename, edit and
 * remove stored layouts, reopen layouts with and without launching missing apps, and match saved
 * apps to open window groups. Each test starts from a deleted file that Initialize then reads, and
 * Dispose deletes the file again. Each TestApp sits in a using block, so its window has left
 * WindowManager before the next step counts windows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Evritra.Voice.ActionEngine.WindowManagement;
using Xunit;

namespace Evritra.Voice.ActionEngine.Tests
{
    [Collection("Desktop")]
    public sealed class LayoutTests : IDisposable
    {
        private const string LayoutsFile = "layouts-test";
        private readonly LayoutManager layouts = LayoutManager.Instance;
        /// <summary>
        /// The path is computed once per instance, so the constructor and Dispose delete the same
        /// file.
        /// </summary>
        private readonly string path = ConfigurationFileManager.Instance.CreatePathname(LayoutsFile, ConfigurationFileManager.WindowManagementFolders.Layouts);

        public LayoutTests()
        {
            // Deleting the file before Initialize keeps layouts saved by earlier tests out of this
            // one.
            File.Delete(path);
            layouts.Initialize("en", LayoutsFile);
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        /// <summary>
        /// The geometry arguments fix each window's size and place, so saved rectangles can be
        /// compared with what WindowManager reports.
        /// </summary>
        private static TestApp Clock(int left, int top) => TestApp.Start("/usr/bin/xclock", $"-geometry 200x200+{left}+{top}");

        private static TestApp Term(int left, int top, string title) => TestApp.Start("/usr/bin/xterm", $"-geometry 40x10+{left}+{top} -T {title}");

        /// <summary>
        /// Class name and style are copied from an open window, so the test can vary only the
        /// process name and window text when matching.
        /// </summary>
        private static AppConfig SavedApp(string processName, string windowText, WindowWrapper like)
        {
            var optInfo = new WC_OptInfo { WindowText = windowText, WindowClassName = like.WindowClassName, WindowStyle = like.WindowStyle };
            var window = new WindowConfig(false, processName, like.ProcessFileName, false, new WC_MonitorInfo(), optInfo, Guid.Empty);
            return new AppConfig(new List<WindowConfig> { window }, false, processName,
                new AppLaunchParams(processName, AppLaunchParams.Win32, like.ProcessFileName, null, null, null));
        }

        [Fact]
        public void SaveRecordsEveryVisibleWindowAndInitializeReadsItBack()
        {
            // The fixture closed its window, so with no test window open the save is refused.
            Assert.Equal(LayoutManager.TrySaveCurrentLayoutResult.Fail_NoActiveWindow, layouts.TrySaveCurrentLayout("empty"));

            using (var first = Term(0, 0, "first"))
            using (var second = Term(600, 0, "second"))
            using (var clock = Clock(1400, 100))
            {
                Assert.Equal(LayoutManager.TrySaveCurrentLayoutResult.Success, layouts.TrySaveCurrentLayout("work"));

                // Initialize rereads the file, so the checks below test what was written rather
                // than the in-memory copy.
                layouts.Initialize("en", LayoutsFile);
                Layout work = layouts.GetLayout("work");
                Assert.Equal(new[] { "xclock", "xterm", "xterm" }, work.AppConfigs.Select(a => a.ProcessName).OrderBy(n => n));
                WindowConfig saved = work.AppConfigs.Single(a => a.ProcessName == "xclock").WinConfigs.Single();
                Assert.Equal(clock.Window.WindowRect, saved.MonitorInfo.WindowRect);
                Assert.Equal(1, saved.MonitorInfo.IdxMonitor);
                // Placement is kept both as the absolute rectangle and as fractions on the
                // monitor. For the clock at +1400+100 on monitor 1, the expected fractions are
                // 120/1024 and 100/768.
                Assert.Equal((120 / 1024.0, 100 / 768.0), (saved.MonitorInfo.PlacementFrac.frac_left, saved.MonitorInfo.PlacementFrac.frac_top));
                // The monitor configuration generated now must match the stored one.
                // LoadLayoutReplug is expected to return false here.
                Assert.True(layouts.GenerateCurrentMonitorConfig().Compares(work.MonitorConfig));
                Assert.False(layouts.LoadLayoutReplug());
            }
        }

        [Fact]
        public void StoredLayoutsAreRenamedEditedAndRemovedOnDisk()
        {
            using (var first = Term(0, 0, "first"))
            using (var clock = Clock(600, 100))
            {
                // The windows close right after saving, so every later step works only on stored
                // data.
                layouts.TrySaveCurrentLayout("work");
            }
            layouts.UpdateLayoutName("work", "office");
            // A layout with a null name is expected to be absent after rereading. The named one
            // without a monitor configuration is kept.
            layouts.AddLayout(new Layout(null, new List<AppConfig>(), 2, null));
            layouts.AddLayout(new Layout("broken", new List<AppConfig>(), 1, null));

            layouts.Initialize("en", LayoutsFile);
            Assert.Null(layouts.GetLayout("work"));
            Assert.Equal(new[] { "broken", "office" }, layouts.LayoutList.Keys.OrderBy(k => k));
            var items = layouts.GetLayoutDataGridItems().ToDictionary(i => i.LayoutName);
            // NumWindows counts the terminal and the clock saved in office.
            Assert.Equal(2, items["office"].NumWindows);
            Assert.False(items["office"].IsCorrupted);
            // A layout stored without a monitor configuration is flagged as corrupted.
            Assert.True(items["broken"].IsCorrupted);
            // A window item whose exec string is a packaged app id gets no icon.
            Assert.Null(new LayoutDataGridItem.WindowDataGridItem { ExecStr = "Microsoft.WindowsCalculator_8wekyb3d8bbwe!App" }.AppIcon);

            // A misspelled name finds office as the first candidate, while a name sharing nothing
            // finds none.
            Assert.True(layouts.FuzzySearchLayout("ofice", out List<string> found));
            Assert.Equal("office", found.First());
            Assert.False(layouts.FuzzySearchLayout("zzzz", out found));

            // The clock's row is found by either app name or exec string, because the test accepts
            // either being set. Its id selects the window to delete.
            string xclockId = items["office"].WindowDataGridItems.Single(w => w.AppName == "xclock" || w.ExecStr == "/usr/bin/xclock").WindowDataId;
            Assert.True(layouts.DeleteWindowfromLayout("office", xclockId));
            Assert.False(layouts.DeleteWindowfromLayout("unknown", xclockId));
            // The reread below shows both the removal and the window deletion reached the file:
            // only office is left, holding just the xterm.
            layouts.RemoveLayout("broken");

            layouts.Initialize("en", LayoutsFile);
            Assert.Equal(new[] { "office" }, layouts.LayoutList.Keys);
            Assert.Equal("xterm", layouts.GetLayout("office").AppConfigs.Single().ProcessName);
        }

        [Fact]
        public void OpeningWithoutLaunchPutsTheOpenWindowsBack()
        {
            using (var term = Term(0, 0, "notes"))
            using (var clock = Clock(600, 100))
            {
                Rect termRect = term.Window.WindowRect, clockRect = clock.Window.WindowRect;
                layouts.TrySaveCurrentLayout("work");

                // Snapping the clock and minimizing the terminal means reopening must move the
                // clock and restore the terminal.
                WindowManager.Instance.TrySnapWindowTo(clock.Window, 1, "left");
                term.Window.Minimize();

                // Both windows are expected back at their saved rectangles, with the terminal
                // shown normally again.
                Assert.Equal(LayoutManager.TryOpenLayoutResult.Success, layouts.TryOpenLayoutWithoutLaunch(layouts.GetLayout("work")));
                Assert.Equal(clockRect, clock.Window.WindowRect);
                Assert.Equal(termRect, term.Window.WindowRect);
                Assert.Equal(Native.WindowPlacementState.ShowNormal, term.Window.ShowState);
            }
            // A layout stored before monitor configurations were kept has none.
            Assert.Equal(LayoutManager.TryOpenLayoutResult.Success, layouts.TryOpenLayoutWithoutLaunch(new Layout("old", new List<AppConfig>(), 2, null), false));
        }

        [Fact]
        public void OpeningLaunchesTheAppsTheLayoutLacks()
        {
            // The clock's rectangle is kept after it closes, to check that the relaunched clock
            // lands in the same place.
            Rect clockRect;
            using (var term = Term(0, 0, "notes"))
            {
                using (var clock = Clock(1500, 300))
                {
                    clockRect = clock.Window.WindowRect;
                    layouts.TrySaveCurrentLayout("work");
                }
                Layout work = layouts.GetLayout("work");
                // The test relies on each GetLayout call returning a separate copy: changing
                // otherMonitors' screen width must leave work still openable.
                Layout otherMonitors = layouts.GetLayout("work");
                otherMonitors.MonitorConfig.VirScreenWidth = 1280;
                // This copy shares work's apps but has no monitor configuration.
                layouts.AddLayout(new Layout("broken", work.AppConfigs, 2, null));

                // Both refusals happen before anything launches, as the empty process list below
                // confirms.
                Assert.Equal(LayoutManager.TryOpenLayoutResult.Fail_LayoutDataCorrupted, layouts.TryOpenLayout(layouts.GetLayout("broken"), out _));
                Assert.Equal(LayoutManager.TryOpenLayoutResult.Fail_MonitorConfigNotMatch, layouts.TryOpenLayout(otherMonitors, out _));
                Assert.Empty(Process.GetProcessesByName("xclock"));

                // The terminal is open and the clock is missing, so opening should launch only the
                // clock, with 0 failed launches.
                Assert.Equal(LayoutManager.TryOpenLayoutResult.Success, layouts.TryOpenLayout(work, out int failed));
                Assert.Equal(0, failed);
                WindowWrapper launched = null;
                // Being tracked and sitting at the saved rectangle are polled together, so the
                // test passes only once the launched clock is also placed.
                TestApp.WaitUntil(() => (launched = WindowManager.Instance.GetAllOpenWindows().FirstOrDefault(w => w.ProcessName == "xclock")) != null
                    && launched.WindowRect == clockRect, "the layout's xclock was not launched and placed");
                // The launched clock is not a TestApp, so it is killed here and its window waited
                // out by hand.
                Process.GetProcessById((int)launched.ProcessID).Kill();
                TestApp.WaitUntil(() => WindowManager.Instance.GetWindow(launched.WindowHandle) == null, "xclock still tracked");
            }
        }

        [Fact]
        public void BestMatchIsTakenAmongTheGroupsThatSurviveEachPass()
        {
            // The titles share a prefix with the saved text "abcdefghij": 9 characters for a, 5
            // for b and 4 for c.
            using (var a = Term(0, 0, "abcdefghiz"))
            using (var b = Term(0, 300, "abcdezzzzz"))
            using (var c = Term(0, 600, "abcdzzzzzz"))
            {
                AppConfig saved = SavedApp("xterm", "abcdefghij", a.Window);
                var groups = new List<List<WindowWrapper>>
                {
                    new List<WindowWrapper> { a.Window, a.Window },
                    new List<WindowWrapper> { b.Window },
                    new List<WindowWrapper> { c.Window },
                };

                // Group a holds two windows against the single saved one, and the expected pick is
                // b, not a. The chosen group is removed from groups, leaving two.
                Assert.True(layouts.AppAlreadyExist(saved, ref groups, out List<WindowWrapper> group));
                Assert.Same(b.Window, group.Single());
                Assert.Equal(2, groups.Count);
                // No remaining group belongs to an xclock process, so nothing matches.
                Assert.False(layouts.AppAlreadyExist(SavedApp("xclock", "xclock", a.Window), ref groups, out group));
            }
        }
    }
}
