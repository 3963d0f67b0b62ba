/*
 * Narrows the base project suggestion run to one file: the file gathering step returns only the
 * file given to the constructor.
 */
using System.Collections.Generic;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LingoProjectKit
{
	public class FileSuggestionController : ProjectSuggestionController
	{
		private IUrl mTheFile;

		public FileSuggestionController(LingoProject proj, ITranslationMemoryController tm, bool exactMatches, IUrl theFile)
			: base(proj, tm, exactMatches)
		{
			mTheFile = theFile;
		}

		protected override IEnumerable<IUrl> GatherFiles()
		{
			return new List<IUrl>() { mTheFile };
		}
	}
}
