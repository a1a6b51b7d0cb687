/*
 * Drives BrowserLaunchManager against registry entries prepared for each test. The constructor
 * registers a browser program under App Paths and marks it as the user's default through
 * UserChoice. Dispose removes both entries and the log. The started program is expected to write
 * each argument on its own line to the log named by the environment variable. ArgumentsReceived
 * reads that log, so each test checks the exact command line the manager built.
 */
using System;
using System.IO;
using Evritra.Voice.ActionEngine.BrowserLaunch;
using Microsoft.Win32;
using Xunit;

namespace Evritra.Voice.ActionEngine.Tests
{
    /// <summary>
    /// Chrome is installed (App Paths) as stubs/browser and is the default browser (UserChoice);
    /// no other browser is installed.
    /// </summary>
    public sealed class BrowserLaunchTests : IDisposable
    {
        private const string ChromeAppPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
        /// <summary>
        /// A new GUID per test instance keeps the log files of separate tests apart.
        /// </summary>
        private readonly string log = Path.Combine(Path.GetTempPath(), $"browser-{Guid.NewGuid()}.log");

        public BrowserLaunchTests()
        {
            // The browser program is found relative to the test assembly's folder, five levels up.
            string browser = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(BrowserLaunchTests).Assembly.Location), "../../../../../stubs/browser/browser"));
            using (var key = Registry.LocalMachine.CreateSubKey(ChromeAppPath)) key.SetValue("", browser);
            // The Progid value is what makes the registered browser the user's default choice.
            using (var key = Registry.CurrentUser.CreateSubKey(BrowserLaunchParams.UserChoiceKey)) key.SetValue("Progid", "ChromeHTML");
            Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", log);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ChromeAppPath, false);
            Registry.CurrentUser.DeleteSubKeyTree(BrowserLaunchParams.UserChoiceKey, false);
            File.Delete(log);
        }

        private string[] ArgumentsReceived()
        {
            // The log appears only after the started process writes it, so this wait also checks
            // that a browser started. Deleting the log lets a second launch in the same test be
            // read fresh.
            TestApp.WaitUntil(() => File.Exists(log), "the browser was not started");
            string[] arguments = File.ReadAllLines(log);
            File.Delete(log);
            return arguments;
        }

        [Fact]
        public void UrlOpensInTheNamedBrowserPrivately()
        {
            // Spaces around the dot are removed from the address. The private flag adds the
            // browser's private-mode argument after the URL.
            Assert.True(BrowserLaunchManager.Instance.LaunchBrowser("example . com", "google chrome", isPrivate: true));
            Assert.Equal(new[] { "example.com", "--incognito" }, ArgumentsReceived());
        }

        [Fact]
        public void TextThatIsNoUrlIsSearched()
        {
            // Text that is not a URL is passed as one search argument, prefixed with "? ".
            Assert.True(BrowserLaunchManager.Instance.LaunchBrowser("weather in paris"));
            Assert.Equal(new[] { "? weather in paris" }, ArgumentsReceived());
        }

        [Fact]
        public void SearchQueryFormFollowsTheBrowserAsked()
        {
            // The named, installed browser gets the query with its quotes stripped.
            Assert.True(BrowserLaunchManager.Instance.BrowserSearch("say \"hi\"", "chrome"));
            Assert.Equal(new[] { "? say hi" }, ArgumentsReceived());

            // Internet Explorer is not installed: its query form goes to the default browser.
            Assert.True(BrowserLaunchManager.Instance.BrowserSearch("say \"hi\"", "internet explorer"));
            // The asked-for browser is not installed, so the default browser gets the query with
            // the quotes kept.
            Assert.Equal(new[] { "? say \"hi\"" }, ArgumentsReceived());
        }

        [Fact]
        public void UnknownBrowserFallsBackToTheDefault()
        {
            // An unknown browser name does not make the launch fail. The URL goes unchanged to the
            // default browser.
            Assert.True(BrowserLaunchManager.Instance.LaunchBrowser("https://example.com/x", "netscape navigator"));
            Assert.Equal(new[] { "https://example.com/x" }, ArgumentsReceived());
        }

        [Fact]
        public void OnlyWebAddressesAreUrls()
        {
            // Only http-style and www addresses count as URLs. A mailto URI, plain words and the
            // empty string do not.
            Assert.True(BrowserLaunchManager.CheckIfValidURL("http://example.com"));
            Assert.True(BrowserLaunchManager.CheckIfValidURL("www.example.com"));
            Assert.False(BrowserLaunchManager.CheckIfValidURL("mailto:a@example.com"));
            Assert.False(BrowserLaunchManager.CheckIfValidURL("weather in paris"));
            Assert.False(BrowserLaunchManager.CheckIfValidURL(""));
        }
    }
}
