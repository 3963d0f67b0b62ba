// A stand-in for the maker's kit TELTATRO.CoreKit: the small types the project kit calls besides URLs and the file
// system: property paths and holders, value conversion, the string cipher (AES, real), a language-aware sorter,
// log entries, string and URL lists, and the copy options of the file system.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TELTATRO.CoreKit {
	#region Copy options
	public enum ReadOnlyAction {
		None,
		AsConfigured,
		Ask,
		CancelOperation,
		ForceNormal
	}

	public enum DeleteOldAction {
		None,
		AsConfigured,
		Ask,
		Keep,
		Overwrite,
		OverwriteOld
	}

	public enum FileCopy {
		Local,
		FileCopyTime,
		OverwriteIfNewer
	}

	public enum FolderCopy {
		IncludeFoldersAndFiles,
		IncludeFoldersOnly,
		DoNotCopyFolder,
		MakeSubFolder
	}

	public enum PostCopyAction {
		None,
		DoNothingSpecial,
		ClearReadOnly,
		SetRecent
	}

	/// <summary>What a copy does with hidden files.</summary>
	public enum HiddenAttributeOperation {
		LeaveAsIs,
		Ignore,
		UnhideAndRetore
	}
	#endregion

	/// <summary>A path to a property: ("attribute", "Name") or ("attribute", "Child", "Name").</summary>
	public class PropertyPath {
		readonly List<string> mParts;

		public PropertyPath(params string[] parts) {
			mParts = new List<string>(parts ?? new string[0]);
		}

		public int Count { get { return mParts.Count; } }

		public string Last { get { return mParts.Count == 0 ? null : mParts[mParts.Count - 1]; } }

		public string TryGetAt(int index) {
			return index >= 0 && index < mParts.Count ? mParts[index] : null;
		}

		/// <summary>The parts from <paramref name="start"/>, <paramref name="count"/> of them.</summary>
		public PropertyPath Subpath(int start, int count) {
			return new PropertyPath(mParts.Skip(start).Take(Math.Max(0, count)).ToArray());
		}

		public IEnumerable<string> Parts { get { return mParts; } }

		public override string ToString() {
			return string.Join("/", mParts);
		}
	}

	/// <summary>An object whose properties are read and written through property paths.</summary>
	public interface IPropertyHolder {
		object TryGetProperty(PropertyPath path, object defValue);
		void SetProperty(PropertyPath path, object value);
	}

	/// <summary>Conversion of stored values (strings, numbers, database fields) with defaults.</summary>
	public static class Value {
		public static int GetIntValue(object value, int defaultValue) {
			if (value == null || value is DBNull)
				return defaultValue;
			if (value is int)
				return (int)value;
			if (value is long || value is short || value is byte || value is decimal || value is double)
				return Convert.ToInt32(value, CultureInfo.InvariantCulture);
			int result;
			return int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
		}

		public static string GetStringValue(object value, string defaultValue) {
			return value == null || value is DBNull ? defaultValue : value.ToString();
		}

		public static string GetStringValue(object value) {
			return GetStringValue(value, null);
		}

		public static bool GetBooleanValue(object value, bool defaultValue) {
			if (value == null || value is DBNull)
				return defaultValue;
			if (value is bool)
				return (bool)value;
			string text = value.ToString().Trim();
			if (text == "1" || text.Equals("yes", StringComparison.OrdinalIgnoreCase))
				return true;
			if (text == "0" || text.Equals("no", StringComparison.OrdinalIgnoreCase))
				return false;
			bool result;
			return bool.TryParse(text, out result) ? result : defaultValue;
		}

		public static bool GetBooleanValue(object value) {
			return GetBooleanValue(value, false);
		}

		public static DateTime GetDateTimeValue(object value, DateTime defaultValue) {
			if (value == null || value is DBNull)
				return defaultValue;
			if (value is DateTime)
				return (DateTime)value;
			DateTime result;
			return DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : defaultValue;
		}

		public static T GetEnumValue<T>(object value, T defaultValue, bool ignoreCase) where T : struct {
			if (value is T)
				return (T)value;
			T result;
			return value != null && Enum.TryParse(value.ToString(), ignoreCase, out result) ? result : defaultValue;
		}
	}

	/// <summary>Encrypts strings with a pass phrase (AES with a key derived from the phrase); the result is Base64.</summary>
	public static class StringCipher {
		static readonly byte[] sSalt = Encoding.ASCII.GetBytes("TorbeTraLingoSalt");

		public static string Encrypt(string plainText, string passPhrase) {
			using (var aes = Aes.Create())
			using (var key = new Rfc2898DeriveBytes(passPhrase ?? string.Empty, sSalt, 1000)) {
				aes.Key = key.GetBytes(32);
				aes.GenerateIV();
				using (var stream = new MemoryStream()) {
					stream.Write(aes.IV, 0, aes.IV.Length);
					using (var crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write)) {
						byte[] bytes = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
						crypto.Write(bytes, 0, bytes.Length);
					}
					return Convert.ToBase64String(stream.ToArray());
				}
			}
		}

		public static string Decrypt(string cipherText, string passPhrase) {
			byte[] all = Convert.FromBase64String(cipherText ?? string.Empty);
			using (var aes = Aes.Create())
			using (var key = new Rfc2898DeriveBytes(passPhrase ?? string.Empty, sSalt, 1000)) {
				aes.Key = key.GetBytes(32);
				byte[] iv = new byte[16];
				Array.Copy(all, iv, 16);
				aes.IV = iv;
				using (var stream = new MemoryStream(all, 16, all.Length - 16))
				using (var crypto = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read))
				using (var reader = new StreamReader(crypto, Encoding.UTF8))
					return reader.ReadToEnd();
			}
		}
	}

	/// <summary>Windows data protection (DPAPI), a plain stand-in: there is none here, so a protected string is taken
	/// to be Base64 of its text, and anything else is returned as it is.</summary>
	public static class DataProtectionHelper {
		public static string Decrypt(string protectedText) {
			if (string.IsNullOrEmpty(protectedText))
				return protectedText;
			try {
				return Encoding.UTF8.GetString(Convert.FromBase64String(protectedText));
			} catch (FormatException) {
				return protectedText;
			}
		}

		public static string Encrypt(string text) {
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));
		}
	}

	/// <summary>Compares strings as a language sorts them (case ignored).</summary>
	public class StringSorter : StringComparer {
		readonly CompareInfo mCompare;

		public StringSorter(string language) {
			CultureInfo culture;
			try {
				culture = string.IsNullOrEmpty(language) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(language);
			} catch (ArgumentException) {
				culture = CultureInfo.InvariantCulture;
			}
			mCompare = culture.CompareInfo;
		}

		public override int Compare(string x, string y) {
			return mCompare.Compare(x, y, CompareOptions.IgnoreCase);
		}

		public override bool Equals(string x, string y) {
			return Compare(x, y) == 0;
		}

		public override int GetHashCode(string obj) {
			return (obj ?? string.Empty).ToLowerInvariant().GetHashCode();
		}
	}

	/// <summary>One entry of a job's log.</summary>
	public class LogEntry {
		public LogEntry() { }

		public LogEntry(string subsystem, string message) : this(subsystem, message, -1) { }

		public LogEntry(string subsystem, string message, int lineIndex) {
			Subsystem = subsystem;
			Message = message;
			LineIndex = lineIndex;
		}

		public string Subsystem { get; set; }
		public string Message { get; set; }
		public string LongMessage { get; set; }
		public string File { get; set; }
		public int LineIndex { get; set; } = -1;

		public override string ToString() {
			var text = new StringBuilder();
			if (!string.IsNullOrEmpty(Subsystem))
				text.Append(Subsystem).Append(": ");
			text.Append(Message);
			if (!string.IsNullOrEmpty(File))
				text.Append(" (").Append(File).Append(')');
			if (!string.IsNullOrEmpty(LongMessage))
				text.Append(Environment.NewLine).Append(LongMessage);
			return text.ToString();
		}
	}

	/// <summary>The log files the program writes.</summary>
	public static class LogFile {
		public const string ExtensionList = "log;lilog";
	}

	public static class StringHelpers {
		/// <summary>"Name12" gives "Name" and 12 in <paramref name="number"/>; without a number suffix the text is kept
		/// and the number is left as it is.</summary>
		public static string ExtractNumberSuffix(string text, ref int number) {
			if (string.IsNullOrEmpty(text))
				return text;
			int start = text.Length;
			while (start > 0 && char.IsDigit(text[start - 1]))
				start--;
			if (start == text.Length)
				return text;
			number = int.Parse(text.Substring(start), CultureInfo.InvariantCulture);
			return text.Substring(0, start);
		}
	}

	/// <summary>A package of files (a zip archive) with paths relative to a reference folder.</summary>
	public interface IFilePackage : IDisposable {
		IUrl ReferenceFolder { get; set; }
		void AddFile(IUrl url);
		/// <summary>Unpacks every file under the folder; returns the unpacked files.</summary>
		UrlList Unpack(IUrl folder);
		void Close();
	}

	/// <summary>URLs kept once each, looked up by their path (case ignored).</summary>
	public class UrlDictionary : Dictionary<string, IUrl> {
		public UrlDictionary() : base(StringComparer.OrdinalIgnoreCase) { }

		static string Key(IUrl url) {
			return url.ToFileSystemPath().Replace('\\', '/');
		}

		public bool AddUnique(IUrl url) {
			if (url == null || ContainsKey(Key(url)))
				return false;
			Add(Key(url), url);
			return true;
		}

		public bool Contains(IUrl url) {
			return url != null && ContainsKey(Key(url));
		}

		public IEnumerable<IUrl> Urls { get { return Values; } }
	}

	public partial class StringList {
		char mSeparator = ';';

		public StringList(char separator) {
			mSeparator = separator;
		}

		/// <summary>The items of a separated list (empty items dropped).</summary>
		public StringList(string list) : this(list, ';') { }

		public StringList(string list, char separator) {
			mSeparator = separator;
			if (!string.IsNullOrEmpty(list))
				AddRange(list.Split(separator).Where(s => s.Length > 0));
		}

		public string ToString(char separator) {
			return string.Join(separator.ToString(), this);
		}

		public override string ToString() {
			return ToString(mSeparator);
		}

		public StringList Clone() {
			return new StringList(this) { mSeparator = mSeparator };
		}

		public bool AddUnique(string item) {
			if (Contains(item))
				return false;
			Add(item);
			return true;
		}

		public void AddUnique(IEnumerable<string> items) {
			if (items == null)
				return;
			foreach (string item in items.ToList())
				AddUnique(item);
		}
	}

	public partial class UrlList {
		public UrlList(IEnumerable<Url> urls) : base(urls) { }

		public bool AddUnique(IUrl url) {
			if (url == null || this.Any(u => u.EqualsPlain(url)))
				return false;
			Add(AsUrl(url));
			return true;
		}

		public void AppendUnique(IEnumerable<IUrl> urls) {
			if (urls == null)
				return;
			foreach (IUrl url in urls.ToList())
				AddUnique(url);
		}

		/// <summary>Drops the files with one of the extensions ("css;js").</summary>
		public void RemoveFileWithExtensions(string extensionList) {
			RemoveAll(u => u.HasExtensionIn(extensionList));
		}

		/// <summary>Drops hidden files and files in hidden folders (names starting with '.').</summary>
		public void RemoveHiddenFiles() {
			RemoveAll(u => FileSystem.Shared.IsHidden(u) || u.PlainPath.Split('/').Any(p => p.StartsWith(".") && p.Length > 1 && p != ".."));
		}

		public void RemoveUrls(IEnumerable<IUrl> urls) {
			var list = urls.ToList();
			RemoveAll(u => list.Any(x => x.EqualsPlain(u)));
		}

		public void SortOnName() {
			Sort((a, b) => string.Compare(a.ToFileSystemPath(), b.ToFileSystemPath(), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The files with one of the extensions.</summary>
		public UrlList FindFilesWithExtensionIn(string extensionList) {
			return new UrlList(this.Where(u => u.HasExtensionIn(extensionList)));
		}

		public UrlList ToRelative(IUrl baseUrl) {
			return new UrlList(this.Select(u => u.ToRelative(baseUrl)));
		}

		public UrlList ToAbsolute(IUrl folder) {
			return new UrlList(this.Select(u => u.ToAbsolute(folder)));
		}
	}

	public static class UrlListExtensions {
		public static void AddRange(this IList<IUrl> list, IEnumerable<IUrl> urls) {
			foreach (IUrl url in urls.ToList())
				list.Add(url);
		}

		/// <summary>The items, each once, with equality decided by the function.</summary>
		public static IEnumerable<T> Distinct<T>(this IEnumerable<T> items, Func<T, T, bool> equals) {
			var kept = new List<T>();
			foreach (T item in items)
				if (!kept.Any(k => equals(k, item)))
					kept.Add(item);
			return kept;
		}
	}

	public partial class ExecContext {
		readonly Dictionary<string, int> mIndents = new Dictionary<string, int>();

		public void IncProgress() {
			IncProgress(1);
		}

		public void LogStandard(string format, params object[] args) {
			LogStandard(args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		public void SetStatus2(string format, params object[] args) {
			SetStatus2(args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		public void LogException(LogEntry entry) {
			Console.Error.WriteLine(new string(' ', 2 * IndentOf("exception")) + entry);
		}

		public void LogException(string format, params object[] args) {
			LogException(new LogEntry { Message = args == null || args.Length == 0 ? format : string.Format(format, args) });
		}

		int IndentOf(string log) {
			int indent;
			return mIndents.TryGetValue(log, out indent) ? indent : 0;
		}

		/// <summary>Indents (or, with a negative step, outdents) the lines written to a log.</summary>
		public void IndentLog(string log, int step) {
			mIndents[log] = Math.Max(0, IndentOf(log) + step);
		}

		public void IndentStandardLog(int step) {
			IndentLog("standard", step);
		}
	}

	public partial class Controller {
		/// <summary>A problem met while loading that the host shows later.</summary>
		public Exception SavedException { get; set; }

		public void SetProgress(int value, int maximum) { ExecContext.SetProgress(value, maximum); }
		public void IncProgress(int step) { ExecContext.IncProgress(step); }
		public void IncProgress() { ExecContext.IncProgress(1); }
		public void SetProgress2(int value, int maximum) { ExecContext.SetProgress2(value, maximum); }
		public void IncProgress2(int step) { ExecContext.IncProgress2(step); }
		public void IncProgress2() { ExecContext.IncProgress2(1); }
	}

	public partial class Registry {
		public Registry() { }

		/// <summary>A branch of settings (a project's, say) named by its path; it keeps its keys in memory of its own.</summary>
		public Registry(Registry parent, string path) { }
	}
}
