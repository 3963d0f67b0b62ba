/*
 * Runs a translation memory lookup for one segment, with the segments before and after it as
 * context, on a background worker built from the controller's execution context. Results may be
 * set before the run, and new suggestions are merged into them, while RowIndex lets the caller
 * match the finished results to a row.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;

#endregion // Using Directives

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class SuggestionBackgroundWorker : CustomBackgroundWorker
	{
		protected ITranslationMemoryController TranslationMemory { get; set; }

		protected string SourceLanguage { get; set; }
		protected string TargetLanguage { get; set; }
		public ITokenizedString Segment { get; protected set; }
		public ITokenizedString PrevSegment { get; protected set; }
		public ITokenizedString PostSegment { get; protected set; }
		public IList<ITranslationSuggestion> Results { get; set; }
		public int RowIndex { get; protected set; }

		public SuggestionBackgroundWorker(ITranslationMemoryController controller,
			                                int rowIndex, string sourceLanguage, ITokenizedString segment,
			                                ITokenizedString prevSeg, ITokenizedString postSeg, string targetLanguage)
			: base(controller.ExecContext)
		{
			TranslationMemory = controller;

			SourceLanguage = sourceLanguage;
			Segment = segment;
			TargetLanguage = targetLanguage;
			RowIndex = rowIndex;

			PrevSegment = prevSeg;
			PostSegment = postSeg;

			// Starts empty so the merge in OnDoCustomWork has a list to combine with.
			Results = new List<ITranslationSuggestion>();
		}

		protected override void OnDoCustomWork(DoWorkEventArgs e)
		{
			// Do a regular lookup only if there is no exact match in translation memory
			//
			var exact = (Results ?? new ITranslationSuggestion[] { }).Where(r => r.Rank >= 100);
			if (!exact.Any())
			{
				var suggestions = TranslationMemory.Suggest(SourceLanguage, Segment,
							PrevSegment, PostSegment, TargetLanguage);

				// Merges suggestions into the existing results, treating two as duplicates when
				// source segment, target segment and TM source are all equal.
				Results = Results.Union(suggestions, (a, b) => (a.SourceSegment.Equals(b.SourceSegment) && a.TargetSegment.Equals(b.TargetSegment)) && a.TmSource.Equals(b.TmSource)).ToList();
			}
		}
	}
}
