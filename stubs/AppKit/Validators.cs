// A stand-in for the maker's kit TELTATRO.AppKit: validators of paths and file names typed by the user.
// TryValidateWithUI reports the failure through UserAssistent (recorded, never blocking).
using System;
using System.IO;

namespace TELTATRO.AppKit {
	public class PathValidator {
		readonly string mPrettyName;
		readonly bool mAllowEmpty;

		public PathValidator(string prettyName, bool allowEmpty) {
			mPrettyName = prettyName;
			mAllowEmpty = allowEmpty;
		}

		/// <summary>The path must name an existing file.</summary>
		public bool CheckExistFile { get; set; }
		/// <summary>The message of a failure; the validator writes one when none is given.</summary>
		public string Message { get; set; }

		public bool TryValidate(string path) {
			string error = null;
			if (string.IsNullOrWhiteSpace(path)) {
				if (!mAllowEmpty)
					error = string.Format("{0} must not be empty.", mPrettyName);
			} else if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				error = string.Format("{0}: '{1}' is not a valid path.", mPrettyName, path);
			else if (CheckExistFile && !File.Exists(path))
				error = string.Format("{0}: the file '{1}' does not exist.", mPrettyName, path);
			if (error != null && string.IsNullOrEmpty(Message))
				Message = error;
			return error == null;
		}

		public bool TryValidateWithUI(string path) {
			if (TryValidate(path))
				return true;
			new UserAssistent().ReportException(Message);
			return false;
		}
	}

	public class FileNameValidator {
		readonly string mPrettyName;
		readonly bool mAllowEmpty;

		public FileNameValidator(string prettyName, bool allowEmpty) {
			mPrettyName = prettyName;
			mAllowEmpty = allowEmpty;
		}

		public string Message { get; set; }

		/// <summary>A name of a file (no folder): not empty, no character a file name cannot hold, not "." or "..".</summary>
		public bool TryValidate(string name) {
			string error = null;
			if (string.IsNullOrWhiteSpace(name)) {
				if (!mAllowEmpty)
					error = string.Format("{0} must not be empty.", mPrettyName);
			} else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0 || name.Trim('.').Length == 0)
				error = string.Format("{0}: '{1}' is not a valid file name.", mPrettyName, name);
			if (error != null)
				Message = error;
			return error == null;
		}
	}
}
