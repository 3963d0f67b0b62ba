// A stand-in for the maker's kit TELTATRO.CatapultD2HImportKit, plain: a Doc-To-Help project's database (Access) is
// not read here. The project file's folder stands for its only document and media folder, and the project's files are
// the XML/XHTML topics found there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELTATRO.CatapultD2HImportKit {
	/// <summary>A file the Doc-To-Help project lists.</summary>
	public class AccessFile {
		public string Name { get; set; }
	}

	public class DatabaseWrapper {
		readonly string mFolder;

		public DatabaseWrapper(string projectPath) {
			mFolder = Path.GetDirectoryName(projectPath) ?? string.Empty;
		}

		public IEnumerable<string> GetDocumentSourceFolders() { return new[] { mFolder }; }
		public IEnumerable<string> GetMediaSourceFolders() { return new[] { mFolder }; }

		public List<AccessFile> GetProjectFiles() {
			if (!Directory.Exists(mFolder))
				return new List<AccessFile>();
			return Directory.GetFiles(mFolder).Where(f => f.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
				.Select(f => new AccessFile { Name = Path.GetFileName(f) }).ToList();
		}
	}
}
