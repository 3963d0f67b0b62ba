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
		OnlyTopFiles = 16,
		/// <summary>The whole tree (its callers skip Output/ and Users/ below the folder, and look for TOCs in Project/TOCs).</summary>
		OnlyTopFolder = 8 | 64,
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
