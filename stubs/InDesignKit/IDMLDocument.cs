// A stand-in for the maker's kit TELTATRO.InDesignKit: an IDML file is a zip of XML (designmap.xml, Stories/*.xml,
// Spreads/...); extracting its content unpacks it into a folder, where the stories are XML files to translate.
using TELTATRO.CompressionKit;
using TELTATRO.CoreKit;

namespace TELTATRO.InDesignKit {
	public class IDMLDocument {
		/// <summary>Unpacks the IDML package into the folder; returns the files written.</summary>
		public UrlList ExtractContent(IUrl idml, IUrl folder) {
			var files = new UrlList();
			foreach (IUrl file in CompressionHelper.DecompressAllFiles(idml, folder, null))
				files.Add(file);
			return files;
		}

	}
}
