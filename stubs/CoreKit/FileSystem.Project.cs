// A stand-in for the maker's kit TELTATRO.CoreKit: the file system operations the project kit calls, done for real on
// local files: collecting files and folders with include/exclude patterns and an evaluator, copying trees, moving,
// deleting, attributes (read-only, hidden), reading, checksums, ".props" property files, and zip packages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TELTATRO.CoreKit {
	public partial class FileSystem {
		public delegate bool CollectorDelegate(IUrl url);

		/// <summary>The extension of the property file that goes with a file ("topic.htm.props").</summary>
		public const string PropertyFileExtension = "props";

		readonly List<string> mExclude = new List<string>();
		readonly List<string> mExclude2 = new List<string>();
		readonly List<string> mInclude = new List<string>();
		UrlList mExcludeFolders = new UrlList();
		UrlList mCopiedFiles = new UrlList();
		ExecContext mExecContext;

		#region Properties
		/// <summary>Decides which collected files are kept; null keeps all.</summary>
		public CollectorDelegate Evaluator { get; set; }

		/// <summary>Folders whose contents are never collected or copied.</summary>
		public UrlList ExcludeFolders {
			get { return mExcludeFolders; }
			set { mExcludeFolders = value ?? new UrlList(); }
		}

		/// <summary>The files the last copies wrote.</summary>
		public UrlList CopiedFiles {
			get { return mCopiedFiles; }
			set { mCopiedFiles = value ?? new UrlList(); }
		}

		public HiddenAttributeOperation HiddenHandling { get; set; }

		public ExecContext ExecContext {
			get { return mExecContext ?? (mExecContext = new ExecContext()); }
			set { mExecContext = value; }
		}
		#endregion

		#region Filters
		static IEnumerable<string> Split(string patterns) {
			return (patterns ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0);
		}

		/// <summary>File name patterns excluded ("*.*scc;._*").</summary>
		public void SetExcludeFilter(string patterns) {
			mExclude.Clear();
			AddExcludeFilter(patterns);
		}

		public void AddExcludeFilter(string patterns) {
			mExclude.AddRange(Split(patterns));
		}

		/// <summary>Folder name patterns excluded (source control folders, say).</summary>
		public void SetExcludeFilter2(string patterns) {
			mExclude2.Clear();
			AddExcludeFilter2(patterns);
		}

		public void AddExcludeFilter2(string patterns) {
			mExclude2.AddRange(Split(patterns));
		}

		/// <summary>File name patterns that alone are collected; empty collects all.</summary>
		public void SetIncludeFilter(string patterns) {
			mInclude.Clear();
			mInclude.AddRange(Split(patterns));
		}

		/// <summary>True when a name matches a pattern ("*.htm", "topic.*", "htm" as a bare extension).</summary>
		public static bool MatchesPattern(string name, string pattern) {
			if (string.IsNullOrEmpty(pattern))
				return false;
			if (pattern.IndexOfAny(new[] { '*', '?', '.' }) < 0)
				pattern = "*." + pattern;
			if (pattern == "*.*" || pattern == "*")
				return true;
			string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
			return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
		}

		static bool MatchesAny(string name, IEnumerable<string> patterns) {
			return patterns.Any(p => MatchesPattern(name, p));
		}

		bool IsExcludedFolder(string path) {
			string name = Path.GetFileName(path.TrimEnd('/', '\\'));
			if (MatchesAny(name, mExclude2))
				return true;
			var url = new Url(path.Replace('\\', '/').TrimEnd('/') + "/");
			return mExcludeFolders.Any(f => f.IsPrefixOf(url));
		}

		bool IsHiddenPath(string path) {
			try {
				return (File.GetAttributes(path) & FileAttributes.Hidden) != 0;
			} catch (Exception) {
				return false;
			}
		}
		#endregion

		#region Collecting
		static bool Recurse(FileTreeOperation operation) {
			return (operation & FileTreeOperation.RecurseTree) != 0;
		}

		IEnumerable<string> Folders(string root, FileTreeOperation operation) {
			yield return root;
			if (!Recurse(operation))
				yield break;
			var stack = new Stack<string>();
			stack.Push(root);
			while (stack.Count > 0) {
				string folder = stack.Pop();
				string[] subs;
				try {
					subs = Directory.GetDirectories(folder);
				} catch (Exception) {
					continue;
				}
				foreach (string sub in subs.OrderByDescending(s => s, StringComparer.OrdinalIgnoreCase)) {
					if (IsExcludedFolder(sub))
						continue;
					if (HiddenHandling == HiddenAttributeOperation.Ignore && IsHiddenPath(sub))
						continue;
					yield return sub;
					stack.Push(sub);
				}
			}
		}

		/// <summary>Collects the files under a folder whose names match the patterns (';'-separated file patterns or bare
		/// extensions), minus the excluded ones and those the Evaluator refuses.</summary>
		public UrlList CollectFiles(IUrl folder, string patterns, FileTreeOperation operation) {
			var list = new UrlList();
			CollectFiles(folder, list, patterns, operation);
			return list;
		}

		public UrlList CollectFiles(IUrl folder, IEnumerable<string> patterns, FileTreeOperation operation) {
			return CollectFiles(folder, string.Join(";", patterns ?? new string[0]), operation);
		}

		public UrlList CollectFiles(IUrl folder, FileTreeOperation operation) {
			return CollectFiles(folder, "*", operation);
		}

		public UrlList CollectFiles(IUrl folder, IEnumerable<string> patterns) {
			return CollectFiles(folder, patterns, FileTreeOperation.Recursive);
		}

		/// <summary>The files below the folder (recursively) that match the patterns.</summary>
		public UrlList CollectFiles(IUrl folder, string patterns = "*") {
			return CollectFiles(folder, patterns, FileTreeOperation.Recursive);
		}

		public void CollectFiles(IUrl folder, UrlList list, IEnumerable<string> patterns, FileTreeOperation operation) {
			CollectFiles(folder, list, string.Join(";", patterns ?? new string[0]), operation);
		}

		/// <summary>Adds the files found to <paramref name="list"/> (each once).</summary>
		public void CollectFiles(IUrl folder, UrlList list, string patterns, FileTreeOperation operation) {
			if (folder == null)
				return;
			string root = folder.ToFileSystemPath();
			if (!Directory.Exists(root))
				return;
			var wanted = Split(string.IsNullOrEmpty(patterns) ? "*" : patterns).ToList();
			var known = new HashSet<string>(list.Select(u => u.ToFileSystemPath()), StringComparer.OrdinalIgnoreCase);
			foreach (string dir in Folders(root, operation)) {
				string[] files;
				try {
					files = Directory.GetFiles(dir);
				} catch (Exception) {
					continue;
				}
				foreach (string file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) {
					string name = Path.GetFileName(file);
					if (!MatchesAny(name, wanted) || MatchesAny(name, mExclude))
						continue;
					if (mInclude.Count > 0 && !MatchesAny(name, mInclude))
						continue;
					if (HiddenHandling == HiddenAttributeOperation.Ignore && IsHiddenPath(file))
						continue;
					var url = new Url(file.Replace('\\', '/'));
					if (Evaluator != null && !Evaluator(url))
						continue;
					if (known.Add(url.ToFileSystemPath()))
						list.Add(url);
				}
			}
		}

		/// <summary>Collects the folders under a folder whose names match the patterns.</summary>
		public UrlList CollectFolders(IUrl folder, string patterns, FileTreeOperation operation) {
			var list = new UrlList();
			string root = folder == null ? null : folder.ToFileSystemPath();
			if (root == null || !Directory.Exists(root))
				return list;
			var wanted = Split(string.IsNullOrEmpty(patterns) ? "*" : patterns).ToList();
			var stack = new Stack<string>();
			stack.Push(root);
			while (stack.Count > 0) {
				string dir = stack.Pop();
				foreach (string sub in Directory.GetDirectories(dir).OrderByDescending(s => s, StringComparer.OrdinalIgnoreCase)) {
					string name = Path.GetFileName(sub);
					if (wanted.Any(p => p.IndexOfAny(new[] { '*', '?' }) < 0 ? name.Equals(p, StringComparison.OrdinalIgnoreCase) : MatchesPattern(name, p)))
						list.Add(new Url(sub.Replace('\\', '/') + "/"));
					if (Recurse(operation))
						stack.Push(sub);
				}
			}
			return list;
		}

		public UrlList CollectFolders(IUrl folder, FileTreeOperation operation = FileTreeOperation.Recursive) {
			return CollectFolders(folder, "*", operation);
		}

		/// <summary>The first file in the folder (not below it) that matches the patterns; null when none does.</summary>
		public IUrl FindFirstFile(IUrl folder, string patterns) {
			string root = folder.ToFileSystemPath();
			if (!Directory.Exists(root))
				return null;
			var wanted = Split(patterns).ToList();
			string file = Directory.GetFiles(root).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault(f => MatchesAny(Path.GetFileName(f), wanted));
			return file == null ? null : new Url(file.Replace('\\', '/'));
		}

		public IUrl FindFirstFile(IUrl folder, IEnumerable<string> patterns) {
			return FindFirstFile(folder, string.Join(";", patterns));
		}
		#endregion

		#region Copy, move, delete
		static void MakeFolderFor(string path) {
			string folder = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(folder))
				Directory.CreateDirectory(folder);
		}

		static void MakeWritable(string path) {
			if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
				File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
		}

		public void Copy(IUrl source, IUrl target) {
			CopyFile(source, target);
		}

		public bool CopyFile(IUrl source, IUrl target) {
			return CopyFile(source, target, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal, PostCopyAction.None);
		}

		public bool CopyFile(IUrl source, IUrl target, DeleteOldAction deleteOld, ReadOnlyAction readOnly) {
			return CopyFile(source, target, deleteOld, readOnly, PostCopyAction.None);
		}

		/// <summary>Copies a file, making the target's folder. An existing target is kept with DeleteOldAction.Keep;
		/// a read-only target is made writable unless ReadOnlyAction.CancelOperation says to give up (an IOException).
		/// True when the file was copied.</summary>
		public bool CopyFile(IUrl source, IUrl target, DeleteOldAction deleteOld, ReadOnlyAction readOnly, PostCopyAction post) {
			string from = source.ToFileSystemPath(), to = target.ToFileSystemPath();
			if (File.Exists(to)) {
				if (deleteOld == DeleteOldAction.Keep)
					return false;
				if (IsReadOnly(target)) {
					if (readOnly == ReadOnlyAction.CancelOperation)
						throw new IOException("The file " + to + " is read-only.");
					MakeWritable(to);
				}
			}
			MakeFolderFor(to);
			if (!string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.Ordinal))
				File.Copy(from, to, true);
			if (readOnly == ReadOnlyAction.ForceNormal || post == PostCopyAction.ClearReadOnly)
				MakeWritable(to);
			if (post == PostCopyAction.SetRecent)
				File.SetLastWriteTime(to, DateTime.Now);
			mCopiedFiles.AddUnique(target);
			return true;
		}

		/// <summary>Copies a file into a folder under its name; returns the copy.</summary>
		public IUrl CopyFileToFolder(IUrl source, IUrl folder, DeleteOldAction deleteOld, ReadOnlyAction readOnly, PostCopyAction post) {
			IUrl target = folder.ToFolder().AddFile(source.Name);
			CopyFile(source, target, deleteOld, readOnly, post);
			return target;
		}

		public IUrl CopyFileToFolder(IUrl source, IUrl folder) {
			return CopyFileToFolder(source, folder, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal, PostCopyAction.None);
		}

		/// <summary>Copies the files of a folder (and below, when the operation recurses) that match the include patterns
		/// and not the exclude patterns into another folder, keeping their relative paths. FolderCopy.IncludeFoldersOnly
		/// makes the folders only; FileCopy.OverwriteIfNewer and FileCopyTime keep a target that is not older.</summary>
		public void CopyContents(FileCopy copy, IUrl source, IUrl target, string include, string exclude, FileTreeOperation operation,
			FolderCopy folders, ReadOnlyAction readOnly = ReadOnlyAction.ForceNormal, PostCopyAction post = PostCopyAction.None) {
			string root = source.ToFolder().ToFileSystemPath().TrimEnd('/');
			if (!Directory.Exists(root))
				throw new DirectoryNotFoundException(root);
			IUrl targetRoot = target.ToFolder();
			if (folders == FolderCopy.MakeSubFolder)
				targetRoot = targetRoot.AddFolder(source.ToFolder().Name);
			var saved = mExclude.ToList();
			try {
				AddExcludeFilter(exclude);
				// what the source holds before anything is written: a target inside the source is not copied into itself
				List<string> dirs = Folders(root, operation).Skip(1).ToList();
				bool foldersOnly = folders == FolderCopy.IncludeFoldersOnly && string.IsNullOrEmpty(include);
				IList<Url> files = foldersOnly ? new List<Url>() : CollectFiles(source.ToFolder(), string.IsNullOrEmpty(include) ? "*" : include, operation);
				Directory.CreateDirectory(targetRoot.ToFileSystemPath());
				foreach (string dir in dirs)
					Directory.CreateDirectory(targetRoot.AddFolder(dir.Substring(root.Length).Replace('\\', '/').Trim('/')).ToFileSystemPath());
				if (foldersOnly)
					return;
				foreach (IUrl file in files) {
					string relative = file.ToFileSystemPath().Substring(root.Length).TrimStart('/');
					IUrl to = targetRoot.AddFile(relative);
					if ((copy == FileCopy.OverwriteIfNewer || copy == FileCopy.FileCopyTime) && to.DoesFileExist()
						&& File.GetLastWriteTimeUtc(to.ToFileSystemPath()) >= File.GetLastWriteTimeUtc(file.ToFileSystemPath()))
						continue;
					CopyFile(file, to, DeleteOldAction.Overwrite, readOnly, post);
					if (copy == FileCopy.FileCopyTime)
						File.SetLastWriteTimeUtc(to.ToFileSystemPath(), File.GetLastWriteTimeUtc(file.ToFileSystemPath()));
				}
			} finally {
				mExclude.Clear();
				mExclude.AddRange(saved);
			}
		}

		public bool TryCopyContents(FileCopy copy, IUrl source, IUrl target, string include, string exclude, FileTreeOperation operation,
			FolderCopy folders, ReadOnlyAction readOnly, PostCopyAction post) {
			try {
				CopyContents(copy, source, target, include, exclude, operation, folders, readOnly, post);
				return true;
			} catch (Exception e) {
				ExecContext.LastException = e;
				return false;
			}
		}

		public void CreateDirectory(IUrl folder) {
			Directory.CreateDirectory(folder.ToFileSystemPath());
		}

		public bool TryCreateDirectory(IUrl folder) {
			try {
				CreateDirectory(folder);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		public bool DeleteFile(IUrl url) {
			return DeleteFile(url, false);
		}

		/// <summary>Deletes a file; <paramref name="force"/> deletes a read-only one too. False when there was none.</summary>
		public bool DeleteFile(IUrl url, bool force) {
			string path = url.ToFileSystemPath();
			if (!File.Exists(path))
				return false;
			if (force)
				MakeWritable(path);
			File.Delete(path);
			return true;
		}

		public bool TryDeleteFile(IUrl url) {
			return TryDeleteFile(url, true);
		}

		public bool TryDeleteFile(IUrl url, bool force) {
			try {
				DeleteFile(url, force);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>Deletes a folder and everything in it (read-only files too).</summary>
		public void DeleteFolder(IUrl folder, bool force) {
			DeleteFolder(folder);
		}

		public void DeleteFolder(IUrl folder) {
			string path = folder.ToFileSystemPath();
			if (!Directory.Exists(path))
				return;
			foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
				MakeWritable(file);
			Directory.Delete(path, true);
		}

		public bool TryDeleteFolder(IUrl folder) {
			try {
				DeleteFolder(folder);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>Moves a file, replacing the target.</summary>
		public void MoveFile(IUrl source, IUrl target) {
			string from = source.ToFileSystemPath(), to = target.ToFileSystemPath();
			if (string.Equals(from, to, StringComparison.Ordinal))
				return;
			MakeFolderFor(to);
			if (File.Exists(to)) {
				MakeWritable(to);
				File.Delete(to);
			}
			File.Move(from, to);
		}

		public void Move(IUrl source, IUrl target) {
			if (source.DoesDirectoryExist())
				Directory.Move(source.ToFileSystemPath().TrimEnd('/'), target.ToFileSystemPath().TrimEnd('/'));
			else
				MoveFile(source, target);
		}

		public bool TryMoveFile(IUrl source, IUrl target) {
			try {
				if (!source.DoesFileExist())
					return false;
				MoveFile(source, target);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>A URL beside the given one that names no file yet ("out.htm", "out_1.htm", ...).</summary>
		public IUrl GenerateUniqueUrl(IUrl url) {
			IUrl candidate = url;
			for (int i = 1; candidate.DoesExist(); i++)
				candidate = url.ToFolder().AddFile(url.NameWithoutExtension + "_" + i + (url.Extension.Length > 0 ? "." + url.Extension : string.Empty));
			return candidate;
		}
		#endregion

		#region Attributes and contents
		public bool IsReadOnly(IUrl url) {
			string path = url.ToFileSystemPath();
			return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
		}

		public void SetReadOnly(IUrl url, bool readOnly) {
			string path = url.ToFileSystemPath();
			if (!File.Exists(path))
				return;
			FileAttributes attributes = File.GetAttributes(path);
			File.SetAttributes(path, readOnly ? attributes | FileAttributes.ReadOnly : attributes & ~FileAttributes.ReadOnly);
		}

		public bool TrySetReadOnly(IUrl url, bool readOnly) {
			try {
				SetReadOnly(url, readOnly);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>Hidden: the Hidden attribute, or (as on Unix) a name starting with '.'.</summary>
		public bool IsHidden(IUrl url) {
			string path = url.ToFileSystemPath().TrimEnd('/');
			return Path.GetFileName(path).StartsWith(".") || IsHiddenPath(path);
		}

		public void SetHidden(IUrl url, bool hidden) {
			string path = url.ToFileSystemPath();
			if (!File.Exists(path))
				return;
			FileAttributes attributes = File.GetAttributes(path);
			File.SetAttributes(path, hidden ? attributes | FileAttributes.Hidden : attributes & ~FileAttributes.Hidden);
		}

		public void WriteToDisk(byte[] data, IUrl url) {
			WriteToDisk(new MemoryStream(data), url);
		}

		/// <summary>Writes text as UTF-8.</summary>
		public void WriteToDisk(string text, IUrl url) {
			WriteToDisk(new UTF8Encoding(false).GetBytes(text ?? string.Empty), url);
		}

		public Stream OpenFile(IUrl url) {
			return File.OpenRead(url.ToFileSystemPath());
		}

		public string ReadStringFromDisk(IUrl url) {
			return File.ReadAllText(url.ToFileSystemPath());
		}

		/// <summary>The property file of a file: "topic.htm" has "topic.htm.props".</summary>
		public Url GetFilePropertyFile(IUrl url) {
			return url.AddExtension(PropertyFileExtension);
		}

		/// <summary>The MD5 checksum of a file as hex; empty when it cannot be read.</summary>
		public static string TryGetChecksumFromFile(IUrl url) {
			try {
				using (var md5 = MD5.Create())
				using (Stream stream = File.OpenRead(url.ToFileSystemPath()))
					return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
			} catch (Exception) {
				return string.Empty;
			}
		}
		#endregion

		#region Packages
		/// <summary>A new zip package at the URL, written when it is closed or disposed.</summary>
		public IFilePackage CreatePackage(IUrl archive) {
			var package = new FilePackageKit.FilePackage();
			package.Create(archive);
			return package;
		}

		/// <summary>An existing zip package, for unpacking.</summary>
		public IFilePackage OpenReadOnlyPackage(IUrl archive) {
			var package = new FilePackageKit.FilePackage();
			package.Open(archive);
			return package;
		}
		#endregion
	}
}
