// A stand-in for the maker's kit TELTATRO.TextUtilitiesKit: searching files for text.
using System;
using System.IO;
using TELTATRO.CoreKit;

namespace TELTATRO.TextUtilitiesKit {
	public static class GrepHelper {
		/// <summary>True when the file's text holds the string.</summary>
		public static bool FileContainsString(IUrl url, string text) {
			try {
				return url.DoesFileExist() && File.ReadAllText(url.ToFileSystemPath()).Contains(text);
			} catch (IOException) {
				return false;
			}
		}
	}
}
