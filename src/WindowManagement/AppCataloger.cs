namespace Evritra.Voice.ActionEngine.WindowManagement
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows;
    using Evritra.Voice.ActionEngine;
    using Evritra.Voice.FuzzyMatching;
    using Evritra.Voice.FuzzyMatching.Extensions;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using Win = Windows;

    /// <summary>
    /// AppCataloger class.
    /// </summary>
    public partial class AppCataloger
    {
        /// <summary>
        /// Name of this class, used by logger.
        /// </summary>
        private const string className = nameof(AppCataloger);

        /// <summary>
        /// An instance of AppCataloger. Use this instance to access AppCataloger.
        /// </summary>
        public static AppCataloger Instance => lazyInstance.Value;

        /// <summary>
        /// Defines the default app.
        /// </summary>
        private enum DefaultApp
        {
            /// <summary>
            /// Browser app.
            /// </summary>
            [JsonProperty("browser")]
            Browser,

            /// <summary>
            /// Email app.
            /// </summary>
            [JsonProperty("email")]
            Email,

            /// <summary>
            /// Photo app.
            /// </summary>
            [JsonProperty("photos")]
            Photos
        }

        /// <summary>
        /// Defines the System setting.
        /// </summary>
        public enum SystemSetting
        {
            /// <summary>
            /// Battery app.
            /// </summary>
            [JsonProperty("battery")]
            Battery,

            /// <summary>
            /// Bluetooth app.
            /// </summary>
            [JsonProperty("bluetooth")]
            Bluetooth,

            /// <summary>
            /// Computer management app.
            /// </summary>
            [JsonProperty("computerManagement")]
            ComputerManagement,

            /// <summary>
            /// Control panel app.
            /// </summary>
            [JsonProperty("controlPanel")]
            ControlPanel,

            /// <summary>
            /// Date and time app.
            /// </summary>
            [JsonProperty("dateAndTime")]
            DateAndTime,

            /// <summary>
            /// Desktop background app.
            /// </summary>
            [JsonProperty("desktopBackground")]
            DesktopBackground,

            /// <summary>
            /// Device manager app.
            /// </summary>
            [JsonProperty("deviceManager")]
            DeviceManager,

            /// <summary>
            /// Disk management app.
            /// </summary>
            [JsonProperty("diskManagement")]
            DiskManagement,

            /// <summary>
            /// Display app.
            /// </summary>
            [JsonProperty("display")]
            Display,

            /// <summary>
            /// File explorer app.
            /// </summary>
            [JsonProperty("fileExplorer")]
            FileExplorer,

            /// <summary>
            /// Local services app.
            /// </summary>
            [JsonProperty("localServices")]
            LocalServices,

            /// <summary>
            /// Network app.
            /// </summary>
            [JsonProperty("network")]
            Network,

            /// <summary>
            /// Power and sleep app.
            /// </summary>
            [JsonProperty("powerAndSleep")]
            PowerAndSleep,

            /// <summary>
            /// Power options app.
            /// </summary>
            [JsonProperty("powerOptions")]
            PowerOptions,

            /// <summary>
            /// Programs and Features app.
            /// </summary>
            [JsonProperty("programsAndFeatures")]
            ProgramsAndFeatures,

            /// <summary>
            /// Projection app.
            /// </summary>
            [JsonProperty("projection")]
            Projection,

            /// <summary>
            /// Resolution app.
            /// </summary>
            [JsonProperty("resolution")]
            Resolution,

            /// <summary>
            /// Safe mode app.
            /// </summary>
            [JsonProperty("safeMode")]
            SafeMode,

            /// <summary>
            /// ScheduleMmanagement app.
            /// </summary>
            [JsonProperty("scheduleManagement")]
            ScheduleManagement,

            /// <summary>
            /// Security app.
            /// </summary>
            [JsonProperty("security")]
            Security,

            /// <summary>
            /// Sound Control Panel app.
            /// </summary>
            [JsonProperty("soundControlPanel")]
            SoundControlPanel,

            /// <summary>
            /// Sound options app.
            /// </summary>
            [JsonProperty("soundMixerOptions")]
            SoundMixerOptions,

            /// <summary>
            /// Task manager app.
            /// </summary>
            [JsonProperty("taskManager")]
            TaskManager,

            /// <summary>
            /// Volume app.
            /// </summary>
            [JsonProperty("volume")]
            Volume,

            /// <summary>
            /// Volume mixer app.
            /// </summary>
            [JsonProperty("volumeMixer")]
            VolumeMixer,

            /// <summary>
            /// Windows app.
            /// </summary>
            [JsonProperty("windows")]
            Windows,

            /// <summary>
            /// Windows update app.
            /// </summary>
            [JsonProperty("windowsUpdate")]
            WindowsUpdate
        }

        /// <summary>
        /// File path for Windows app.
        /// </summary>
        private static readonly string SystemWideMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) ?? string.Empty;

        /// <summary>
        /// File path for Windows app.
        /// </summary>
        private static readonly string UserMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) ?? string.Empty;

        /// <summary>
        /// Definition for Program files file path.
        /// </summary>
        private static readonly string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// Definition for Progrma FIles (x86) file path.
        /// </summary>
        private static readonly string progFiles86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        /// <summary>
        /// Definition for system32 file path.
        /// </summary>
        private static readonly string system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);

        /// <summary>
        /// Definition for Windows file path.
        /// </summary>
        private static readonly string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        /// <summary>
        /// Dictionary of systemsettings to strings and names.
        /// </summary>
        private static readonly Dictionary<SystemSetting, AppLaunchParams> SystemSettingsDict =
            new Dictionary<SystemSetting, AppLaunchParams>
            {
                { SystemSetting.Battery, new AppLaunchParams("battery settings", "URI", "ms-settings:batterysaver", null, null, null) },
                { SystemSetting.Bluetooth, new AppLaunchParams("bluetooth settings", "URI", "ms-settings:bluetooth", null, null, null) },
                { SystemSetting.ComputerManagement, new AppLaunchParams("computer management", "Win32", system32 + "\\compmgmt.msc", null, null, system32) },
                { SystemSetting.ControlPanel, new AppLaunchParams("control panel", "Win32", system32 + "\\control.exe", null, null, system32) },
                { SystemSetting.DateAndTime, new AppLaunchParams("date & time settings", "URI", "ms-settings:dateandtime", null, null, null) },
                { SystemSetting.DesktopBackground, new AppLaunchParams("desktop background settings", "URI", "ms-settings:personalization-background", null, null, null) },
                { SystemSetting.DeviceManager, new AppLaunchParams("device manager", "Win32", system32 + "\\devmgmt.msc", null, null, system32) },
                { SystemSetting.DiskManagement, new AppLaunchParams("disk management", "Win32", system32 + "\\diskmgmt.msc", null, null, system32) },
                { SystemSetting.Display, new AppLaunchParams("display settings", "URI", "ms-settings:display", null, null, null) },
                { SystemSetting.FileExplorer, new AppLaunchParams("file explorer", "Win32", windowsDir + "\\explorer.exe", null, @"shell:MyComputerFolder", windowsDir) },
                { SystemSetting.LocalServices, new AppLaunchParams("services", "Win32", system32 + "\\services.msc", null, null, system32) },
                { SystemSetting.Network, new AppLaunchParams("network settings", "URI", "ms-settings:network", null, null, null) },
                { SystemSetting.PowerAndSleep, new AppLaunchParams("power and sleep settings", "URI", "ms-settings:powersleep", null, null, null) },
                { SystemSetting.PowerOptions, new AppLaunchParams("power options", "Win32", system32 + "\\powercfg.cpl", null, null, system32) },
                { SystemSetting.ProgramsAndFeatures, new AppLaunchParams("programs and features", "Win32", system32 + "\\appwiz.cpl", null, null, system32) },
                { SystemSetting.Projection, new AppLaunchParams("projection settings", "URI", "ms-settings-displays-topology:projection", null, null, null) },
                { SystemSetting.Resolution, new AppLaunchParams("resolution settings", "URI", "ms-settings:display", null, null, null) },
                { SystemSetting.ScheduleManagement, new AppLaunchParams("task scheduler", "Win32", system32 + "\\taskschd.msc", null, null, system32) },
                { SystemSetting.Security, new AppLaunchParams("security settings", "URI", "ms-settings:windowsdefender", null, null, null) },
                { SystemSetting.SoundControlPanel, new AppLaunchParams("sound control panel", "Win32", system32 + "\\mmsys.cpl", null, null, system32) },
                { SystemSetting.SoundMixerOptions, new AppLaunchParams("sound mixer options", "URI", "ms-settings:apps-volume", null, null, null) },
                { SystemSetting.TaskManager, new AppLaunchParams("task manager", "Win32", system32 + "\\taskmgr.exe", null, null, system32) },
                { SystemSetting.Volume, new AppLaunchParams("volume settings", "URI", "ms-settings:sound", null, null, null) },
                { SystemSetting.VolumeMixer, new AppLaunchParams("volume mixer", "Win32", system32 + "\\sndvol.exe", null, null, system32) },
                { SystemSetting.Windows, new AppLaunchParams("windows settings", "URI", "ms-settings:", null, null, null) },
                { SystemSetting.WindowsUpdate, new AppLaunchParams("windows update", "URI", "ms-settings:windowsupdate", null, null, null) }
            };

        /// <summary>
        /// Dictionary of default apps to names.
        /// </summary>
        private static readonly Dictionary<DefaultApp, string> DefaultAppsDict =
            new Dictionary<DefaultApp, string>
            {
                { DefaultApp.Browser, "https:" },
                { DefaultApp.Email, "mailto:" },
                { DefaultApp.Photos, "ms-photos:" }
            };

        /// <summary>
        /// Lazy instance of this singleton class.
        /// </summary>
        private static readonly Lazy<AppCataloger> lazyInstance = new Lazy<AppCataloger>(() => new AppCataloger());

        /// <summary>
        /// Logger instance.
        /// </summary>
        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<AppCataloger>();

        /// <summary>
        /// List of applications names mapping to execution paths.
        /// </summary>
        private SortedDictionary<string, AppLaunchParams> appExecList = null;

        /// <summary>
        /// List of paths mapping to applications names.
        /// </summary>
        private SortedDictionary<string, string> reverseAppList = null;

        /// <summary>
        /// List of alias names mapping to applications names.
        /// </summary>
        private SortedDictionary<string, string> appAliasList = null;

        /// <summary>
        /// List of all known applications in catalog.
        /// </summary>
        private SortedDictionary<string, string> fuzzyLookupList = null;

        /// <summary>
        /// The alias UDE.
        /// </summary>
        private string appAliasFilename = ConfigurationFileManager.Instance.CreatePathname(
                                                "alias.json",
                                                ConfigurationFileManager.WindowManagementFolders.Alias);

        /// <summary>
        /// Seperator for fuzzy matching.
        /// </summary>
        public const string FUZZ_DELIMITER = " *** ";

        /// <summary>
        /// Max length of features.
        /// </summary>
        public const int MaxFeatureLength = 38;

        /// <summary>
        /// Max length of GUIDs.
        /// </summary>
        public const int MaxGuidLength = 38;

        /// <summary>
        /// Max length of paths.
        /// </summary>
        public const int MaxPathLength = 1024;

        /// <summary>
        /// Prevents a default instance of the <see cref="AppCataloger"/> class from being created.
        /// </summary>
        private AppCataloger()
        {
            this.logger.LogInformation(className, className, $"{nameof(AppCataloger)} private constructor");
        }

        /// <summary>
        /// Covert all KnownApps to the current AppCataloger
        /// Use backup json file if not get right language setting
        /// </summary>
        /// <param name="language">language of GUI</param>
        /// <param name="filename">The filename.</param>
        public void Update(string language, string filename)
        {
            // An empty filename keeps the alias file chosen before, so repeated calls reuse the
            // last path.
            this.appAliasFilename = string.IsNullOrEmpty(filename) ? this.appAliasFilename : ConfigurationFileManager.Instance.CreatePathname(filename, ConfigurationFileManager.WindowManagementFolders.Alias);
            this.LoadAliasUDE();

            // Instantiate and clear out the dictionaries. Pass in our KeyComparer to the SortedDictionary.
            this.appExecList = new SortedDictionary<string, AppLaunchParams>(new KeyComparer());
            this.reverseAppList = new SortedDictionary<string, string>(new KeyComparer());

            // Get the Win32 apps first.
            this.GetAllWin32Apps();

            // Pick these out second, so that if a WinRT app and a Win32 app have the
            // same display name, the WinRT app will be prefered
            try
            {
                this.GetAllWinRTApps();
            }
            catch (MissingMethodException e)
            {
                this.logger.LogError(className, nameof(this.Update), $"AppCataloger.GetAllWinRTApps: {nameof(MissingMethodException)}: {e.Message}" +
                            ". Cannot catalog WinRT apps because you have old Windows version!");
            }

            // Get any special apps
            this.GetSpecialApps(language);

            // for playing around, it's easier to add this Uris manually.
            this.GetSystemSettingsAndDefaultApps();

            // After we have all the entries, update the method to launch the app:
            this.CheckCatalog();

            // Update the fuzzy lookup dictionary
            this.BuildFuzzyLookup();
            this.logger.LogInformation(className, nameof(this.Update), "After update, AppCataloger contents:" + Environment.NewLine + "\t" + string.Join(Environment.NewLine + "\t", this.appExecList.Select(x => x.Key + ": " + x.Value.ExecStr + " " + x.Value.Args).OrderBy(x => x)));
        }

        /// <summary>
        /// Gets the system settings and default apps.
        /// </summary>
        private void GetSystemSettingsAndDefaultApps()
        {
            foreach (var defaultApp in DefaultAppsDict)
            {
                // Enum names are lowercased ("browser", "email", "photos"), and a cataloged app
                // that already has that name keeps its entry.
                if (!this.appExecList.ContainsKey(defaultApp.Key.ToString().ToLowerInvariant()))
                {
                    this.appExecList.Add(defaultApp.Key.ToString().ToLowerInvariant(), new AppLaunchParams(defaultApp.Key.ToString().ToLowerInvariant(), "URI", defaultApp.Value, null, null, null));
                }
                else
                {
                    this.logger.LogDebug(className, nameof(this.GetSystemSettingsAndDefaultApps), $"Duplicate entry for {defaultApp.Key}. Skipping.");
                }
            }
        }


        /// <summary>
        /// Is the given appName in catalog?.
        /// </summary>
        /// <param name="appName">Name of the app.</param>
        /// <returns>- appInfo associated with appName in catalog. Null if appName is not in cataloger.</returns>
        public AppLaunchParams GetAppInfo(string appName)
        {
            if (!this.IsAppInCataloger(appName))
            {
                return null;
            }

            // Keys are looked up in lowercase, so a name given in any case finds the same entry.
            this.appExecList.TryGetValue(appName.ToLowerInvariant(), out AppLaunchParams appInfo);

            return appInfo;
        }

        /// <summary>
        /// Gets the app names.
        /// </summary>
        public IReadOnlyCollection<string> AppNames => this.appExecList.Keys;

        /// <summary>
        /// Gets the app info from name or alias.
        /// </summary>
        /// <param name="appOrAliasName">Name of the application.</param>
        /// <param name="appName">Name of the application.</param>
        /// <param name="appInfo">The application information.</param>
        /// <returns>True if appName exists as a key in the catalog.</returns>
        public bool GetAppInfoFromNameOrAlias(string appOrAliasName, out string appName, out AppLaunchParams appInfo)
        {
            appName = null;
            appInfo = null;
            string key = appOrAliasName.ToLowerInvariant();

            // The key is lowercased before this check, so a null argument throws before the blank
            // test is reached.
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // first try the application names,
            if (this.appExecList.TryGetValue(key, out appInfo))
            {
                // The name is returned as the caller spelled it, not in its lowercased key form.
                appName = appOrAliasName;
                return true;
            }

            // then try the alias names.
            return ((this.appAliasList.TryGetValue(key, out appName) ||
                this.fuzzyLookupList.TryGetValue(key, out appName) ||
                this.FuzzySearchAppName(key, out appName)) &&
                this.appExecList.TryGetValue(appName, out appInfo));
        }

        /// <summary>
        /// Gets the app info from system setting.
        /// </summary>
        /// <param name="setting">The setting.</param>
        /// <param name="appName">Name of the application.</param>
        /// <param name="appInfo">The application information.</param>
        /// <returns>True if setting is a valid system setting.</returns>
        public bool GetAppInfoFromSystemSetting(SystemSetting setting, out string appName, out AppLaunchParams appInfo)
        {
            // System settings come from the fixed table, not from the catalog, so they resolve
            // even before Update has run.
            if (!SystemSettingsDict.TryGetValue(setting, out appInfo))
            {
                appName = null;
                appInfo = null;
                return false;
            }

            // The name returned is the enum member name, for example "WindowsUpdate", not the
            // display name stored in SystemSettingsDict.
            appName = setting.ToString();

            return true;
        }

        /// <summary>
        /// Gets the aliases.
        /// </summary>
        /// <value>
        /// The aliases.
        /// </value>
        public IReadOnlyDictionary<string, string> Aliases => this.appAliasList;

        /// <summary>
        /// Is given appName in catalog?. this differs from query in that this does not update the info.
        /// </summary>
        /// <param name="appName">The applicaiton name.</param>
        /// <returns>bool if app name is in cataloger.</returns>
        public bool IsAppInCataloger(string appName)
        {
            // Returns false before the first Update, while the catalog is still null or empty.
            return !this.appExecList.IsNullOrEmpty() && this.appExecList.ContainsKey(appName.ToLowerInvariant());
        }

        /// <summary>
        /// Get the appname for a given exec string.
        /// </summary>
        /// <param name="execStr"> The exe executable string.</param>
        /// <param name="appName">The name of app got with execStr.</param>
        /// <returns>true to searching successfully.</returns>
        public bool GetAppNamefromExecStr(string execStr, out string appName)
        {
            // Executable strings are lowercased before lookup. WinRT ids are stored as given, so
            // an id with capitals matches only if KeyComparer ignores case.
            execStr = execStr.ToLowerInvariant();
            appName = string.Empty;
            if (this.reverseAppList.IsNullOrEmpty())
            {
                return false;
            }

            if (this.reverseAppList.ContainsKey(execStr))
            {
                appName = this.reverseAppList[execStr];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Build the dictionary that can be used to match incomplete application names.
        /// </summary>
        private void BuildFuzzyLookup()
        {
            // This maps every sequence produced by ShingleFilter(1) to all app names that contain
            // it. A sequence that is itself a full app name is left out, so an exact name still
            // resolves directly.
            var fuzzyLookup = new Dictionary<string, List<string>>();

            // Loop over all appExec entries
            foreach (string key in this.appExecList.Keys)
            {
                // Loop over all one letter sequences within the key
                foreach (string name in key.ShingleFilter(1))
                {
                    // Check that the letter sequence does not match any app name (this can happen if a single word is the app name
                    if (!this.appExecList.Keys.Contains(name))
                    {
                        // If this is the first time seeing the letter sequence, add an entry in the dictionary
                        if (!fuzzyLookup.ContainsKey(name))
                        {
                            fuzzyLookup.Add(name, new List<string>());
                        }

                        // Add this app name to the list of apps this sequence can match to
                        fuzzyLookup[name].Add(key);
                    }
                }
            }

            // Write down the data in the member variable
            this.fuzzyLookupList = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in fuzzyLookup)
            {
                // When a sequence belongs to more than one app, the names are stored as one string
                // joined by FUZZ_DELIMITER, in catalog key order.
                this.fuzzyLookupList[entry.Key] = string.Join(FUZZ_DELIMITER, entry.Value);
            }
        }

        /// <summary>
        /// Sanity check for catalog.
        /// </summary>
        public void CheckCatalog()
        {
            foreach (var appName in this.appExecList)
            {
            }
        }

        /// <summary>
        /// Gets the special apps.
        /// </summary>
        /// <param name="language">The language.</param>
        private void GetSpecialApps(string language)
        {
            this.ManualAddSpecialApps(language);
        }

        /// <summary>
        /// Updates the manual special apps.
        /// </summary>
        /// <param name="language">The language.</param>
        private void ManualAddSpecialApps(string language)
        {
            this.logger.LogInformation(className, nameof(this.ManualAddSpecialApps), $"Updating manually App entity list for special apps, language is {language}");

            string expFile = Path.Combine(windowsDir, "explorer.exe");
            // Extra names are added only for the "zh" and "chinese" values, and only when
            // explorer.exe exists. Any other language adds nothing.
            switch (language)
            {
                case "zh" when File.Exists(expFile):
                case "chinese" when File.Exists(expFile):
                    this.AddWin32Entry(new AppLaunchParams("file explorer", "Win32", expFile, expFile, null, windowsDir));
                    this.AddWin32Entry(new AppLaunchParams("数学输入面板", "Win32", progFiles + "\\Common Files\\Microsoft Shared\\Ink\\mip.exe", progFiles + "\\Common Files\\Microsoft Shared\\Ink\\mip.exe", null, progFiles + "\\Common Files\\Microsoft Shared\\Ink"));
                    this.AddWin32Entry(new AppLaunchParams("符号映射表", "Win32", system32 + "\\charmap.exe", system32 + "\\charmap.exe", null, system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("磁盘清理", "Win32", system32 + "\\cleanmgr.exe", system32 + "\\cleanmgr.exe", null, system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("性能监视器", "Win32", system32 + "\\perfmon.msc", system32 + "\\perfmon.msc", null, system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("资源监视器", "Win32", system32 + "\\perfmon.exe", system32 + "\\perfmon.exe", " /res", system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("媒体播放器", "Win32", progFiles86 + "\\Windows Media Player\\wmplayer.exe", progFiles86 + "\\Windows Media Player\\wmplayer.exe", null, progFiles86 + "\\Windows Media Player"));
                    this.AddWin32Entry(new AppLaunchParams("写字板", "Win32", progFiles + "\\Windows NT\\Accessories\\wordpad.exe", progFiles + "\\Windows NT\\Accessories\\wordpad.exe", null, progFiles + "\\Windows NT\\Accessories"));
                    this.AddWin32Entry(new AppLaunchParams("画图", "Win32", system32 + "\\mspaint.exe", system32 + "\\mspaint.exe", null, system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("截图工具", "Win32", system32 + "\\SnippingTool.exe", system32 + "\\SnippingTool.exe", null, system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("记事本", "Win32", system32 + "\\notepad.exe", system32 + "\\notepad.exe", null, system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("命令行", "Win32", system32 + "\\cmd.exe", system32 + "\\cmd.exe", null, system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("远程桌面连接", "Win32", system32 + "\\mstsc.exe", system32 + "\\mstsc.exe", null, system32 ?? string.Empty));
                    this.AddWin32Entry(new AppLaunchParams("skype", "Win32", progFiles + "\\Microsoft Office\\root\\Office16\\lync.exe", progFiles + "\\Microsoft Office\\root\\Office16\\lync.exe", null, progFiles + "\\Microsoft Office\\root\\Office16"));
                    this.AddWinRTEntry(new AppLaunchParams("计算器", "WinRT", "Microsoft.WindowsCalculator_8wekyb3d8bbwe!App", null, null, null));
                    // These share one package id, so existence checking is turned off to keep all
                    // three names.
                    this.AddWinRTEntry(new AppLaunchParams("计时器", "WinRT", "Microsoft.WindowsAlarms_8wekyb3d8bbwe!App", null, null, null), false);
                    this.AddWinRTEntry(new AppLaunchParams("秒表", "WinRT", "Microsoft.WindowsAlarms_8wekyb3d8bbwe!App", null, null, null), false);
                    this.AddWinRTEntry(new AppLaunchParams("世界时钟", "WinRT", "Microsoft.WindowsAlarms_8wekyb3d8bbwe!App", null, null, null), false);
                    this.AddWinRTEntry(new AppLaunchParams("日历", "WinRT", "microsoft.windowscommunicationsapps_8wekyb3d8bbwe!microsoft.windowslive.calendar", null, null, null));
                    this.AddWinRTEntry(new AppLaunchParams("相机", "WinRT", "Microsoft.WindowsCamera_8wekyb3d8bbwe!App", null, null, null));
                    this.AddWinRTEntry(new AppLaunchParams("录音机", "WinRT", "Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe!App", null, null, null));
                    this.AddWinRTEntry(new AppLaunchParams("微软商店", "WinRT", "Microsoft.WindowsStore_8wekyb3d8bbwe!App", null, null, null));
                    this.AddWinRTEntry(new AppLaunchParams("照片应用", "WinRT", "Microsoft.Windows.Photos_8wekyb3d8bbwe!App", null, null, null));
                    this.AddWinRTEntry(new AppLaunchParams("酷狗音乐", "WinRT", "B5504E89.UWP_x4jnea0mfqbwc!App", null, null, null));
                    this.AddWinRTEntry(new AppLaunchParams("地图", "WinRT", "Microsoft.WindowsMaps_8wekyb3d8bbwe!App", null, null, null));
                    this.AddWinRTEntry(new AppLaunchParams("邮箱", "WinRT", "microsoft.windowscommunicationsapps_8wekyb3d8bbwe!microsoft.windowslive.mail", null, null, null));
                    break;
            }
        }

        /// <summary>
        /// Traverses application directories to build an application catalog.
        /// </summary>
        private void GetAllWinRTApps()
        {
            var pkgList = new Windows.Management.Deployment.PackageManager().FindPackagesForUser(string.Empty);

            var tasksEntriesList = new List<Task<IReadOnlyList<Windows.ApplicationModel.Core.AppListEntry>>>();

            var s = Stopwatch.StartNew();

            foreach (var pkg in pkgList)
            {
                tasksEntriesList.Add(pkg.GetAppListEntriesAsync().AsTask());
            }

            this.logger.LogInformation(className, nameof(this.GetAllWinRTApps), "Waiting for WinRT catalog tasks to finish");
            // The wait blocks until every package query has finished. If any task faults, WaitAll
            // throws AggregateException, and the caller catches only MissingMethodException.
            Task.WaitAll(tasksEntriesList.ToArray());
            s.Stop();
            this.logger.LogInformation(className, nameof(this.GetAllWinRTApps), $"Getting WinRT app names took {s.ElapsedMilliseconds}ms");

            foreach (var entry in tasksEntriesList)
            {
                foreach (var package in entry.Result)
                {
                    string pkgDname = package.DisplayInfo.DisplayName.ToLower();

                    try
                    {
                        // Display names are lowercased, so a WinRT app replaces a Win32 entry
                        // whose key matches in lowercase.
                        if (this.appExecList.ContainsKey(pkgDname))
                        {
                            // There is a special case: the Edge WinRT shortcut in start menu does not work,
                            // but the pre-installed "Microsoft Edge" is the WinRT one. So, do not overwrite
                            // what we've cataloged so far (Win32 Edge)
                            if (package.AppUserModelId.Equals("Microsoft.MicrosoftEdge_8wekyb3d8bbwe!MicrosoftEdge"))
                            {
                                continue;
                            }

                            this.logger.LogInformation(className, nameof(this.GetAllWinRTApps), $"{className}.{nameof(this.GetAllWinRTApps)}: Entry exist for app-name  {pkgDname} ({this.appExecList[pkgDname]}). Replacing with WinRT app {package.AppUserModelId}");
                        }

                        this.appExecList[pkgDname] = new AppLaunchParams(pkgDname, "WinRT", package.AppUserModelId, null, null, null);
                        // reverseAppList maps the package id back to its display name, so a later
                        // special-apps entry with the same id can replace it.
                        this.reverseAppList[package.AppUserModelId] = pkgDname;
                    }
                    catch (Exception e)
                    {
                        this.logger.LogError(className, nameof(this.GetAllWinRTApps), $"{className}.{nameof(this.GetAllWinRTApps)}: Other exception for {pkgDname}: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Traverses application directories to build an application catalog.
        /// </summary>
        private void GetAllWin32Apps()
        {
            this.logger.LogInformation(className, nameof(this.GetAllWin32Apps), $"AppCataloger.GetAllWin32Apps: Cataloging {nameof(SystemWideMenu)} apps..");
            this.TraverseDir(SystemWideMenu);

            this.logger.LogInformation(className, nameof(this.GetAllWin32Apps), $"AppCataloger.GetAllWin32Apps: Cataloging {nameof(UserMenu)} apps...");
            this.TraverseDir(UserMenu);

            this.logger.LogInformation(className, nameof(this.GetAllWin32Apps), $"AppCataloger.GetAllWin32Apps: Cataloging with windows search...");
            foreach (var entry in WindowsSearchHelper.Instance.AddEntries())
            {
                ProcessShortCut(entry);
            }
        }

        /// <summary>
        /// Traverses through the specified root, looking for shortcuts which will be
        /// added to the app catalog using the method ProcessShortcut.
        /// </summary>
        /// <param name="root">Path to start application search from.</param>
        /// <exception cref="ArgumentException">when root does not exist.</exception>
        private void TraverseDir(string root)
        {
            // The walk uses an explicit stack, so deep trees cannot overflow the call stack. A
            // folder that cannot be listed is logged and skipped, along with everything below it.
            var dirs = new Stack<string>(300);

            // A missing root throws, so GetAllWin32Apps and Update stop if either Start menu
            // folder is absent.
            if (!Directory.Exists(root))
            {
                throw new ArgumentException("path " + root + " does not exist!");
            }

            dirs.Push(root);

            while (dirs.Count > 0)
            {
                string currentDir = dirs.Pop();
                string[] subDirs;
                string[] files;

                try
                {
                    subDirs = Directory.GetDirectories(currentDir);
                }
                catch (UnauthorizedAccessException e)
                {
                    this.logger.LogError(className, nameof(this.TraverseDir), $"AppCataloger.TraverseDir: exception {nameof(Directory.GetDirectories)}({currentDir})");
                    this.logger.LogError(className, nameof(this.TraverseDir), e.Message);
                    continue;
                }
                catch (DirectoryNotFoundException e)
                {
                    this.logger.LogError(className, nameof(this.TraverseDir), $"AppCatalger.TraverseDir: exception GetDirectoreis({currentDir})");
                    this.logger.LogError(className, nameof(this.TraverseDir), e.Message);
                    continue;
                }

                try
                {
                    files = Directory.GetFiles(currentDir);
                }
                catch (UnauthorizedAccessException e)
                {
                    this.logger.LogError(className, nameof(this.TraverseDir), $"AppCataloger.TraverseDir: exception {nameof(Directory.GetFiles)}({currentDir})");
                    this.logger.LogError(className, nameof(this.TraverseDir), e.Message);
                    continue;
                }
                catch (DirectoryNotFoundException e)
                {
                    this.logger.LogError(className, nameof(this.TraverseDir), $"AppCataloger.TraverseDir: exception {nameof(Directory.GetFiles)}({currentDir})");
                    this.logger.LogError(className, nameof(this.TraverseDir), e.Message);
                    continue;
                }

                // Each file is handled in its own try block, so one unreadable shortcut does not
                // stop the walk. Only .lnk, .url and .exe files are processed.
                foreach (string file in files)
                {
                    try
                    {
                        if (Path.GetExtension(file).Equals(".lnk", StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.ProcessShortCut(file);
                        }
                        else if (Path.GetExtension(file).Equals(".url", StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.ProcessURIShortcut(file);
                        }
                        else if (Path.GetExtension(file).Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.ProcessExe(file);
                        }
                    }
                    catch (Exception e)
                    {
                        this.logger.LogError(className, nameof(this.TraverseDir), $"AppCataloger.TraverseDir: exception inspecting shortcut {file}");
                        this.logger.LogError(className, nameof(this.TraverseDir), e.Message);
                    }
                }

                // Subfolders are pushed after the current folder's files are processed, so the
                // walk is depth-first and the last subfolder listed is visited first.
                foreach (string dir in subDirs)
                {
                    dirs.Push(dir);
                }
            }
        }

        /// <summary>
        /// Adds an entry to the app catalog, making some assumptions
        /// about how the entry.ExecStr is formed.
        /// </summary>
        /// <param name="entryVal">value of entry.</param>
        /// <param name="checkExists">if true check exists in catalog.</param>
        private void AddWinRTEntry(AppLaunchParams entryVal, bool checkExists = true)
        {
            string entryKey = entryVal.AppName;

            if (!entryVal.AppType.Equals("WinRT"))
            {
                this.logger.LogWarning(className, nameof(this.AddWinRTEntry), $"{className}.{nameof(this.AddWinRTEntry)} given non-WinRT value, nothing to be done");
                return;
            }

            // Pass checkExists as false to let several names share one package id, as the alarm
            // entries do. reverseAppList then keeps only the last name added for that id.
            if (checkExists && this.reverseAppList.ContainsKey(entryVal.ExecStr))
            {
                // When arguments are present and the id is already cataloged, the existing entry
                // wins.
                if (!string.IsNullOrEmpty(entryVal.Args))
                {
                    return;
                }

                string winAppKey = this.reverseAppList[entryVal.ExecStr];
                this.appExecList.Remove(winAppKey);
                this.appExecList[entryKey] = entryVal;
                this.reverseAppList[entryVal.ExecStr] = entryKey;

                return;
            }

            this.appExecList[entryKey] = entryVal;
            this.reverseAppList[entryVal.ExecStr] = entryKey;
        }

        /// <summary>
        /// Adds an entry to the app catalog, making some assumptions
        /// about how the entry.ExecStr is formed.
        /// </summary>
        /// <param name="entryVal">value of entry.</param>
        private void AddWin32Entry(AppLaunchParams entryVal)
        {
            string entryKey = entryVal.AppName;

            // Entries with an empty type or executable are refused before the type check, so
            // Equals is never called on a null AppType.
            if (string.IsNullOrEmpty(entryVal.AppType) || string.IsNullOrEmpty(entryVal.ExecStr))
            {
                this.logger.LogWarning(className, nameof(this.AddWin32Entry), $"{className}.{nameof(this.AddWin32Entry)} given Invalid arguments, nothing to be done");
                return;
            }

            if (!entryVal.AppType.Equals("Win32"))
            {
                this.logger.LogWarning(className, nameof(this.AddWin32Entry), $"{className}.{nameof(this.AddWin32Entry)} given non-Win32 value, nothing to be done");
                return;
            }

            // Entries are deduplicated by executable path. A new entry without arguments replaces
            // whatever name owned that path. With arguments, it is dropped if the owner's
            // arguments are the same; otherwise it is added alongside the owner.
            if (this.reverseAppList.ContainsKey(entryVal.ExecStr))
            {
                if (string.IsNullOrEmpty(entryVal.Args))
                {
                    /*
                     * Pick this one, overwrite and warn
                     */
                    this.logger.LogWarning(className, nameof(this.AddWin32Entry), $"{className}.{nameof(this.AddWin32Entry)}: App: {entryKey} uses {entryVal.ExecStr} without args, replacing entry for App {this.reverseAppList[entryVal.ExecStr]}");
                    string winAppKey = this.reverseAppList[entryVal.ExecStr];
                    this.appExecList.Remove(winAppKey);
                    this.appExecList[entryKey] = entryVal;
                    this.reverseAppList[entryVal.ExecStr] = entryKey;
                    return;
                }

                /*
                 * Only let slide if the args differ
                 */
                string dupKey = this.reverseAppList[entryVal.ExecStr];
                string dupArgs = this.appExecList[dupKey].Args;
                if (entryVal.Args == dupArgs)
                {
                    this.logger.LogWarning(className, nameof(this.AddWin32Entry), $"{className}.{nameof(this.AddWin32Entry)}: App: {entryKey} uses the same path and args as {dupKey}, so not adding it.");
                    return;
                }

                this.logger.LogWarning(className, nameof(this.AddWin32Entry), $"{className}.{nameof(this.AddWin32Entry)}: App: {entryKey} contains the same path as {dupKey} but different args, so adding it.");
                // reverseAppList is left pointing at the first owner of the path, so
                // GetAppNamefromExecStr still returns that name.
                this.appExecList[entryKey] = entryVal;
                return;
            }

            this.logger.LogWarning(className, nameof(this.AddWin32Entry), $"{className}.{nameof(this.AddWin32Entry)} : Adding AppName: {entryKey}, Path: {entryVal.ExecStr} to the appExecList");
            this.appExecList[entryKey] = entryVal;
            this.reverseAppList[entryVal.ExecStr] = entryKey;
        }

        /// <summary>
        /// Adds an entry to the app catalog, making some assumptions
        /// about how the entry.ExecStr is formed.
        /// </summary>
        /// <param name="entryVal">value of entry.</param>
        /// <param name="checkExists">if true check exists in catalog.</param>
        private void AddURIEntry(AppLaunchParams entryVal, bool checkExists = true)
        {
            string entryKey = entryVal.AppName;

            if (!entryVal.AppType.Equals("URI"))
            {
                this.logger.LogWarning(className, nameof(this.AddURIEntry), "Non url value passed, ignoring...");
                return;
            }

            // The first URI seen for a target is kept, and later shortcuts to the same target are
            // ignored.
            if (checkExists && this.reverseAppList.ContainsKey(entryVal.ExecStr))
            {
                this.logger.LogWarning(className, nameof(this.AddURIEntry), $"entry for {entryVal.ExecStr} already exists, ignoring...");
                return;
            }

            this.appExecList[entryKey] = entryVal;
            this.reverseAppList[entryVal.ExecStr] = entryKey;
        }

        /// <summary>
        /// Given a path to a Windows shortcut (.lnk file), parses the
        /// shortcut and calls AddEntry to register this in our app catalog.
        /// </summary>
        /// <param name="file">path to shortcut file.</param>
        private void ProcessShortCut(string file)
        {
            var linkData = GetLinkInfo(file);

            string linkName = linkData.LinkName;
            string target = linkData.Target;
            string workingDir = linkData.WorkingDirectory;
            string linkArguments = linkData.LinkArguments;

            // A path from an advertised-install shortcut, when one is found, takes the place of
            // the resolved link target.
            string msiTarget = ParseMSIShortcut(file);
            if (!string.IsNullOrWhiteSpace(msiTarget))
            {
                this.logger.LogInformation(className, nameof(this.ProcessShortCut), $"Changing target from {target} to {msiTarget}");
                target = msiTarget;
            }

            // The match is a substring test on the shortcut's file name, so a name like "Reinstall
            // Tool" is also dropped because it contains "install".
            foreach (string tbr in new[] { "documentation", "docs", "uninstall", "uninstallation", "uninstaller", "install", "installation", "installer", "manual", "manuals" })
            {
                if (linkName.ContainsIgnoreCase(tbr))
                {
                    return;
                }
            }

            string key = linkName;

            // A null Target or Link Arguments can happen. Catch that here and proceed
            // with shortcut processing if we're okay.
            if (target is not { } || !Path.GetExtension(target).Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            string execStr = target;
            // When the link has arguments, the fourth parameter receives the target path;
            // otherwise it is null.
            string args = linkArguments is not { } ? null : target;

            execStr = this.ExtractFileFromArgs(linkArguments, workingDir) ?? execStr;

            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(execStr))
            {
                this.AddWin32Entry(new AppLaunchParams(key, "Win32", execStr, args, linkArguments, workingDir));
            }
        }

        /// <summary>
        /// Process an URI shortcut.
        /// </summary>
        /// <param name="file">Path to URI shortcut.</param>
        private void ProcessURIShortcut(string file)
        {
            var linkData = GetURILinkInfo(file);

            string linkName = linkData.linkName;
            string target = linkData.uri;

            if (target is null || linkName is null)
            {
                this.logger.LogWarning(className, nameof(this.ProcessURIShortcut), $"Failed to find a target or linkname for file: {file}");
                return;
            }

            this.AddURIEntry(new AppLaunchParams(linkName, "URI", target, null, null, null));
        }

        /// <summary>
        /// Reads an Internet shortcut (.url file): its file name and the URL= line of its
        /// [InternetShortcut] section, null when there is none.
        /// </summary>
        /// <param name="path">Path to the URI shortcut.</param>
        /// <returns>Link name and URI.</returns>
        private static (string linkName, string uri) GetURILinkInfo(string path)
        {
            string uri = File.ReadLines(path)
                .SkipWhile(line => !line.Trim().Equals("[InternetShortcut]", StringComparison.OrdinalIgnoreCase))
                .Skip(1)
                .TakeWhile(line => !line.TrimStart().StartsWith("["))
                .Where(line => line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                .Select(line => line.Substring(4).Trim())
                .FirstOrDefault();
            return (Path.GetFileNameWithoutExtension(path), uri);
        }

        /// <summary>
        /// Process an EXE file found in a root start menu directory but without a shortcut.
        /// </summary>
        /// <param name="file">Name of the file to be processed.</param>
        private void ProcessExe(string file)
        {
            // An executable without a shortcut is cataloged under its file name without the
            // extension, for example "tool" for "tool.exe".
            string fileName = Path.GetFileNameWithoutExtension(file);

            this.AddWin32Entry(new AppLaunchParams(fileName, "Win32", file, null, null, null));
        }

        /// <summary>
        /// Assume a <args> of form "--processStart <filename.exe>" and
        /// try to extract filename.exe and return the directory with the
        /// most recent time stamp
        /// </summary>
        /// <param name="args"> args param obtained from shortcut.</param>
        /// <param name="workingDir">workingDir param obtained from shortcut.</param>
        /// <returns>file in working dir with latest time stamp. </returns>
        private string ExtractFileFromArgs(string args, string workingDir)
        {
            if (args == null)
            {
                return null;
            }

            string fullPath = null;

            // Only arguments containing "--processStart" are examined. They must hold exactly one
            // quoted string, and that string is taken as the file name to find under workingDir.
            if (args.ContainsIgnoreCase("--processStart"))
            {
                var fileRx = new Regex(@"""(.*?)""");

                // Weed out chains of commands
                var matches = fileRx.Matches(args);

                if (matches.Count > 1 || matches.Count == 0)
                {
                    return null;
                }

                string file = matches[0].Value.Trim('"');

                string fileName = null;

                try
                {
                    fileName = this.FindFileInDir(workingDir, file);
                }
                catch (ArgumentException e)
                {
                    this.logger.LogError(
                        className,
                        nameof(this.ExtractFileFromArgs),
                        $"{className}.{nameof(this.ExtractFileFromArgs)}: error traversing {nameof(workingDir)}={workingDir}");
                    this.logger.LogError(className, nameof(this.ExtractFileFromArgs), e.Message);
                }

                // Null is returned unless a matching file was found and still exists. The caller
                // then keeps the shortcut's own target.
                if (fileName != null && File.Exists(fileName))
                {
                    fullPath = fileName;
                }
            }

            return fullPath;
        }

        private string FindFileInDir(string targetDir, string fname)
        {
            // This walks the whole tree below targetDir and keeps the matching file with the
            // newest last-write time. When two files have the same time, the one found first is
            // kept. If nothing matches, it returns null.
            var dirs = new Stack<string>(300);
            string mostRecentFile = null;
            var maxDate = DateTime.MinValue;

            // A missing folder throws ArgumentException, which ExtractFileFromArgs catches and
            // logs.
            if (!Directory.Exists(targetDir))
            {
                throw new ArgumentException($"{nameof(AppCataloger)}.{nameof(FindFileInDir)}: targetDir " + targetDir + " invalid");
            }

            dirs.Push(targetDir);

            while (dirs.Count > 0)
            {
                string currentDir = dirs.Pop();
                string[] subDirs;
                string[] files = null;

                try
                {
                    subDirs = Directory.GetDirectories(currentDir);
                }
                catch (UnauthorizedAccessException e)
                {
                    this.logger.LogError(className, nameof(this.FindFileInDir), e.Message);
                    continue;
                }
                catch (DirectoryNotFoundException e)
                {
                    this.logger.LogError(className, nameof(this.FindFileInDir), e.Message);
                    continue;
                }

                try
                {
                    files = Directory.GetFiles(currentDir);
                }
                catch (UnauthorizedAccessException e)
                {
                    this.logger.LogError(className, nameof(this.FindFileInDir), e.Message);
                    continue;
                }
                catch (FileNotFoundException e)
                {
                    this.logger.LogError(className, nameof(this.FindFileInDir), e.Message);
                    continue;
                }

                foreach (string file in files)
                {
                    if (Path.GetFileName(file).Equals(fname, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (mostRecentFile == null)
                        {
                            mostRecentFile = file;
                            maxDate = File.GetLastWriteTime(file);
                        }
                        else
                        {
                            var dt = File.GetLastWriteTime(file);
                            if (dt > maxDate)
                            {
                                mostRecentFile = file;
                                maxDate = dt;
                            }
                        }
                    }
                }

                foreach (string dir in subDirs)
                {
                    dirs.Push(dir);
                }
            }

            return mostRecentFile;
        }

        /// <summary>
        /// Given a Windows Shortcut (.lnk file), parses the file and returns the
        /// executable path and arguments.
        /// https://stackoverflow.com/questions/11408884/how-to-read-properties-from-a-local-shortcut-lnk-file-autocad
        /// </summary>
        /// <param name="path">Path to the Windows shortcut (.lnk).</param>
        /// <returns>Link name, target and arguments.</returns>
        public static (string LinkName, string Target, string WorkingDirectory, string LinkArguments) GetLinkInfo(string path)
        {
            var shellLink = new Native.ShellLink();
            ((Native.IPersistFile)shellLink).Load(path, 0);

            // A single 260-character buffer is reused. Each Get call overwrites it, so every value
            // has to be copied out with ToString before the next call.
            var sb = new StringBuilder(260);

            // The catalog name comes from the shortcut's file name, not from its description.
            var linkName = System.IO.Path.GetFileNameWithoutExtension(path);

            // Resolve the .lnk target path with no action flags
            ((Native.IShellLinkW)shellLink).GetPath(sb, sb.Capacity, out Native.WIN32_FIND_DATAW _, 0);
            var linkTarget = sb.ToString();

            // Get the Working directory, if any:
            ((Native.IShellLinkW)shellLink).GetWorkingDirectory(sb, sb.Capacity);
            var linkWorkingDir = sb.ToString();

            // Get the arguments back, if any:
            ((Native.IShellLinkW)shellLink).GetArguments(sb, sb.Capacity);
            var linkArgs = sb.ToString();

            return (linkName, linkTarget, linkWorkingDir, linkArgs);
        }

        /// <summary>
        /// Parse an MSI shortcut.
        /// </summary>
        /// <param name="shortcutpath">path to the shortcut.</param>
        /// <returns>String.</returns>
        public static string ParseMSIShortcut(string shortcutpath)
        {
            // https://msdn.microsoft.com/en-us/library/windows/desktop/aa370354(v=vs.85).aspx
            // Size strings for MSI API are character counts
            var product = new StringBuilder(MaxGuidLength + 1);
            // Each buffer gets one extra character for the terminating null. pathSize is passed by
            // reference and is updated by the call.
            var feature = new StringBuilder(MaxFeatureLength + 1);
            var component = new StringBuilder(MaxGuidLength + 1);
            int pathSize = MaxPathLength;
            var path = new StringBuilder(MaxPathLength);

            //Calling this function against a shortcut that is not an MSI advertised shortcut will result in a non zero return. This can be safely ignored
            Native.MsiGetShortcutTarget(shortcutpath, product, feature, component);

            int st = (int)Native.MsiGetComponentPath(product.ToString(), component.ToString(), path, ref pathSize);

            // The path is used only when the status is above zero. In every other case an empty
            // string comes back, which ProcessShortCut treats as "no change".
            if (st > 0)
            {
                return path.ToString();
            }
            return "";
        }

        /// <summary>
        /// Remove a catalog entry from UDE catalog.
        /// </summary>
        /// <param name="appName">entry to be removed.</param>
        public void RemoveCatalogEntry(string appName)
        {
            if (this.appExecList.ContainsKey(appName))
            {
                string execStr = this.appExecList[appName].ExecStr;

                // The executable path is read before the entry is removed, because it is the key
                // into reverseAppList.
                this.reverseAppList.Remove(execStr);
                this.appExecList.Remove(appName);
                this.logger.LogInformation(className, nameof(this.RemoveCatalogEntry), $"{nameof(AppCataloger)}: Removed catalog entry " + appName);
            }
            else
            {
                this.logger.LogWarning(className, nameof(this.RemoveCatalogEntry), $"{nameof(AppCataloger)}: Requested app={appName} for remove invalid");
            }
        }

        /// <summary>
        /// Loads the alias UDE from UDE.
        /// </summary>
        private void LoadAliasUDE()
        {
            this.appAliasList = this.appAliasList ?? new SortedDictionary<string, string>(new KeyComparer());
            if (File.Exists(this.appAliasFilename))
            {
                try
                {
                    // An empty file returns early and keeps whatever alias list was loaded before,
                    // which is empty on a first load.
                    string json = File.ReadAllText(this.appAliasFilename);

                    if (string.IsNullOrEmpty(json))
                    {
                        return;
                    }

                    var dict = JsonConvert.DeserializeObject<SortedDictionary<string, string>>(json);

                    // Pass in our KeyComparer to the SortedDictionary.
                    this.appAliasList = new SortedDictionary<string, string>(dict, new KeyComparer());
                }
                catch (Exception e)
                {
                    // On a read or parse failure, the previous alias list stays in place and no
                    // exception leaves this method.
                    this.logger.LogError(className, nameof(this.LoadAliasUDE), "Error loading layouts: " + e.Message);
                }
            }
            else
            {
                this.logger.LogError(className, nameof(this.LoadAliasUDE), $"'{this.appAliasFilename}' not exist ...");
            }
        }

        /// <summary>
        /// Saves the alias UDE.
        /// </summary>
        private void SaveAliasUDE()
        {
            try
            {
                string json = JsonConvert.SerializeObject(this.appAliasList, Formatting.Indented);

                File.WriteAllText(this.appAliasFilename, json);
            }
            catch (Exception e)
            {
                this.logger.LogError(className, nameof(this.SaveAliasUDE), "Error in saving AliasUDE: " + e.Message);
            }
        }

        /// <summary>
        /// Add an alias entry to the UDE catalog.
        /// </summary>
        /// <param name="aliasName">name of alias.</param>
        /// <param name="appName">name of app alias refers to.</param>
        public void AddAlias(string aliasName, string appName)
        {
            if (aliasName is not { } || appName is not { })
            {
                this.logger.LogWarning(className, nameof(this.AddAlias), @$"{nameof(AppCataloger)}: Null {nameof(aliasName)}/{nameof(appName)}!");
                return;
            }

            this.appAliasList = this.appAliasList is { } ? this.appAliasList : new SortedDictionary<string, string>(new KeyComparer());

            // An existing alias with the same key is overwritten, and the whole list is written to
            // disk immediately.
            this.appAliasList[aliasName] = appName;
            this.SaveAliasUDE();
        }

        /// <summary>
        /// Remove a catalog entry from UDE catalog.
        /// </summary>
        /// <param name="aliasName">entry to be removed alias.</param>
        /// <param name="appName">name of app alias refers to.</param>
        public void RemoveAlias(string aliasName, string appName)
        {
            if (this.appAliasList is not { })
            {
                return;
            }

            if (aliasName is not { } || appName is not { })
            {
                this.logger.LogWarning(className, nameof(this.RemoveAlias), $"Null {nameof(aliasName)}/{nameof(appName)}!");
                return;
            }

            // Only the alias key is used; appName is checked for null but not compared against the
            // stored target.
            this.appAliasList.Remove(aliasName);
            this.SaveAliasUDE();
        }

        /// <summary>
        /// Does a fuzzy query.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="appInfoList">The application information List.</param>
        /// <returns>True if a match is found.</returns>
        private bool FuzzyKeyqueryFromDictionaryOfAppExecList(string keyName, out List<AppLaunchParams> appInfoList)
        {
            appInfoList = new List<AppLaunchParams>();
            // This is a case-sensitive substring test against every key, and it returns every
            // entry whose name contains keyName.
            foreach (var t in this.appExecList.Keys.Where(x => x.Contains(keyName)).Select(x => this.appExecList[x]))
            {
                appInfoList.Add(t);
            }

            if (appInfoList.Count == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does a fuzzy query by broken into a list of smaller queryStr.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="appName">The application name.</param>
        /// <returns>True if a match is found.</returns>
        private bool FuzzySearchAppName(string keyName, out string appName)
        {
            // Only the three best-scoring names are kept, joined with FUZZ_DELIMITER, and only
            // when the best score is above 70. For example, if the scores are 82, 75, 40 and 10,
            // the result is the three top names in falling score order. If the best score is 70 or
            // below, the method reports no match.
            int skipCount = 3;
            double keyNameThreshold = 70;

            List<FuzzyResult> results = new List<FuzzyResult>();

            foreach (var item in this.appExecList)
            {
                FuzzyResult temp = FuzzyCompare.Ratio(keyName, item.Key, RatioMethod.QuickRatio, ignorecasing: true);
                temp.Target = item.Key;
                results.Add(temp);
            }

            // The score is a QuickRatio computed against every catalog key, ignoring case. On an
            // empty catalog, Max has nothing to work on and throws InvalidOperationException.
            double maxRatio = results.Max(r => r.Ratio);
            string fuzzyName = string.Join(FUZZ_DELIMITER, results.OrderByDescending(r => r.Ratio).Take(skipCount).Select(r => r.Target));
            if (!string.IsNullOrWhiteSpace(fuzzyName) && maxRatio > keyNameThreshold)
            {
                appName = fuzzyName;
                return true;
            }

            appName = null;
            return false;
        }
    }
}
