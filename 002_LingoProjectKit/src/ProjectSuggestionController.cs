namespace TELTATRO.LingoProjectKit
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;

	using TELTATRO.CoreKit;
	using TELTATRO.AppKit;

	using TELTATRO.XliffKit;
	using TELTATRO.LingoTermbaseKit;

	/// <summary>
	/// The ProjectSuggestionController class applies translation memory suggestions to the project files
	/// and implements its report as a XmlDocument.
	/// </summary>
	public class ProjectSuggestionController : GatherStatisticsController
	{
		/// <summary>
		/// The ProjectSuggestionController accepts a Project which is the target of the translation memory transfer
		/// and an optional translation memory controller.
		/// </summary>
		public ProjectSuggestionController( LingoProject proj, ITranslationMemoryController tm,  bool exactMatches) :
			base( proj, tm)
		{
			// Without a translation memory both thresholds are int.MaxValue, so no rank reaches
			// them and no segment is replaced.
			this.Threshold =   tm != null ? tm.AcceptFuzzyThreshold : int.MaxValue;
			this.FuzzyThreshold =  tm != null ? tm.SuggestionThreshold : int.MaxValue;
			this.ReplacedSegmentCount = 0;
			this.ReplacedWordCount = 0;

			this.OnlyExactMatches = exactMatches;
			this.Report = new XmlDocument();
		}


		/// <summary>
		/// The ReplacedWordCount property states how many words added.
		/// </summary>
		public int ReplacedWordCount
		{
			get;
			protected set;
		}

		/// <summary>
		/// The ReplacedSegmentCount property states how many segments added.
		/// </summary>
		public int ReplacedSegmentCount 
		{
			get;
			protected set;
		}

		public bool OnlyExactMatches
		{
			get;
			set;
		}

		protected int FuzzyThreshold
		{
			get;
			set;
		}

		#region AbstractController overrides

		/// <summary>
		/// Return text caption of this processing.
		/// </summary>
		public override string ReportTitle
		{
			get
			{
				return "Leverage TM Statistics";
			}
		}

		/// <summary>
		/// Return log description of this processing.
		/// </summary>
		public override string LogDescription
		{
			get
			{
				return (TranslationMemory == null) ? "Applied translation memory to the project" : "Applied project translation memories";
			}
		}

		/// <summary>
		/// This method gathers the set of source files that are to be investigated regarding segment or term translation suggestions.
		/// Returns only languages that are in project.
		/// </summary>
		protected override IEnumerable<IUrl> GatherFiles()
		{                      
			// A file is kept when, for at least one selected project language, it has no status or
			// is in-progress or untranslated. Distinct removes the repeats left by the
			// file-language pairs.
			return base.GatherFiles()
				.SelectMany(
					u => Project.Languages, (u, l) => new { u = u, l = l })
				.Where(
					a => TargetLanguages.Contains(a.l))
				.Select(
					a => new { a, status = Project.GetTranslationStatus(a.u, a.l)  })
				.Where(
						a => a.status == null || a.status.Code == "in-progress" || a.status.Code == "untranslated")			
				.Select(
					a => a.a.u)
				.Distinct();		
		}

		#endregion
		/// <summary>
		/// Util methods that handles the segment replacement logic using the source segment and a filled translation memory proxy.
		/// </summary>
		protected override void ProcessSuggestion(ITokenizedString source, ITranslationSuggestion suggestion, System.Action<SegmentStatus> method)
		{
			if(method == null)
				return;

			// Exit if there is no suggestion with a valid similarity level
			if(suggestion == null || suggestion.Rank < this.FuzzyThreshold)
			{
				if(this.TranslationMemory != null && this.TranslationMemory.CopySource)
				{
					method(SegmentStatus.NotTranslated);
				}
				return;
			}

			int sourceSegmentWords = this.CountSegmentWords(source.DisplayString);

			if(suggestion.Rank >= this.Threshold)
			{
				this.ReplacedSegmentCount++;
				this.ReplacedWordCount += sourceSegmentWords;

				this.ExecContext.LogStandard( "Replacing [{0}] with [{1}]\n", source.DisplayString, suggestion.TargetSegment.DisplayString );

				// Ordering by rank: with AcceptSegments off, 101 gives SignificantlyTranslated,
				// 100 AutomaticallyTranslated, and an accepted rank below 100, e.g. 85 with
				// Threshold 80, MediocrelyTranslated.
				if(this.TranslationMemory.AcceptSegments && suggestion.Rank >= 100)
					method(SegmentStatus.TranslationApproved);
				else if(suggestion.Rank > 100)
					method(SegmentStatus.SignificantlyTranslated);
				else if(suggestion.Rank == 100)
					method(SegmentStatus.AutomaticallyTranslated);
				else
					method(SegmentStatus.MediocrelyTranslated);
			}
			else
			{
				method(SegmentStatus.NotTranslated);
			}
		}

		#region GatherStaticsController overrides

		public override void Process()
		{
			if (TranslationMemory == null)
			{
				base.Process();
				return;
			}
			// The memory's threshold is changed only for this run and restored in finally, even
			// when processing throws or is aborted.
			int tmpThreshold = TranslationMemory.SuggestionThreshold;
			try
			{
				if(this.OnlyExactMatches)
				{
					// Exact-only asks the memory for rank 100 and above; otherwise it asks only
					// for suggestions at or above the accept threshold.
					TranslationMemory.SuggestionThreshold = 100;
				}	
				else
				{
					TranslationMemory.SuggestionThreshold = TranslationMemory.AcceptFuzzyThreshold;
				}

				base.Process();
			}
			finally
			{
				TranslationMemory.SuggestionThreshold = tmpThreshold;
			}
		}

		#endregion
	}
}
