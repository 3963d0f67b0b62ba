// A stand-in for the maker's kit TELTATRO.FramePluginKit, plain: FrameMaker is not here, so its plug-in is never
// installed and no binary book or chapter is converted; only files that already are MIF are copied.
using System;
using System.IO;
using TELTATRO.CoreKit;

namespace TELTATRO.FramePluginKit {
	public class FramePlugin {
		public bool CheckFrameMakerPluginInstalled() { return false; }

		public bool InstallFrameMakerPlugin() { return false; }

		/// <summary>Copies a MIF source; a FrameMaker binary cannot be converted here.</summary>
		public bool ConvertToMif(IUrl source, IUrl destination, bool overwrite, bool visible) {
			if (!source.HasExtensionIn("mif"))
				return false;
			FileSystem.Shared.CopyFile(source, destination);
			return true;
		}

		public bool ConvertToFm(IUrl source, IUrl destination, bool overwrite, bool visible) { return false; }

		public bool UpdateBook(IUrl book) { return false; }
	}
}
