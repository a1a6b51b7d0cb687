/*
 * Holds and checks one entry that describes how to launch an app, built from JSON through the
 * constructor marked JsonConstructor. Each setter checks its input and, on bad input, logs an
 * error and leaves the field unchanged rather than throwing, so an entry can come out partly
 * filled. For Win32 entries, environment variables are expanded and the files or folder are
 * checked for existence. InitFile and WorkingDir are ignored for other types. The private m_
 * fields carry JsonProperty, so Json.NET includes them when serializing.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public class AppLaunchParams
    {
        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<AppLaunchParams>();
        private static string ClassName = nameof(AppLaunchParams);

        [JsonProperty] private string m_AppName;
        [JsonProperty] private string m_AppType;
        [JsonProperty] private string m_ExecStr;   // file path of executable or AppUserMode ID
        [JsonProperty] private string m_InitFile;   // file path of file to pass to executable as initial parameter
        [JsonProperty] private string m_Args;   // initial args to pass to app
        [JsonProperty] private string m_WorkingDir; // initial working dir
        public const string Win32 = "Win32";
        public const string WinRT = "WinRT";
        public const string URI = "URI";

        /// <summary>
        /// Stored lower-cased, with empty turned into null, e.g. Notepad is kept as notepad.
        /// </summary>
        public string AppName { get => m_AppName; set => m_AppName = string.IsNullOrEmpty(value) ? null : value.ToLower(); }
        public string AppType
        {
            get => m_AppType;
            set
            {
                // A rejected value leaves m_AppType as it was, which during construction means
                // null.
                if (string.IsNullOrEmpty(value))
                {
                    this.logger.LogError(ClassName, nameof(AppType), $@"AppLaunchParams: AppType cannot be null!");
                    return;
                }
                // Case-sensitive: win32 is rejected; only the exact strings Win32, WinRT and URI
                // pass.
                if (!(value.Equals(AppLaunchParams.Win32) || value.Equals(AppLaunchParams.WinRT) || value.Equals(AppLaunchParams.URI)))
                {
                    this.logger.LogError(ClassName, nameof(AppType), $@"AppLaunchParams: Incorrect appType={value} given");
                    return;
                }
                m_AppType = value;
            }
        }
        public string ExecStr
        {
            get => m_ExecStr;
            set
            {
                // A blank ExecStr is kept only for URI entries; WinRT and URI values are stored as
                // given.
                if (string.IsNullOrEmpty(value) && !URI.Equals(this.AppType))
                {
                    this.logger.LogError(ClassName, nameof(ExecStr), "AppLaunchParam: ExecStr cannot be null unless it is URI!");
                    return;
                }
                if (Win32.Equals(this.AppType))
                {
                    // For Win32 the path is expanded, must exist and is stored lower-cased, e.g.
                    // %WINDIR%\notepad.exe becomes c:\windows\notepad.exe when WINDIR is
                    // C:\Windows.
                    value = Environment.ExpandEnvironmentVariables(value);
                    if (!File.Exists(value))
                    {
                        this.logger.LogError(ClassName, nameof(ExecStr), $@"AppLaunchParams: execStr={value} given for {this.AppType} app is not valid file");
                        return;
                    }
                    m_ExecStr = value.ToLower();
                    return;
                }
                m_ExecStr = value;
            }
        }

        public string InitFile
        {
            get => m_InitFile;
            set
            {
                // Only Win32 entries keep an InitFile; for other types, or for a blank or missing
                // file, m_InitFile stays null.
                if (Win32.Equals(this.AppType))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }
                    value = Environment.ExpandEnvironmentVariables(value).ToLower();
                    if (!File.Exists(value))
                    {
                        this.logger.LogError(ClassName, nameof(InitFile), $"AppLaunchParams: initFile={value} is not a valid file");
                        return;
                    }
                    m_InitFile = value;
                }
            }
        }

        public string Args
        {
            get => m_Args;
            // Kept for every app type with only environment variables expanded, e.g. %TEMP%\a.log
            // becomes the full temp path, and empty becomes null.
            set => this.m_Args = string.IsNullOrEmpty(value) ? null : Environment.ExpandEnvironmentVariables(value);
        }

        public string WorkingDir
        {
            get => m_WorkingDir;
            set
            {
                // Same rules as InitFile, but the value must name an existing directory.
                if (Win32.Equals(this.AppType))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }

                    value = Environment.ExpandEnvironmentVariables(value).ToLower();
                    if (!Directory.Exists(value))
                    {
                        this.logger.LogError(ClassName, nameof(WorkingDir), $"AppLaunchParams: workingDir={value} is not a valid directory");
                        return;
                    }
                    m_WorkingDir = value;
                }
            }
        }

        /// <summary>
        /// Order matters: ExecStr, InitFile and WorkingDir setters read AppType, so AppType must be
        /// set first. If AppType was rejected it stays null, and the following setters treat the
        /// entry as neither Win32 nor URI.
        /// </summary>
        [JsonConstructor]
        public AppLaunchParams(string appName, string appType, string execStr, string initFile, string args, string workingDir)
        {
            this.AppType = appType;
            this.ExecStr = execStr;
            this.InitFile = initFile;
            this.WorkingDir = workingDir;
            this.AppName = appName;
            this.Args = args;
        }

        public override string ToString()
        {
            // E.g. for a Win32 entry named notepad this yields "Win32 appAppName=notepad, ExecStr
            // = c:\windows\notepad.exe, ", with optional parts added only when non-empty.
            string appInfo = $"" +
                $"{(this.AppType)} app" +
                $"{(!string.IsNullOrEmpty(this.AppName) ? ("AppName=" + this.AppName + ", ") : "AppName=\"\", ")}" +
                $"ExecStr = {ExecStr}, " +
                $"{(!string.IsNullOrEmpty(this.InitFile) ? ("InitFile=" + this.InitFile + ", ") : "")}" +
                $"{(!string.IsNullOrEmpty(this.Args) ? ("Args=" + this.Args + ", ") : "")}" +
                $"{(!string.IsNullOrEmpty(this.WorkingDir) ? ("WorkingDir=" + this.WorkingDir + ", ") : "")}";
            return appInfo;
        }
    }
}
