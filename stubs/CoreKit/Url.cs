// A stand-in for the maker's kit TELTATRO.CoreKit: URLs of files and other resources.
// Schemes: file: (and plain paths), resources: (the Resources folder beside the assemblies), app: (a file beside
// the assemblies), lingo:server[/instance]/db?user=&password=, and relative names (no scheme).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TELTATRO.CoreKit {
	public partial interface IUrl {
		string PlainPath { get; }
		string Name { get; }
		string NameWithoutExtension { get; }
		string Extension { get; }
		bool IsLocalFile { get; }
		bool HasExtensionIn(params string[] extensions);
		string GetFileName();
		bool EqualsPlain(IUrl other);
		string GetArgument(string name, string defaultValue);
		void SetArgument(string name, string value);
		string ToFolderPath();
		IUrl AddFile(string name);
		IUrl AddFolder(string name);
		bool DoesExist();
		bool DoesFileExist();
		bool DoesDirectoryExist();
		string ToFileSystemPath();
		IUrl RemoveExtension();
		IUrl ToExtension(string extension);
		IUrl ToNoScheme();
		IUrl ToFolder();
		Url ToRelative(IUrl baseUrl);
	}

	public partial class Url : IUrl {
		string mScheme;   // "" for a relative name
		string mPath;     // '/' separated
		List<KeyValuePair<string, string>> mArguments = new List<KeyValuePair<string, string>>();

		public Url(string url) {
			url = url ?? string.Empty;
			int q = url.IndexOf('?');
			if (q >= 0) {
				foreach (string pair in url.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
					int eq = pair.IndexOf('=');
					mArguments.Add(eq < 0 ? new KeyValuePair<string, string>(Uri.UnescapeDataString(pair), string.Empty)
						: new KeyValuePair<string, string>(Uri.UnescapeDataString(pair.Substring(0, eq)), Uri.UnescapeDataString(pair.Substring(eq + 1))));
				}
				url = url.Substring(0, q);
			}
			int colon = url.IndexOf(':');
			if (colon > 1 && url.Take(colon).All(c => char.IsLetterOrDigit(c) || c == '+' || c == '.' || c == '-')) {
				mScheme = url.Substring(0, colon).ToLowerInvariant();
				string rest = url.Substring(colon + 1).Replace('\\', '/');
				if (mScheme == "file") {
					rest = Uri.UnescapeDataString(rest);
					if (rest.StartsWith("//"))
						rest = rest.Substring(2);
					if (rest.Length > 2 && rest[0] == '/' && rest[2] == ':')
						rest = rest.Substring(1); // file:///C:/x
				} else if (rest.StartsWith("//")) {
					rest = rest.Substring(2);
				}
				mPath = rest;
			} else {
				mPath = url.Replace('\\', '/');
				mScheme = (mPath.StartsWith("/") || (mPath.Length > 1 && mPath[1] == ':')) ? "file" : string.Empty;
			}
		}

		Url(string scheme, string path, IEnumerable<KeyValuePair<string, string>> arguments) {
			mScheme = scheme;
			mPath = path;
			if (arguments != null)
				mArguments.AddRange(arguments);
		}

		#region Class members
		/// <summary>The user's documents folder.</summary>
		public static IUrl UserDocumentsPath {
			get {
				string path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
				if (string.IsNullOrEmpty(path))
					path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
				return new Url(path.TrimEnd('/', '\\') + "/");
			}
		}

		/// <summary>The folder that holds the assemblies, where resources: and app: resolve.</summary>
		public static string ApplicationFolder {
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		/// <summary>"db", "tmx;xml" become the file patterns "*.db;*.tmx;*.xml".</summary>
		public static string ExtensionListToPatternList(params string[] extensions) {
			return string.Join(";", extensions.SelectMany(e => e.Split(';')).Where(e => e.Length > 0).Select(e => "*." + e.TrimStart('*', '.')));
		}
		#endregion

		#region Properties
		public string Scheme { get { return mScheme; } }

		/// <summary>The path without scheme and arguments.</summary>
		public string PlainPath { get { return mPath; } }

		public string Name {
			get {
				string p = mPath.TrimEnd('/');
				int slash = p.LastIndexOf('/');
				return slash < 0 ? p : p.Substring(slash + 1);
			}
		}

		public string NameWithoutExtension { get { return Path.GetFileNameWithoutExtension(Name); } }

		/// <summary>The extension without its dot.</summary>
		public string Extension { get { return Path.GetExtension(Name).TrimStart('.'); } }

		public bool IsLocalFile { get { return mScheme == "file" || mScheme == "" || mScheme == "resources" || mScheme == "app"; } }

		public bool IsFolder { get { return mPath.EndsWith("/"); } }
		#endregion

		#region Methods
		public bool HasExtensionIn(params string[] extensions) {
			string ext = Extension;
			return extensions.SelectMany(e => e.Split(';')).Any(e => e.TrimStart('*', '.').Equals(ext, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The file name without its extension ("topic" of "topic.htm"; GetFileNameAndExtension has it).</summary>
		public string GetFileName() { return NameWithoutExtension; }

		public string GetFileNameAndExtension() { return Name; }

		public bool EqualsPlain(IUrl other) {
			return other != null && string.Equals(ToFileSystemPath().TrimEnd('/'), other.ToFileSystemPath().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
		}

		public string GetArgument(string name, string defaultValue) {
			foreach (var pair in mArguments)
				if (pair.Key == name)
					return pair.Value;
			return defaultValue;
		}

		public void SetArgument(string name, string value) {
			mArguments.RemoveAll(p => p.Key == name);
			mArguments.Add(new KeyValuePair<string, string>(name, value ?? string.Empty));
		}

		/// <summary>The folder part as a file system path; "" for a bare name.</summary>
		public string ToFolderPath() {
			IUrl folder = ToFolder();
			if (((Url)folder).mPath.Length == 0)
				return string.Empty;
			return folder.ToFileSystemPath();
		}

		public IUrl AddFile(string name) {
			return new Url(mScheme, ((Url)ToFolder()).mPath + name.Replace('\\', '/').TrimStart('/'), null);
		}

		public IUrl AddFile(string name, string extension) {
			return AddFile(name + "." + extension.TrimStart('.'));
		}

		public IUrl AddFolder(string name) {
			return new Url(mScheme, ((Url)ToFolder()).mPath + name.Replace('\\', '/').Trim('/') + "/", null);
		}

		/// <summary>The name with the extension added; a folder's URL gives the file beside it ("a/b/" + "zip": "a/b.zip").</summary>
		public IUrl AddExtension(string extension) {
			return new Url(mScheme, mPath.TrimEnd('/') + "." + extension.TrimStart('.'), mArguments);
		}

		public bool DoesExist() { return DoesFileExist() || DoesDirectoryExist(); }

		public bool DoesFileExist() { return File.Exists(ToFileSystemPath()); }

		public bool DoesDirectoryExist() { return Directory.Exists(ToFileSystemPath()); }

		/// <summary>Resolves the URL to a path on this machine.</summary>
		public string ToFileSystemPath() {
			switch (mScheme) {
				case "resources":
					return Path.Combine(ApplicationFolder, "Resources", mPath.TrimStart('/')).Replace('\\', '/');
				case "app":
					return Path.Combine(ApplicationFolder, mPath.TrimStart('/')).Replace('\\', '/');
				default:
					return mPath;
			}
		}

		public IUrl RemoveExtension() {
			string ext = Path.GetExtension(Name);
			return ext.Length == 0 ? this : new Url(mScheme, mPath.Substring(0, mPath.Length - ext.Length), mArguments);
		}

		public IUrl ToExtension(string extension) {
			return ((Url)RemoveExtension()).AddExtension(extension);
		}

		public IUrl ToNoScheme() {
			return new Url(string.Empty, mPath, null);
		}

		/// <summary>The folder that holds this file, or this folder itself.</summary>
		public IUrl ToFolder() {
			if (IsFolder)
				return new Url(mScheme, mPath, null);
			int slash = mPath.LastIndexOf('/');
			return new Url(mScheme, slash < 0 ? string.Empty : mPath.Substring(0, slash + 1), null);
		}

		/// <summary>This URL relative to a base: without scheme, base path taken off the front.</summary>
		public Url ToRelative(IUrl baseUrl) {
			string basePath = ((Url)baseUrl).mPath;
			string path = mPath;
			if (basePath.Length > 0 && path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				path = path.Substring(basePath.Length);
			return new Url(string.Empty, path.TrimStart('/'), null);
		}

		public override string ToString() {
			var sb = new StringBuilder();
			if (mScheme == "file")
				sb.Append(mPath.StartsWith("/") ? "file://" : "file:///");
			else if (mScheme.Length > 0)
				sb.Append(mScheme).Append(':');
			sb.Append(mPath);
			if (mArguments.Count > 0)
				sb.Append('?').Append(string.Join("&", mArguments.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))));
			return sb.ToString();
		}

		public override bool Equals(object obj) {
			return obj is IUrl && obj.ToString() == ToString();
		}

		public override int GetHashCode() {
			return ToString().GetHashCode();
		}
		#endregion
	}

	/// <summary>A list of URLs.</summary>
	public partial class UrlList : List<Url> {
		public UrlList() { }
		public UrlList(IEnumerable<IUrl> urls) : base(urls.Select(AsUrl)) { }

		internal static Url AsUrl(IUrl url) {
			return url as Url ?? url?.ToUrl();
		}

		public void Add(IUrl url) {
			base.Add(AsUrl(url));
		}
	}
}
