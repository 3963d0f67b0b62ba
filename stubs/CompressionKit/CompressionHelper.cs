// A stand-in for the maker's kit TELTATRO.CompressionKit: zip a folder, unzip files, with DotNetZip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using TELTATRO.CoreKit;

namespace TELTATRO.CompressionKit {
	public static class CompressionHelper {
		/// <summary>Zips the folder into "&lt;folder&gt;.zip" beside it; returns the archive.</summary>
		public static IUrl CompressFolder(IUrl folder) {
			string path = folder.ToFileSystemPath().TrimEnd('/');
			var archive = new Url(path + ".zip");
			using (var zip = new ZipFile()) {
				zip.AddDirectory(path, Path.GetFileName(path));
				zip.Save(archive.ToFileSystemPath());
			}
			return archive;
		}

		/// <summary>Unzips the entries whose names match the patterns (';'-separated; all when empty) into the folder;
		/// returns the files written.</summary>
		public static IList<IUrl> DecompressAllFiles(IUrl archive, IUrl folder, string patterns) {
			var files = new List<IUrl>();
			using (ZipFile zip = ZipFile.Read(archive.ToFileSystemPath())) {
				foreach (ZipEntry entry in zip.Entries.Where(e => !e.IsDirectory)) {
					string name = Path.GetFileName(entry.FileName);
					if (!string.IsNullOrEmpty(patterns) && !patterns.Split(';').Any(p => FileSystem.MatchesPattern(name, p.Trim())))
						continue;
					IUrl target = folder.ToFolder().AddFile(entry.FileName);
					Directory.CreateDirectory(target.ToFolder().ToFileSystemPath());
					using (Stream stream = File.Create(target.ToFileSystemPath()))
						entry.Extract(stream);
					files.Add(target);
				}
			}
			return files;
		}
	}
}
