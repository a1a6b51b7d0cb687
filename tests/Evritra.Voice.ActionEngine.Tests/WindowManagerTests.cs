using System.Linq;
using System.Windows;
using Evritra.Voice.ActionEngine.WindowManagement;
using Xunit;

namespace Evritra.Voice.ActionEngine.Tests
{
    [Collection("Desktop")]
    public class WindowManagerTests
    {
        private readonly WindowManager manager = WindowManager.Instance;

        [Fact]
        public void MonitorsAreTheTwoHeadsOfTheDesktop()
        {
            var monitors = manager.GetMonitorList();

            Assert.Equal(2, monitors.Count);
            Assert.Equal(new Rect(0, 0, 1280, 800), monitors[0].WorkArea);
            Assert.True(monitors[0].IsPrimary);
            Assert.Equal(new Rect(1280, 0, 1024, 768), monitors[1].WorkArea);
            Assert.NotEqual(monitors[0].MonitorDeviceID, monitors[1].MonitorDeviceID);
            Assert.All(monitors, m => Assert.Equal(96u, m.XDpi));
            Assert.Equal(0, manager.GetPrimaryDisplayIndex());
            Assert.Equal(1, manager.GetMonitorIdxFromDirection("right"));
            Assert.Equal(1, manager.GetMonitorIdxFromEnumeration(MonitorEnumeration.ExtendedDesktop));
            Assert.Equal(1, manager.ConvertIndexToSystemScreenAPI(1));
            Assert.Equal(1, manager.GetDisplayIndexWithRect(new Rect(1300, 10, 100, 100)));
        }

        [Fact]
        public void NewWindowIsTrackedUntilItCloses()
        {
            using (var app = TestApp.Start("/usr/bin/xterm"))
            {
                var window = manager.GetAllOpenWindows().Single(w => w.WindowHandle == app.Window.WindowHandle);
                Assert.Equal("xterm", window.ProcessName);
                Assert.Equal("/usr/bin/xterm", window.ProcessFileName);
                Assert.Equal("xterm", window.WindowText);
                Assert.False(window.IsWinRT);
            }
        }
    }
}
