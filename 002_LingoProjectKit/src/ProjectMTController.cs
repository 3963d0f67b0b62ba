using System;
using System.Collections.Generic;
using System.Linq;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoMachineTranslationKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;

namespace TELTATRO.LingoProjectKit
{
	public class ProjectMTController : GatherStatisticsController
	{
		public int ReplacedSegmentCount { get; protected set; }
		public int ReplacedWordCount { get; protected set; }

		private IMTController mMTController;

		public ProjectMTController(LingoProject proj, IMTController mt) : base(proj, null)
		{
			Threshold = int.MaxValue;
			ReplacedSegmentCount = 0;
			ReplacedWordCount = 0;
			mMTController = mt;
		}

		/// <summary>
		/// Distinct is needed because each file is paired with every project language, so a file
		/// pending in two target languages would otherwise appear twice.
		/// </summary>
		protected override IEnumerable<IUrl> GatherFiles()
		{
			// We want to return a list of all files that do not have a completed translation status.
			// Build the list of all target languages in this project.
			// For each file list in this project, apply it to each target language.
			// Read the status of each xliff file combination and see if they're in progress or untranslated.
			return base.GatherFiles().SelectMany(u => Project.Languages, (u, l) => new { u, l })
				.Where(a => TargetLanguages.Contains(a.l))
				// Apply the language to each file, finding if it's in progress or untranslated,
				// then filtering to include only those two statuses (null being untranslated)
				.Select(a => new { a, status = Project.GetTranslationStatus(a.u, a.l) })
				.Where(a => a.status == null || a.status.Code == "in-progress" || a.status.Code == "untranslated")
				.Select(a => a.a.u)
				.Distinct();
		}

		/// <summary>
		/// With no suggestion or no callback nothing happens and the counters stay unchanged;
		/// otherwise the segment and its words are counted and it is marked complete.
		/// </summary>
		protected override void ProcessSuggestion(ITokenizedString source, ITranslationSuggestion suggestion, Action<SegmentStatus> method)
		{
			if (suggestion == null)
				return;

			if (method == null)
				return;

			int numWords = CountSegmentWords(source.DisplayString);
			++ReplacedSegmentCount;
			ReplacedWordCount += numWords;
			ExecContext.LogStandard("Translated [{0}] as [{1}]\n", source.DisplayString, suggestion.TargetSegment.DisplayString);
			method(SegmentStatus.TranslationComplete);
		}

		protected override ITranslationSuggestion ProcessWord(ITokenizedString segment, ITokenizedString prevSeg, ITokenizedString nextSeg, Dictionary<string, int> dupcounter, Dictionary<string, int> projectDup, bool isTranslated, string targetLanguage)
		{
			ITranslationSuggestion result = null;
			foreach (IMTWrapper mtWrapper in mMTController.Wrappers)
			{
				List<string> stringList = new List<string>();

				// A failing provider is logged and leaves the list empty, so the loop moves on to
				// the next wrapper.
				try
				{
					stringList = mtWrapper.MTString(LingoMTController.PrepareMTTags(segment.ComparisonString), mMTController.SourceLanguage, targetLanguage);
				}
				catch (Exception e)
				{
					ExecContext.LogException("Error: {0}", e.Message);
				}

				// Each string overwrites result, as does each later wrapper, so only the last
				// string of the last wrapper that returned any is kept; null if none did.
				for (int i = 0; i < stringList.Count; i++)
				{
					ITokenizedString target = segment.ApplyTokensTo(new TokenizedString(LingoMTController.ReplaceMTTags(stringList[i])));
					result = new LingoTranslationMemoryInterfaceKit.TranslationSuggestion(
						segment, target, "", "", 0, new Url(mtWrapper.MTProviderName())
						);
				}
			}
			return result;
		}
	}
}
