// A stand-in for the maker's kit TELTATRO.FilePackageKit: file packages (Lingo bundles, Flare project packages) as
// zip archives, written and read with DotNetZip. Each file is stored under its path relative to the reference folder
// (outside it, relative to the nearest folder that holds both).
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using TELTATRO.CoreKit;

namespace TELTATRO.FilePackageKit {
	/// <summary>A zip package: Create, AddFile..., Close writes it; Open, Unpack reads it.</summary>
	public class FilePackage : IFilePackage {
		ZipFile mZip;
		IUrl mArchive;
		bool mWritable;

		/// <summary>The folder that the stored paths are relative to.</summary>
		public IUrl ReferenceFolder { get; set; }

		public void Create(IUrl archive) {
			mArchive = archive;
			mWritable = true;
			mZip = new ZipFile();
		}

		public void Open(IUrl archive) {
			mArchive = archive;
			mWritable = false;
			mZip = ZipFile.Read(archive.ToFileSystemPath());
		}

		/// <summary>Adds a file under its path relative to ReferenceFolder; a file outside it keeps its path relative to the
		/// nearest folder that holds both (a Lingo bundle's Source/ and Target/ files beside its Exporting/ folder). With no
		/// ReferenceFolder, under its name.</summary>
		public void AddFile(IUrl url) {
			if (mZip == null || !url.DoesFileExist())
				return;
			string path = url.ToFileSystemPath();
			string entry = url.Name;
			if (ReferenceFolder != null) {
				string folder = ReferenceFolder.ToFolder().ToFileSystemPath().TrimEnd('/');
				while (folder.Length > 0 && !path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
					folder = folder.Substring(0, Math.Max(0, folder.LastIndexOf('/')));
				entry = path.Substring(folder.Length).TrimStart('/');
			}
			if (mZip.ContainsEntry(entry) || mArchive != null && url.EqualsPlain(mArchive))
				return;
			mZip.AddEntry(entry, File.ReadAllBytes(path));
		}

		/// <summary>Adds a file's contents from a stream under the file's name.</summary>
		public void AddFile(IUrl url, Stream contents, string mimeType) {
			if (mZip == null || mZip.ContainsEntry(url.Name))
				return;
			var data = new MemoryStream();
			contents.CopyTo(data);
			mZip.AddEntry(url.Name, data.ToArray());
		}

		/// <summary>Unpacks every entry under the folder; returns the files written.</summary>
		public UrlList Unpack(IUrl folder) {
			var files = new UrlList();
			foreach (ZipEntry entry in mZip.Entries.Where(e => !e.IsDirectory)) {
				IUrl target = folder.ToFolder().AddFile(entry.FileName.Replace('\\', '/'));
				Directory.CreateDirectory(target.ToFolder().ToFileSystemPath());
				FileSystem.Shared.TryDeleteFile(target, true);
				using (Stream stream = File.Create(target.ToFileSystemPath()))
					entry.Extract(stream);
				files.Add(target);
			}
			return files;
		}

		public void Close() {
			if (mZip == null)
				return;
			if (mWritable) {
				Directory.CreateDirectory(mArchive.ToFolder().ToFileSystemPath());
				mZip.Save(mArchive.ToFileSystemPath());
			}
			mZip.Dispose();
			mZip = null;
		}

		public void Dispose() {
			Close();
		}
	}

	/// <summary>Packs a project (the folder of SourceUrl, the project file) into one package.</summary>
	public class FilePackageCreator {
		public IUrl SourceUrl { get; set; }

		public void CreatePackage(IUrl archive, ExecContext exec) {
			IUrl folder = SourceUrl.ToFolder();
			using (var package = new FilePackage()) {
				// entries keep the project's folder name: <project>/<files>
				package.ReferenceFolder = new Url(folder.ToFileSystemPath().TrimEnd('/')).ToFolder();
				package.Create(archive);
				UrlList files = FileSystem.Shared.CollectFiles(folder, FileTreeOperation.Recursive);
				if (exec != null)
					exec.SetProgress(0, files.Count);
				foreach (IUrl file in files) {
					package.AddFile(file);
					if (exec != null)
						exec.IncProgress(1);
				}
			}
		}
	}
}
