/*
 * Starts one app described by an AppLaunchParams entry, watches for its first window, and can
 * later end the app. DoAppLaunch subscribes NewAppWindowOpenedHandler to the shared
 * WindowManager.NewWindowOpened event before it launches anything, so a window that appears while
 * the launch call is still running is not missed. After a successful start it arms a one-shot
 * timer. The watch ends on a matching window or on the timer firing, and either path unsubscribes
 * the handler and disposes the timer. A launch that throws undoes the subscription at once.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public sealed class AppLaunchManager
    {
        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<AppLaunchManager>();
        /// <summary>
        /// Set only by the Win32 path of DoAppLaunch; the WinRT and URI paths keep no process
        /// reference.
        /// </summary>
        private Process appProcess;
        private readonly string appName;
        private readonly AppLaunchParams appInfo;
        /// <summary>
        /// Created only after a launch call returns without throwing; the match handler, the
        /// timeout callback and the catch blocks may all dispose it, so it is null-checked where it
        /// may not exist yet.
        /// </summary>
        private Timer handlerTimer;
        // use an event to support both WinRT, Win32 and URI types
        private EventHandler<IntPtr> handlerRef;

        private const string ClassName = "AppLaunchManager";
        /// <summary>
        /// In milliseconds: 10000 gives the 10-second limit that ApplaunchTimeoutHandler logs as
        /// 10000 / 1000 = 10.
        /// </summary>
        public const int APP_HANDLER_TIMEOUT = 10000;

        /// <summary>
        /// Exact, case-sensitive compares against the strings AppLaunchParams accepts; an entry
        /// that is neither Win32 nor WinRT takes the URI path in DoAppLaunch.
        /// </summary>
        private bool IsWin32 => appInfo.AppType.Equals("Win32");
        private bool IsWinRT => appInfo.AppType.Equals("WinRT");

        public AppLaunchManager(string appName, AppLaunchParams appInfo)
        {
            this.appName = appName;
            this.appInfo = appInfo;
        }

        /// <summary>
        /// Timer callback, run once on a thread-pool thread when no matching window was seen in
        /// time; it removes the handler so it does not stay on the shared event.
        /// </summary>
        private void ApplaunchTimeoutHandler(object state)
        {
            this.logger.LogInformation(ClassName, nameof(ApplaunchTimeoutHandler), $@"Applaunch({DateTime.Now:0:h:mm:ss.fff})(appName = {appName}): Applaunch handler expired after {APP_HANDLER_TIMEOUT / 1000} seconds");
            this.handlerTimer.Dispose();
            WindowManager.Instance.NewWindowOpened -= this.handlerRef;
        }

        /// <summary>
        /// Called for every new window WindowManager reports while subscribed; other apps' windows
        /// are logged with the mismatch reason and ignored, and the first match ends the watch.
        /// </summary>
        private void NewAppWindowOpenedHandler(object sender, IntPtr newWindowHandle)
        {
            WindowWrapper newWindow = WindowManager.Instance.GetWindow(newWindowHandle);
            // A null window skips this event but keeps the subscription, so a later window can
            // still match.
            if (newWindow == null)
                return;
            this.logger.LogInformation(ClassName, nameof(NewAppWindowOpenedHandler), "AppLaunchResponse handler: New window opened " + newWindow.WindowShortName);
            // Win32 match needs a non-WinRT window whose process file equals ExecStr after both
            // pass through NormalizePath, so letter case, trailing separators and relative parts
            // do not matter; the WinRT match on the next line compares the AppUserModelId exactly;
            // for a URI entry IsWin32 is false, so only the WinRT test can succeed.
            bool isWin32Match = this.IsWin32 && !newWindow.IsWinRT && this.NormalizePath(newWindow.ProcessFileName) == this.NormalizePath(this.appInfo.ExecStr);
            bool isWinRTMatch = !this.IsWin32 && newWindow.IsWinRT && newWindow.AppUserModeId == this.appInfo.ExecStr;

            if (!isWin32Match && !isWinRTMatch)
            {
                this.logger.LogInformation(ClassName, nameof(NewAppWindowOpenedHandler), $"AppLaunchResponse handler: Newly openned window not mine");
                string reason;
                if (this.IsWin32)
                {
                    reason = $"Want Win32, got {!newWindow.IsWinRT}. Want {NormalizePath(this.appInfo.ExecStr)}, got {NormalizePath(newWindow.ProcessFileName)}";
                    this.logger.LogInformation(ClassName, nameof(NewAppWindowOpenedHandler), "AppLaunchResponse handler: " + reason);
                }
                else
                {
                    reason = $"Want WinRT, got {newWindow.IsWinRT}. Want {this.appInfo.ExecStr}, got {newWindow.AppUserModeId}";
                    this.logger.LogInformation(ClassName, nameof(NewAppWindowOpenedHandler), "AppLaunchResponse handler: " + reason);
                }
                return;
            }

            this.logger.LogInformation(ClassName, nameof(NewAppWindowOpenedHandler), $"AppLaunchResponse handler: Found window associated with {this.appInfo.ExecStr}");
            // Removal works because handlerRef is the very delegate instance that was added; a new
            // lambda would not be removed.
            WindowManager.Instance.NewWindowOpened -= this.handlerRef;
            this.handlerTimer?.Dispose();
        }

        private string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            return Path.GetFullPath(new Uri(path).LocalPath)
                       .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       .ToUpperInvariant();
        }

        /// <summary>
        /// Returns 0 when the launch call did not throw and 1 when it did; a 0 only means the start
        /// was requested, while whether a window matched shows only in the log.
        /// </summary>
        public int DoAppLaunch()
        {
            int retVal;
            // The doubled braces print a literal { and } around the block, and each optional field
            // that is null is shown as None.
            string loginfo = "" +
                $@"{{
Launching app {this.appName}:
  appType = {appInfo.AppType}
  execStr to check = {appInfo.ExecStr}
  initFile = {(appInfo.InitFile == null ? "None" : appInfo.InitFile)}
  initial args = {(appInfo.Args == null ? "None" : appInfo.Args)}
  workingDir = {(appInfo.WorkingDir == null ? "None" : appInfo.WorkingDir)}}}";
            this.logger.LogInformation(ClassName, nameof(DoAppLaunch), loginfo);

            // Kept in a field so the same delegate can later be removed by the handler, by the
            // timeout or by a catch block.
            this.handlerRef = (sender, e) => this.NewAppWindowOpenedHandler(sender, e);
            WindowManager.Instance.NewWindowOpened += this.handlerRef;

            if (this.IsWin32)
            {
                // With an InitFile the shell opens that file instead of ExecStr, yet window
                // matching still looks for ExecStr's process, e.g. a document opened in its
                // editor.
                string fileName = appInfo.InitFile ?? appInfo.ExecStr;
                ProcessStartInfo applaunchParams = new ProcessStartInfo(fileName)
                {
                    WindowStyle = ProcessWindowStyle.Normal,
                    FileName = fileName,
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    Arguments = appInfo.Args,
                    WorkingDirectory = appInfo.WorkingDir
                };
                try
                {
                    this.appProcess = Process.Start(applaunchParams);
                    // One-shot timer: due after APP_HANDLER_TIMEOUT, with an infinite period so it
                    // never repeats; on expiry it unsubscribes the window handler.
                    this.handlerTimer = new Timer(new TimerCallback(this.ApplaunchTimeoutHandler), null, APP_HANDLER_TIMEOUT, Timeout.Infinite);
                    this.logger.LogInformation(ClassName, nameof(DoAppLaunch), $@"AppLaunch({DateTime.Now:0:h:mm:ss.fff}) Added handler timeout");
                    retVal = 0;
                }
                catch (Exception ex)
                {
                    // intentional, make it easier to debug from logs
                    string priFile = appInfo.InitFile == null ? $"fname={appInfo.ExecStr}" : $"fname={appInfo.InitFile}, desiredFname={appInfo.ExecStr}";
                    this.logger.LogWarning(ClassName, nameof(DoAppLaunch), $"Exception launching Win32 process with {priFile}: {ex.Message}");

                    // Only ERROR_ELEVATION_REQUIRED (740) causes the catalog entry to be removed;
                    // any other error falls through to the generic branch with the same return code.
                    if ((ex as Win32Exception)?.NativeErrorCode == 740)
                    {
                        retVal = 1;
                        AppCataloger.Instance.RemoveCatalogEntry(appName);
                    }
                    else // unknown issue -> probably non-transient
                    {
                        retVal = 1;
                    }
                    // Undoes the subscription made before the launch; the timer is created after
                    // Process.Start, so it may be null here, hence the null check.
                    WindowManager.Instance.NewWindowOpened -= this.handlerRef;
                    this.handlerTimer?.Dispose();
                }
            }
            else if (this.IsWinRT)
            {
                // Do launch
                try
                {
                    // For WinRT entries ExecStr holds the AppUserModelId, and Args is passed along
                    // with it.
                    Native.LaunchWinRTApp_ModelId(appInfo.ExecStr, appInfo.Args);
                    this.handlerTimer = new Timer(new TimerCallback(this.ApplaunchTimeoutHandler), null, APP_HANDLER_TIMEOUT, Timeout.Infinite);
                    this.logger.LogInformation(ClassName, nameof(DoAppLaunch), $@"AppLaunch({DateTime.Now:0:h:mm:ss.fff}) Added handler timeout");
                    retVal = 0;
                }
                catch (Exception ex)
                {
                    this.logger.LogWarning(ClassName, nameof(DoAppLaunch), $"Exception launching WinRT process {appName}: {ex.Message}");
                    retVal = 1;
                    WindowManager.Instance.NewWindowOpened -= this.handlerRef;
                    this.handlerTimer?.Dispose();
                }
            }
            else // URI
            {
                try
                {
                     // ExecStr is passed as the only argument, and the returned process is not
                     // kept.
                     Process.Start(appInfo.ExecStr);
                     this.handlerTimer = new Timer(new TimerCallback(this.ApplaunchTimeoutHandler), null, APP_HANDLER_TIMEOUT, Timeout.Infinite);
                     this.logger.LogInformation(ClassName, nameof(DoAppLaunch), $@"AppLaunch({DateTime.Now:0:h:mm:ss.fff}) Added handler timeout");
                     retVal = 0;
                }
                catch (Exception ex)
                {
                    this.logger.LogWarning(ClassName, nameof(DoAppLaunch), $"Exception launching URI process {appName}: {ex.Message}");
                    retVal = 1;
                    WindowManager.Instance.NewWindowOpened -= this.handlerRef;
                    this.handlerTimer?.Dispose();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns 0 when a Win32 process was killed or the WinRT branch ran without throwing, and
        /// 1 otherwise; URI entries always get 1.
        /// </summary>
        public int DoAppClose()
        {
            int retVal = 1;
            if (this.IsWin32)
            {
                try
                {
                    Process[] pList = Process.GetProcesses();
                    foreach (Process p in pList) 
                    {
                        string pName = p.ProcessName.ToLower();
                        // Compares case-insensitively with the executable's name without
                        // extension, e.g. ExecStr c:\tools\notepad.exe matches a process named
                        // Notepad; only the first match is killed.
                        if (Path.GetFileNameWithoutExtension(appInfo.ExecStr).ToLower().CompareTo(pName) == 0)
                        {
                            this.logger.LogInformation(ClassName, nameof(DoAppClose), "Win32 App has been closed.");
                            p.Kill();
                            retVal = 0;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception during the scan or the kill ends the loop, and the method
                    // returns 1.
                    retVal = 1;
                    this.logger.LogWarning(ClassName, nameof(DoAppClose), $"Win32 App has't been closed.");
                }
            }
            else if (this.IsWinRT)
            {
                try
                {
                    this.handlerTimer = new Timer(new TimerCallback(this.ApplaunchTimeoutHandler), null, APP_HANDLER_TIMEOUT, Timeout.Infinite);
                    this.logger.LogInformation(ClassName, nameof(DoAppClose), $@"AppLaunch({DateTime.Now:0:h:mm:ss.fff}) Added handler timeout");
                    retVal = 0;
                }
                catch (Exception ex)
                {
                    this.logger.LogWarning(ClassName, nameof(DoAppClose), $"Exception launching WinRT process {appName}: {ex.Message}");
                    retVal = 1;
                    WindowManager.Instance.NewWindowOpened -= this.handlerRef;
                    this.handlerTimer?.Dispose();
                }
            }
            return retVal;
        }
    }
}
