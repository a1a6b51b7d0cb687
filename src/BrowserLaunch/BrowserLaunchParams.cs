/*
 * Maps each browser to its executable name and private-mode switch. On construction it reads that
 * executable's full path from the machine-wide App Paths registry key. BrowserLaunchManager treats
 * a null or empty AppFileName as a browser it cannot launch.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace Evritra.Voice.ActionEngine.BrowserLaunch
{
    public class BrowserLaunchArgs
    {
        public string BrowserExec { get; set; }
        public string BrowserPrivateArgs { get; set; }
    }

    public class BrowserLaunchParams
    {
        /// <summary>
        /// Starts with a backslash so it can follow "HKEY_LOCAL_MACHINE" directly, and ends with
        /// one so the executable name can be appended, as in ...\App Paths\chrome.exe.
        /// </summary>
        public const string BrowserAppKey = @"\Software\Microsoft\Windows\CurrentVersion\App Paths\";

        public const string UserChoiceKey = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";

        private readonly string browserName;
        private readonly string appFileName;

        private static string ClassName = "BrowserLaunchParams";

        /// <summary>
        /// Holds one entry per SupportedBrowsers value. Each private switch starts with a space
        /// because it is appended straight onto the existing arguments.
        /// </summary>
        private static readonly Dictionary<SupportedBrowsers, BrowserLaunchArgs> BrowserArgs = new Dictionary<SupportedBrowsers, BrowserLaunchArgs>()
        {
            { SupportedBrowsers.InternetExplorer, new BrowserLaunchArgs { BrowserExec = "iexplore.exe", BrowserPrivateArgs = " --private" } },
            { SupportedBrowsers.GoogleChrome, new BrowserLaunchArgs { BrowserExec = "chrome.exe", BrowserPrivateArgs = " --incognito" } },
            { SupportedBrowsers.Brave, new BrowserLaunchArgs { BrowserExec = "brave.exe", BrowserPrivateArgs = " --incognito" } },
            { SupportedBrowsers.MicrosoftEdge, new BrowserLaunchArgs { BrowserExec = "msedge.exe", BrowserPrivateArgs = " --Inprivate" } },
            { SupportedBrowsers.MozillaFirefox, new BrowserLaunchArgs { BrowserExec = "firefox.exe", BrowserPrivateArgs = " --private" } },
            { SupportedBrowsers.Opera, new BrowserLaunchArgs { BrowserExec = "opera.exe", BrowserPrivateArgs = " --private" } },
            { SupportedBrowsers.QQBrowser, new BrowserLaunchArgs { BrowserExec = "QQBrowser.exe", BrowserPrivateArgs = " --private" } }

        };

        public BrowserLaunchArgs BrowserLaunchArgs { get; set; }

        public string BrowserName => this.browserName;

        public string AppFileName => this.appFileName;

        /// <summary>
        /// A browser value missing from the table throws KeyNotFoundException. The unnamed default
        /// value of the App Paths key is read, and a missing key or value gives null.
        /// </summary>
        public BrowserLaunchParams(SupportedBrowsers suportedBrowser)
        {
            this.browserName = suportedBrowser.ToString();
            this.BrowserLaunchArgs = BrowserArgs[suportedBrowser];
            var regPath = BrowserAppKey + this.BrowserLaunchArgs.BrowserExec;
            this.appFileName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + regPath, "", null);
        }

        public override string ToString()
        {
            return ""
                + "Broswername: " + this.BrowserName
                + "AppFileName: " + this.AppFileName;
        }

    }

}
