/*
 * Saves, loads, lists and deletes copier profiles as XML files, one per name, in a folder under
 * the platform's user-data templates directory, and writes exported session logs to a Logs
 * subfolder. Profile names become file names through SafeName, so List returns the sanitized
 * names. Save overwrites and Load throws when the file is missing. Delete ignores a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
	// Profiles and session logs live under NinjaTrader's templates directory.
	internal static class TradeCopierProfiles
	{
		private const string FolderName = "TorveTia";
		private const string Extension = ".xml";

		public static string ProfileDirectory
		{
			get { return Path.Combine(Globals.UserDataDir, "templates", FolderName); }
		}

		public static string LogDirectory
		{
			get { return Path.Combine(ProfileDirectory, "Logs"); }
		}

		public static List<string> List()
		{
			try
			{
				if (!Directory.Exists(ProfileDirectory))
					return new List<string>();

				// Returns file names without the extension, sorted case-insensitively; any I/O
				// error yields an empty list.
				return Directory.GetFiles(ProfileDirectory, "*" + Extension)
					.Select(Path.GetFileNameWithoutExtension)
					.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
					.ToList();
			}
			catch
			{
				return new List<string>();
			}
		}

		public static bool Exists(string name)
		{
			return !string.IsNullOrWhiteSpace(name) && File.Exists(PathFor(name));
		}

		public static void Save(string name, TradeCopierConfig config)
		{
			if (string.IsNullOrWhiteSpace(name) || config == null)
				throw new ArgumentException("A profile name and configuration are required.");

			// Creates the folder if it is missing; File.Create then overwrites any profile with
			// the same sanitized name.
			Directory.CreateDirectory(ProfileDirectory);
			var serializer = new XmlSerializer(typeof(TradeCopierConfig));
			using (var stream = File.Create(PathFor(name)))
				serializer.Serialize(stream, config);
		}

		public static TradeCopierConfig Load(string name)
		{
			var path = PathFor(name);
			if (!File.Exists(path))
				throw new FileNotFoundException("Profile '" + name + "' was not found.", path);

			var serializer = new XmlSerializer(typeof(TradeCopierConfig));
			using (var stream = File.OpenRead(path))
				return serializer.Deserialize(stream) as TradeCopierConfig;
		}

		public static void Delete(string name)
		{
			var path = PathFor(name);
			if (File.Exists(path))
				File.Delete(path);
		}

		public static string ExportLog(IEnumerable<string> lines)
		{
			Directory.CreateDirectory(LogDirectory);
			// The file name carries the local time to the second, so each export in a later second
			// gets its own file.
			var path = Path.Combine(LogDirectory, "taldeto-copier-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
			File.WriteAllLines(path, lines ?? Enumerable.Empty<string>(), System.Text.Encoding.UTF8);
			return path;
		}

		private static string PathFor(string name)
		{
			return Path.Combine(ProfileDirectory, SafeName(name) + Extension);
		}

		private static string SafeName(string name)
		{
			var text = new System.Text.StringBuilder();
			var invalid = Path.GetInvalidFileNameChars();
			// A null name throws here; Exists and Save check for blank names first, while Load and
			// Delete do not. Invalid file-name characters become underscores, e.g. "ES:1" becomes
			// "ES_1".
			var trimmed = name.Trim();

			for (var index = 0; index < trimmed.Length; index++)
			{
				var character = trimmed[index];
				text.Append(Array.IndexOf(invalid, character) >= 0 ? '_' : character);
			}

			return text.ToString();
		}
	}
}
