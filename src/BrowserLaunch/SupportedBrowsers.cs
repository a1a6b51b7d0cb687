/*
 * Lists the browsers the launcher can target; their order decides which name wins a partial match.
 */
namespace Evritra.Voice.ActionEngine.BrowserLaunch
{
    public enum SupportedBrowsers
    {
        InternetExplorer = 0,
        GoogleChrome = 1,
        MicrosoftEdge = 2,
        Opera = 3,
        MozillaFirefox = 4,
        QQBrowser = 5,
        Brave = 6,
    }
}
