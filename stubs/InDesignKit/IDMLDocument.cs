// A stand-in for the maker's kit TELTATRO.InDesignKit: an IDML file is a zip of XML (designmap.xml, Stories/*.xml,
// Spreads/...); extracting its content unpacks it into a folder, where the stories are XML files to translate.
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using TELTATRO.CoreKit;

namespace TELTATRO.InDesignKit {
	public class IDMLDocument {
		/// <summary>Unpacks the IDML package into the folder; returns the files written.</summary>
		public UrlList ExtractContent(IUrl idml, IUrl folder) {
			var files = new UrlList();
			using (ZipFile zip = ZipFile.Read(idml.ToFileSystemPath())) {
				foreach (ZipEntry entry in zip.Entries.Where(e => !e.IsDirectory)) {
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
