/*
 * Opens a browser at a URL or runs a text search in it. LaunchBrowser removes spaces from the
 * input, and if the result passes CheckIfValidURL it becomes the quoted launch argument; otherwise
 * BrowserSearch wraps the text as a "? " query. Both build the launch in
 * GetProcessInfoForBrowserLaunch, which resolves the requested name to a SupportedBrowsers value
 * (falling back to the user's http default), finds the executable through BrowserLaunchParams and
 * can add a private-mode switch. StartProcess starts it and returns false on any exception.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Evritra.Voice.ActionEngine.BrowserLaunch
{
    public class BrowserLaunchManager
    {
        private const string ClassName = "BrowserLaunchManager";
        /// <summary>
        /// Lazy builds the single shared instance on the first read of Instance and is thread-safe
        /// in its default mode.
        /// </summary>
        private static readonly Lazy<BrowserLaunchManager> lazyInstance = new Lazy<BrowserLaunchManager>(() => new BrowserLaunchManager());

        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<BrowserLaunchManager>();

        private BrowserLaunchManager()
        {
        }
        public static BrowserLaunchManager Instance => lazyInstance.Value;

        /// <summary>
        /// Maps the ProgId of the current user's http handler to a browser by case-insensitive
        /// substring, testing chrome, edge, firefox, opera and brave in that order. A missing key,
        /// a missing value or an unrecognised ProgId keeps InternetExplorer. Example: "ChromeHTML"
        /// lowercases to "chromehtml", which contains "chrome", so the result is GoogleChrome.
        /// </summary>
        private SupportedBrowsers GetDefaultBrowser()
        {
            var browser = "internetexplorer";
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (key != null)
                {
                    var progId = key.GetValue("Progid");
                    if (progId != null)
                    {
                        if (progId.ToString().ToLower().Contains("chrome"))
                        {
                            browser = "googlechrome";
                        }
                        else if (progId.ToString().ToLower().Contains("edge"))
                        {
                            browser = "microsoftedge";
                        }
                        else if (progId.ToString().ToLower().Contains("firefox"))
                        {
                            browser = "mozillafirefox";
                        }
                        else if (progId.ToString().ToLower().Contains("opera"))
                        {
                            browser = "opera";
                        }
                        else if (progId.ToString().ToLower().Contains("brave"))
                        {
                            browser = "brave";
                        }
                    }
                }

                Enum.TryParse(browser, true, out SupportedBrowsers supportedBrowser);
                return supportedBrowser;
            }
        }

        /// <summary>
        /// Removes spaces from the requested name, lowercases it and takes the first enum name, in
        /// value order, that contains it. Example: "Google Chrome" becomes "googlechrome" and
        /// matches GoogleChrome, but "e" matches InternetExplorer because that name comes first.
        /// Null, empty or unmatched input falls back to the registry default.
        /// </summary>
        private SupportedBrowsers GetSupportedBrowser(string inputBrowser = null)
        {
            if (string.IsNullOrEmpty(inputBrowser))
            {
                return GetDefaultBrowser();
            }

            var matchBrowser = Enum.GetNames(typeof(SupportedBrowsers))
                .FirstOrDefault(x => x.ToLower().Contains(inputBrowser.Replace(" ", string.Empty).ToLower()));
            if (matchBrowser != null)
            {
                Enum.TryParse<SupportedBrowsers>(matchBrowser, true, out SupportedBrowsers supportedBrowser);
                return supportedBrowser;
            }
            else
            {
                return this.GetDefaultBrowser();
            }
        }

        /// <summary>
        /// If App Paths has no path for the chosen browser, the default browser is tried instead.
        /// That lookup can also come back empty, and StartProcess then puts in its own file name.
        /// Null input becomes an empty argument string. The private switch comes from whichever
        /// browser ends up used, and it starts with a space so it stays apart from the input.
        /// </summary>
        private ProcessStartInfo GetProcessInfoForBrowserLaunch(string input, string inputBrowser = null, bool IsPrivate = false)
        {
            var info = new BrowserLaunchParams(GetSupportedBrowser(inputBrowser));
            if (string.IsNullOrEmpty(info.AppFileName))
            {
                info = new BrowserLaunchParams(GetDefaultBrowser());
            }
            var processInfo = new ProcessStartInfo
            {
                FileName = info.AppFileName,
                Arguments = input ?? string.Empty
            };

            if (IsPrivate)
            {
                processInfo.Arguments += info.BrowserLaunchArgs.BrowserPrivateArgs;
            }

            return processInfo;
        }

        /// <summary>
        /// Double quotes are stripped before quoting, so the query arrives as one argument with no
        /// quote characters in it.
        /// </summary>
        private string GenerateChromiumBasedQuery(string query)
        {
            return QuoteArgument("? " + query.Replace("\"", string.Empty));
        }

        private string GenerateIEBasedQuery(string query)
        {
            return QuoteArgument("? " + query);
        }

        /// <summary>
        /// Quotes an argument by Windows command-line rules. Backslashes are counted and written
        /// only once the next character is known: doubled plus one before a quote, so the quote is
        /// escaped; unchanged before any other character; and doubled at the end, so the closing
        /// quote is not escaped. Examples: a"b gives "a\"b", and C:\dir\ gives "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public static bool CheckIfValidURL(string input)
        {
            if(input == null || input.Length == 0) { return false; }

            // Use Uri to first validate
            Uri uri;
            bool isValidUri = Uri.TryCreate(input, UriKind.Absolute, out uri);
            if (isValidUri)
            {
                return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
            }

            // Fallback for the url without http:// 
            // Regex will only give a Rough estimation
            string pattern = @"^((?!-)[A-Za-z0-9-]{1,63}(?<!-)\.)+[A-Za-z]{2,6}$";
            Regex reg = new Regex(pattern);
            Match match = reg.Match(input);

            // Verify through url class, the input doesnt contain a protocol handler
            return match.Success && Uri.IsWellFormedUriString(input, UriKind.Relative);
        }
        /// <summary>
        /// Input must not be null, because Replace is called on it directly. Every space is removed
        /// before the URL test, so "example .com" opens as example.com. Text that fails the test is
        /// searched with its spaces kept.
        /// </summary>
        public bool LaunchBrowser(string input, string browser = null, bool isPrivate = false)
        {
            var trimmedInput = input.Replace(" ", string.Empty);
            if (CheckIfValidURL(trimmedInput))
            {
                return StartProcess(GetProcessInfoForBrowserLaunch(QuoteArgument(trimmedInput), browser, isPrivate));
            }
            return BrowserSearch(input, browser, isPrivate);
        }

        /// <summary>
        /// Only InternetExplorer keeps quotes in the query; every other value, MicrosoftEdge
        /// included through default, strips them. Null input gives the bare "? " query. The query
        /// form follows the requested browser even when the launch later falls back to the default
        /// one.
        /// </summary>
        public bool BrowserSearch(string input, string browser = null, bool isPrivate = false)
        {
            string searchQuery = string.Empty;
            var defaultBrowser = GetSupportedBrowser(browser);
            switch (defaultBrowser)
            {
                case SupportedBrowsers.InternetExplorer:
                    searchQuery = GenerateIEBasedQuery(input ?? string.Empty);
                    break;
                case SupportedBrowsers.GoogleChrome:
                case SupportedBrowsers.Opera:
                case SupportedBrowsers.MozillaFirefox:
                case SupportedBrowsers.QQBrowser:
                case SupportedBrowsers.Brave:
                default:
                    searchQuery = GenerateChromiumBasedQuery(input ?? string.Empty);
                    break;
            }

            return StartProcess(GetProcessInfoForBrowserLaunch(searchQuery, browser, isPrivate));

        }

        public bool StartProcess(ProcessStartInfo processInfo)
        {
            try
            {
                using var process = new Process();
                if (!string.IsNullOrEmpty(processInfo.FileName))
                {
                    process.StartInfo.FileName = processInfo.FileName;
                }
                else
                {
                    process.StartInfo.FileName = "https://";
                }

                if (!string.IsNullOrEmpty(processInfo.Arguments))
                {
                    process.StartInfo.Arguments = processInfo.Arguments;
                }

                return process.Start();

            }
            catch (Exception e)
            {
                logger.LogError("Open Browser failed");
                return false;
            }
        }



    }
}
