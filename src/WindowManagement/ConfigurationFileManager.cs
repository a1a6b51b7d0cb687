/*
 * Turns a caller-given config path into the JSON file path to use, and makes sure the file's
 * folder exists. CreatePathname hands the input to FormatPathname. A bare name is placed in the
 * default WindowManagement subfolder. A directory path is kept only when it lies under the user's
 * roaming or local application data folder. Empty input, any other directory and any exception
 * fall back to the default file for the folder kind. The WindowManagementFolders value picks both
 * the subfolder and the default file name.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using static System.Environment;

namespace Evritra.Voice.ActionEngine.WindowManagement
{
	/// <summary>
	/// Singleton that builds per-user JSON config file paths under
	/// LocalApplicationData\Evritra\WindowManagement.
	/// </summary>
	public class ConfigurationFileManager
	{
		private static string className = nameof(ConfigurationFileManager);
		private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<ConfigurationFileManager>();

		/// <summary>
		/// Lazy&lt;T&gt; is thread-safe by default, so the single instance is built once even if
		/// several threads ask for it first at the same time.
		/// </summary>
		private static readonly Lazy<ConfigurationFileManager> lazyInstance = new Lazy<ConfigurationFileManager>(() => new ConfigurationFileManager());
		public enum WindowManagementFolders
		{
			Layouts,
			Alias,
		}

		public const string Evritra = "Evritra";
		public const string WindowManagement = "WindowManagement";

		public static ConfigurationFileManager Instance { get { return lazyInstance.Value; } }
		public static string WindowManagementPath { get { return Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), Evritra, WindowManagement); } }

		private ConfigurationFileManager() { logger.LogInformation(className, "ConfigurationFileManager", "Configuration Files Singleton private constructor"); }

		/// <summary>
		/// Creates every missing folder on the way to the returned path, but not the file itself;
		/// Directory.CreateDirectory does nothing for folders that already exist.
		/// </summary>
		public string CreatePathname(string path, WindowManagementFolders folder)
		{
			string wholePath = FormatPathname(path, folder);
			logger.LogDebug("Formatted pathname: " + wholePath);

			Directory.CreateDirectory(Path.GetDirectoryName(wholePath));
			return wholePath;
		}

		private string FormatPathname(string path, WindowManagementFolders folder)
		{
			if(string.IsNullOrEmpty(path)) {
				logger.LogWarning("Path supplied is null or empty, returning default path and filename");
				return BuildDefaultPath(folder);
			}
			
			try {

				// Parse directory and filename
				string directory = Path.GetDirectoryName(path);
				// The extension is dropped here and .json is added later, so work.txt becomes
				// work.json.
				string filename = Path.GetFileNameWithoutExtension(path);

				// if a directory is specified
				// base change the filename to json, save it in this location
				if (!string.IsNullOrEmpty(directory)) {

					logger.LogWarning("Path supplied has a directory");

					string localApp = GetFolderPath(SpecialFolder.LocalApplicationData);
					string appData = GetFolderPath(SpecialFolder.ApplicationData);
					string fullPath = Path.GetFullPath(path);

					// GetFullPath resolves .. segments before the prefix test, so a path is judged
					// by where it really points; adding the separator to the prefix keeps a
					// sibling folder such as ...\LocalX from counting as inside ...\Local.
					if (Path.IsPathRooted(fullPath)) {
						// The full path must lie inside one of the allowed folders, in any letter case.
						if (fullPath.StartsWith(appData + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(localApp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
							logger.LogDebug("Path supplied directory allowed");
							if (!string.IsNullOrEmpty(filename) || !string.IsNullOrEmpty(Path.GetExtension(filename))) {
								logger.LogDebug("Path has a specified filename.");
								// Uses the directory as given, not fullPath, e.g.
								// ...\Local\MyApp\cfg.txt becomes ...\Local\MyApp\cfg.json.
								return Path.Combine(directory, (filename + ".json"));
							} else {
								// Reached for a path ending in a separator, e.g. ...\Local\MyApp\
								// with Layouts gives ...\Local\MyApp\layouts.json.
								logger.LogDebug("Path does not have a specified filename");
								return BuildSuppliedPath(path, folder);
							}
						}
					}
					logger.LogDebug("Path supplied directory is not in application data, using default path");
					return BuildDefaultPath(folder);
				} else { 
					logger.LogInformation("Path supplied is filename, constructing path with default path and json extension.");
					// E.g. home with Alias gives
					// <LocalApplicationData>\Evritra\WindowManagement\Alias\home.json.
					return Path.Combine(WindowManagementPath, folder.ToString(), (filename + ".json"));
				}
			}
			catch (Exception ex) {
				// Path APIs that throw, for example on invalid characters, lead to the default
				// file instead of an error.
				logger.LogInformation("Error creating config file " + ex.Message + ", creating default");
				return BuildDefaultPath(folder);
			}
		}

		/// <summary>
		/// Appends the folder kind's default file name to a caller-supplied directory.
		/// </summary>
		private string BuildSuppliedPath(string directory, WindowManagementFolders folder)
		{
			switch (folder)
			{
				case WindowManagementFolders.Layouts:
					return Path.Combine(directory, "layouts.json");
				case WindowManagementFolders.Alias:
					return Path.Combine(directory, "alias.json");
				default:
					return Path.Combine(directory, "layouts.json");
			}
		}

		/// <summary>
		/// Default location: &lt;WindowManagementPath&gt;\&lt;folder name&gt;\ with layouts.json or
		/// alias.json.
		/// </summary>
		private string BuildDefaultPath(WindowManagementFolders folder)
		{
			switch (folder)
			{
				case WindowManagementFolders.Layouts:
					return Path.Combine(WindowManagementPath, folder.ToString(), "layouts.json");
				case WindowManagementFolders.Alias:
					return Path.Combine(WindowManagementPath, folder.ToString(), "alias.json");
				default:
					return Path.Combine(WindowManagementPath, folder.ToString(), "layouts.json");
			}
		}
	}
}
