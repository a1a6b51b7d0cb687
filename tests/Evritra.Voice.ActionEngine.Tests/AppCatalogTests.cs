/*
 * Checks AppCataloger through the object AppCataloger.Instance returns, on a machine with no Start
 * Menu folders and no packaged apps. Settings are looked up in a fixed table. Alias edits are
 * expected to reach both the in-memory map and the alias file. AppLaunchParams is expected to keep
 * only values that check out, for each launch type.
 */
using System;
using System.IO;
using Evritra.Voice.ActionEngine.WindowManagement;
using Newtonsoft.Json;
using Xunit;

namespace Evritra.Voice.ActionEngine.Tests
{
    public class AppCatalogTests
    {
        private readonly AppCataloger catalog = AppCataloger.Instance;

        [Fact]
        public void SystemSettingsResolveFromTheFixedTable()
        {
            // The enum member's name comes back as the app name, and the launch is a URI pointing
            // at the settings page.
            Assert.True(catalog.GetAppInfoFromSystemSetting(AppCataloger.SystemSetting.WindowsUpdate, out string name, out AppLaunchParams info));
            Assert.Equal("WindowsUpdate", name);
            Assert.Equal(AppLaunchParams.URI, info.AppType);
            Assert.Equal("ms-settings:windowsupdate", info.ExecStr);

            // For a setting the table lacks, the call returns false and sets both outputs to null.
            Assert.False(catalog.GetAppInfoFromSystemSetting(AppCataloger.SystemSetting.SafeMode, out name, out info));
            Assert.Null(name);
            Assert.Null(info);
        }

        [Fact]
        public void UpdateStopsAtTheMissingStartMenuAndAliasesAreKeptInTheirFile()
        {
            // Mono has no Start Menu folders: Update reads the alias file, here an empty one, then stops at the first folder.
            string aliasFile = ConfigurationFileManager.Instance.CreatePathname("aliases-test", ConfigurationFileManager.WindowManagementFolders.Alias);
            // An empty alias file makes the expected alias map empty, whatever earlier runs left
            // behind.
            File.WriteAllText(aliasFile, "");
            Assert.Throws<ArgumentException>(() => catalog.Update("en", "aliases-test"));
            Assert.Empty(catalog.Aliases);

            // Keys match without regard to case, so "Mail" is found as "mail". The call with a
            // null name must not throw.
            catalog.AddAlias("Mail", "thunderbird");
            catalog.AddAlias(null, "thunderbird");
            Assert.Equal("thunderbird", catalog.Aliases["mail"]);
            // The file keeps the name as given ("Mail"), so AddAlias writes through to disk.
            Assert.Equal("thunderbird", JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(aliasFile))["Mail"]);
            // The alias points at an app the empty catalog lacks, so it does not resolve. A blank
            // name does not resolve either.
            Assert.False(catalog.GetAppInfoFromNameOrAlias("mail", out _, out _));
            Assert.False(catalog.GetAppInfoFromNameOrAlias("  ", out _, out _));

            // Removing by the lower-case name is expected to clear the entry from both the map and
            // the file.
            catalog.RemoveAlias("mail", "thunderbird");
            Assert.False(catalog.Aliases.ContainsKey("Mail"));
            Assert.DoesNotContain("Mail", File.ReadAllText(aliasFile));

            // Update stopped early, so the catalog holds no apps. Lookups by name or by exec
            // string fail, and removing an absent entry must not throw.
            Assert.False(catalog.IsAppInCataloger("browser"));
            Assert.Null(catalog.GetAppInfo("browser"));
            Assert.False(catalog.GetAppNamefromExecStr("/usr/bin/xclock", out _));
            catalog.RemoveCatalogEntry("browser");
            File.Delete(aliasFile);
        }

        [Fact]
        public void LaunchParamsKeepOnlyValidValues()
        {
            // This is a Win32 launch with an existing executable. The name is lower-cased, the
            // missing init file and the empty args become null, and the existing working directory
            // is kept.
            var win32 = new AppLaunchParams("XClock", AppLaunchParams.Win32, "/usr/bin/xclock", "/nowhere/file", "", "/tmp");
            Assert.Equal("xclock", win32.AppName);
            Assert.Equal("/usr/bin/xclock", win32.ExecStr);
            Assert.Null(win32.InitFile);
            Assert.Null(win32.Args);
            Assert.Equal("/tmp", win32.WorkingDir);

            // An executable path that does not exist leaves ExecStr null. An existing executable
            // with a missing working directory keeps ExecStr but nulls WorkingDir.
            Assert.Null(new AppLaunchParams("x", AppLaunchParams.Win32, "/nowhere/x", null, null, "/nowhere").ExecStr);
            Assert.Null(new AppLaunchParams("x", AppLaunchParams.Win32, "/usr/bin/xclock", null, null, "/nowhere").WorkingDir);

            // For WinRT the app user model id is kept as given and the empty name becomes null.
            // %HOME% in the args is expanded, and the working directory is dropped even though
            // /tmp exists.
            var winrt = new AppLaunchParams("", AppLaunchParams.WinRT, "Microsoft.WindowsCalculator_8wekyb3d8bbwe!App", null, "%HOME%", "/tmp");
            Assert.Null(winrt.AppName);
            Assert.Equal("Microsoft.WindowsCalculator_8wekyb3d8bbwe!App", winrt.ExecStr);
            Assert.Equal(Environment.GetEnvironmentVariable("HOME"), winrt.Args);
            Assert.Null(winrt.WorkingDir);

            // A URI keeps even an empty exec string, while a null Win32 exec string stays null.
            Assert.Equal("", new AppLaunchParams("web", AppLaunchParams.URI, "", null, null, null).ExecStr);
            Assert.Null(new AppLaunchParams("x", AppLaunchParams.Win32, null, null, null, null).ExecStr);
            // A refused type is logged and stays unset.
            Assert.Null(new AppLaunchParams("x", "Exe", "/usr/bin/xclock", null, null, null).AppType);
        }
    }
}
