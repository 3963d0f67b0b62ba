// A stand-in for the maker's kit TELTATRO.CoreKit: file system access through URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELTATRO.CoreKit {
	[Flags]
	public enum FileTreeOperation {
		None = 0,
		File = 1,
		FilesOnly = 1,
		DirectoriesWithFiles = 2 | 8,
		RecurseTree = 8,
		Recursive = 8,
		Recursion = 8,
		AllDirectories = 8,
		Deep = 8,
		OnlyTopFiles = 16,
		OnlyTopFolder = 16,
		ThisFolderOnly = 16,
		TopDirectoryOnly = 16,
		Shallow = 16,
		DepthFirst = 32
	}

	public partial class FileSystem {
		static readonly FileSystem sShared = new FileSystem();

		public static FileSystem Shared { get { return sShared; } }

		public bool DoesFileExist(IUrl url) {
			return url != null && File.Exists(url.ToFileSystemPath());
		}

		public void CreateDirectory(IUrl url) {
			Directory.CreateDirectory(url.ToFileSystemPath());
		}

		public bool TryCreateDirectory(IUrl url) {
			try {
				CreateDirectory(url);
				return true;
			} catch (IOException) {
				return false;
			} catch (UnauthorizedAccessException) {
				return false;
			}
		}

		/// <summary>Copies a file (from resources: too), making the target's folder and overwriting it.</summary>
		public void CopyFile(IUrl from, IUrl to) {
			string target = to.ToFileSystemPath();
			string folder = Path.GetDirectoryName(target);
			if (!string.IsNullOrEmpty(folder))
				Directory.CreateDirectory(folder);
			File.Copy(from.ToFileSystemPath(), target, true);
		}

		/// <summary>Adds to the list the files in the folder that match one of the patterns.</summary>
		public void CollectFiles(IUrl folder, UrlList into, StringList patterns, FileTreeOperation operation) {
			string path = folder.ToFileSystemPath();
			if (!Directory.Exists(path))
				return;
			SearchOption option = operation == FileTreeOperation.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			foreach (string pattern in patterns)
				foreach (string file in Directory.GetFiles(path, pattern, option).OrderBy(f => f, StringComparer.Ordinal))
					into.Add(new Url(file));
		}

		public UrlList CollectFiles(IUrl folder, string pattern, FileTreeOperation operation) {
			var result = new UrlList();
			CollectFiles(folder, result, new StringList { pattern }, operation);
			return result;
		}

		/// <summary>Writes the stream to the file, making its folder; the stream is closed.</summary>
		public void WriteToDisk(MemoryStream stream, IUrl url) {
			using (stream) {
				string path = url.ToFileSystemPath();
				string folder = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(folder))
					Directory.CreateDirectory(folder);
				File.WriteAllBytes(path, stream.ToArray());
			}
		}

		public bool TryWriteToDisk(MemoryStream stream, IUrl url) {
			try {
				WriteToDisk(stream, url);
				return true;
			} catch (IOException) {
				return false;
			} catch (UnauthorizedAccessException) {
				return false;
			}
		}
	}
}
