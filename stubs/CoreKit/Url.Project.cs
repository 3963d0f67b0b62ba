// A stand-in for the maker's kit TELTATRO.CoreKit: the members of URLs that the project kit calls. Names, prefixes,
// language variants (name_lang.ext), file archives (Flare and Contributor packages, read with DotNetZip), file times,
// the display tag and the "open as" hint that the host reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TELTATRO.CoreKit {
	public partial interface IUrl {
		string NameWithoutAnyExtensions();
		bool IsRelative { get; }
		string HashedUrlName { get; }
		bool IsEmpty { get; }
		bool IsFolderPath { get; }
		bool IsSpecialFolder { get; }
		bool IsFileArchive { get; }
		object Tag { get; set; }
		string OpenAs { get; set; }
		string GetFileNameAndExtension();
		string ToUIString();
		Url ToUrl();
		Url AddExtension(string extension);
		IUrl AddFile(string name, string extension);
		IUrl AddFileEscaped(string name);
		IUrl ToReplacedPrefix(IUrl oldPrefix, IUrl newPrefix);
		bool IsPrefixOf(IUrl url);
		bool EqualsNormalizedPlain(IUrl other);
		bool EqualsPlainNoCase(IUrl other);
		DateTime TryGetCreationTime();
		DateTime TryGetLastWriteTime();
		IUrl GetLanguageUrl(string language);
		IUrl GetUrlWithoutLanguage();
		string GetFileArchiveRootName();
		IUrl ToAbsolute(IUrl folder);
	}

	public partial class Url {
		/// <summary>Extensions of file archives that a project opens as a package (Flare, Blaze, Contributor).</summary>
		public const string FileArchiveExtensionList = "flprjzip;blprjzip;mcdoc;mcdoct";

		object mTag;
		string mOpenAs;

		public Url() : this(string.Empty) { }

		/// <summary>A copy of a URL.</summary>
		public Url(IUrl url) : this(url.ToString()) { }

		/// <summary>A relative URL made absolute against a base folder.</summary>
		public Url(IUrl baseUrl, IUrl relative) : this(baseUrl, relative.PlainPath) { }

		/// <summary>A URL relative to a base folder (an absolute one is taken as it is).</summary>
		public Url(IUrl baseUrl, string relative) : this(Combine(baseUrl, relative)) { }

		static string Combine(IUrl baseUrl, string relative) {
			relative = (relative ?? string.Empty).Replace('\\', '/');
			if (baseUrl == null || relative.StartsWith("/") || (relative.Length > 1 && relative[1] == ':') || relative.Contains("://"))
				return relative;
			var folder = (Url)baseUrl.ToFolder();
			var parts = new List<string>(folder.mPath.TrimEnd('/').Split('/'));
			foreach (string part in relative.Split('/')) {
				if (part == "..") {
					if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
				} else if (part != ".") {
					parts.Add(part);
				}
			}
			string scheme = folder.mScheme == "file" || folder.mScheme.Length == 0 ? string.Empty : folder.mScheme + ":";
			return scheme + string.Join("/", parts);
		}

		#region Class members
		/// <summary>The user's temporary folder.</summary>
		public static IUrl UserTempPath {
			get { return new Url(Path.GetTempPath().Replace('\\', '/').TrimEnd('/') + "/"); }
		}

		/// <summary>A new, unused file name in the folder: prefix, a unique part, extension.</summary>
		public static IUrl GenerateTemporary(IUrl folder, string prefix, string extension) {
			return folder.ToFolder().AddFile(prefix + Guid.NewGuid().ToString("N") + "." + (extension ?? "tmp").TrimStart('.'));
		}

		/// <summary>A new, empty folder in the temporary folder, its name starting with the prefix.</summary>
		public static Url GenerateTemporaryDirectory(string prefix) {
			var folder = (Url)UserTempPath.AddFolder(prefix + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder.ToFileSystemPath());
			return folder;
		}
		#endregion

		#region Properties
		public object Tag { get { return mTag; } set { mTag = value; } }

		/// <summary>How the host opens the file ("html", "qa-html"); by default its extension.</summary>
		public string OpenAs { get { return mOpenAs ?? Extension; } set { mOpenAs = value; } }

		/// <summary>The part after '#' in a link; null removes it.</summary>
		public string Fragment {
			get {
				int hash = mPath.IndexOf('#');
				return hash < 0 ? null : mPath.Substring(hash + 1);
			}
			set {
				int hash = mPath.IndexOf('#');
				if (hash >= 0)
					mPath = mPath.Substring(0, hash);
				if (!string.IsNullOrEmpty(value))
					mPath += "#" + value;
			}
		}

		public string NameWithoutAnyExtensions() {
			string name = Name;
			int dot = name.IndexOf('.');
			return dot <= 0 ? name : name.Substring(0, dot);
		}

		/// <summary>True for a URL without scheme (a path relative to some folder).</summary>
		public bool IsRelative { get { return mScheme.Length == 0; } }

		/// <summary>A file name that stands for the whole URL: its name with a short hash of the path.</summary>
		public string HashedUrlName {
			get {
				using (var md5 = MD5.Create()) {
					byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(mPath.ToLowerInvariant()));
					string code = BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty);
					return NameWithoutExtension + "_" + code + (Extension.Length > 0 ? "." + Extension : string.Empty);
				}
			}
		}

		public bool IsEmpty { get { return mPath.Length == 0; } }

		public bool IsFolderPath { get { return IsFolder || (mPath.Length > 0 && DoesDirectoryExist()); } }

		/// <summary>Folders the file system or another tool made (__MACOSX, .svn, ...): not content.</summary>
		public bool IsSpecialFolder {
			get {
				string name = Name;
				return name.StartsWith("__MACOSX", StringComparison.OrdinalIgnoreCase) || (name.StartsWith(".") && name.Length > 1);
			}
		}

		public bool IsFileArchive { get { return HasExtensionIn(FileArchiveExtensionList); } }
		#endregion

		#region Methods
		public string ToUIString() { return ToFileSystemPath(); }

		public Url ToUrl() { return new Url(mScheme, mPath, mArguments) { mTag = mTag, mOpenAs = mOpenAs }; }

		Url IUrl.AddExtension(string extension) { return (Url)AddExtension(extension); }

		public IUrl AddFileEscaped(string name) {
			return AddFile(name);
		}

		/// <summary>A file or folder name beside this one's folder.</summary>
		public IUrl AppendFile(string name) {
			return AddFile(name);
		}

		/// <summary>This URL with the prefix <paramref name="oldPrefix"/> replaced by <paramref name="newPrefix"/>; unchanged
		/// when it does not start with it.</summary>
		public IUrl ToReplacedPrefix(IUrl oldPrefix, IUrl newPrefix) {
			if (oldPrefix == null || newPrefix == null || !oldPrefix.IsPrefixOf(this))
				return this;
			string oldPath = Norm(((Url)oldPrefix.ToUrl()).mPath);
			string rest = Norm(mPath).Substring(oldPath.Length).TrimStart('/');
			var target = (Url)newPrefix.ToUrl();
			string path = target.mPath.TrimEnd('/');
			path = rest.Length == 0 ? target.mPath : path + "/" + rest;
			return new Url(target.mScheme, path, mArguments) { mTag = mTag, mOpenAs = mOpenAs };
		}

		static string Norm(string path) {
			return path.Replace('\\', '/').Replace("//", "/");
		}

		/// <summary>True when the URL is this folder or lies under it (case ignored).</summary>
		public bool IsPrefixOf(IUrl url) {
			if (url == null)
				return false;
			string mine = Norm(ToFileSystemPath()).TrimEnd('/');
			string other = Norm(url.ToFileSystemPath());
			if (mine.Length == 0)
				return false;
			return other.Equals(mine, StringComparison.OrdinalIgnoreCase) || other.TrimEnd('/').Equals(mine, StringComparison.OrdinalIgnoreCase)
				|| other.StartsWith(mine + "/", StringComparison.OrdinalIgnoreCase);
		}

		public bool EqualsNormalizedPlain(IUrl other) {
			if (other == null)
				return false;
			string a = Path.GetFullPath(ToFileSystemPath().Length == 0 ? "." : ToFileSystemPath()).TrimEnd('/', '\\');
			string b = Path.GetFullPath(other.ToFileSystemPath().Length == 0 ? "." : other.ToFileSystemPath()).TrimEnd('/', '\\');
			return a.Equals(b, StringComparison.OrdinalIgnoreCase);
		}

		public bool EqualsPlainNoCase(IUrl other) {
			return other != null && Norm(PlainPath).TrimEnd('/').Equals(Norm(other.PlainPath).TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
		}

		public DateTime TryGetCreationTime() {
			try {
				string path = ToFileSystemPath();
				return File.Exists(path) ? File.GetCreationTimeUtc(path).ToLocalTime() : DateTime.Now;
			} catch (Exception) {
				return DateTime.Now;
			}
		}

		public DateTime TryGetLastWriteTime() {
			try {
				string path = ToFileSystemPath();
				return File.Exists(path) ? File.GetLastWriteTimeUtc(path).ToLocalTime() : DateTime.Now;
			} catch (Exception) {
				return DateTime.Now;
			}
		}

		/// <summary>The language variant of a file: "pic.png" for "de" is "pic_de.png"; an empty language gives the file.</summary>
		public IUrl GetLanguageUrl(string language) {
			if (string.IsNullOrEmpty(language))
				return this;
			string ext = Extension;
			return ToFolder().AddFile(NameWithoutExtension + "_" + language + (ext.Length > 0 ? "." + ext : string.Empty));
		}

		/// <summary>"pic_de.png" gives "pic.png" (the part after the last '_' taken for a language code).</summary>
		public IUrl GetUrlWithoutLanguage() {
			string name = NameWithoutExtension;
			int underscore = name.LastIndexOf('_');
			if (underscore <= 0)
				return this;
			string code = name.Substring(underscore + 1);
			if (code.Length < 2 || code.Length > 7 || !code.All(c => char.IsLetter(c) || c == '-'))
				return this;
			string ext = Extension;
			return ToFolder().AddFile(name.Substring(0, underscore) + (ext.Length > 0 ? "." + ext : string.Empty));
		}

		/// <summary>The top folder inside a file archive (the name of the packed project); the archive's name when the
		/// archive has no single top folder.</summary>
		public string GetFileArchiveRootName() {
			try {
				using (var zip = Ionic.Zip.ZipFile.Read(ToFileSystemPath())) {
					var tops = zip.Entries.Select(e => e.FileName.Replace('\\', '/').Split('/')[0]).Where(s => s.Length > 0).Distinct().ToList();
					if (tops.Count == 1 && zip.Entries.Any(e => e.FileName.Contains("/")))
						return tops[0];
				}
			} catch (Exception) {
			}
			return NameWithoutExtension;
		}

		/// <summary>A relative URL made absolute against a folder; an absolute one is returned as it is.</summary>
		public IUrl ToAbsolute(IUrl folder) {
			if (mScheme.Length > 0)
				return this;
			return new Url(folder, mPath);
		}
		#endregion
	}
}
