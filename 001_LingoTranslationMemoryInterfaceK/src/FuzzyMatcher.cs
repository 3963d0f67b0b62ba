/*
 * Scores candidate suggestions against a segment by edit distance and returns those at or above a
 * threshold. Match runs MatchSegment on each candidate's source, which takes a Berghel distance
 * between comparison strings and turns it into a percentage with Similarity. A candidate whose
 * pre- and post-context both match, ignoring case, gets one extra point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit {
	/// <summary>
	/// Provides functions related to matching fuzzy suggestions
	/// </summary>
	public class FuzzyMatcher {
		public IList<ITranslationSuggestion> Match(ITokenizedString segment, string preContext, string postContext, IList<ITranslationSuggestion> candidates, int threshold) {
			var results = new List<ITranslationSuggestion>();
			// An empty segment or no candidates gives an empty list.
			if (segment.Length == 0 || candidates.Count == 0)
				return results;

			results.AddRange(candidates.Select(
				delegate(ITranslationSuggestion candidate) {
					int sim = MatchSegment(segment, candidate.SourceSegment);
					return new {candidate, sim};
				}).Where(a => a.sim >= threshold)
				.Select(a => new TranslationSuggestion(a.candidate.SourceSegment, a.candidate.TargetSegment, preContext, postContext, (preContext.ToLowerInvariant() == a.candidate.PreContext.ToLowerInvariant() && postContext.ToLowerInvariant() == a.candidate.PostContext.ToLowerInvariant()) ? a.sim + 1 : a.sim, a.candidate.TMSourceUrl)));
		
			// Reverse flips the order Sort produces, so results come out in descending order of
			// TranslationSuggestion's comparison.
			results.Sort(); 
			results.Reverse();

			return results;
		}

		internal int MatchSegmentToString(ITokenizedString segment, string comparisonString) {
			return MatchSegmentToString(segment, comparisonString, comparisonString.StripTokenMarkers());
		}

		internal int MatchSegmentToString(ITokenizedString segment, string comparisonString, string displayString) {
			int distance = new BerghelDistance().Compute(segment.ComparisonString, comparisonString);
			return
				Similarity(segment.DisplayString.Length, displayString.Length, distance);
		}

		public int MatchSegment(ITokenizedString segment, ITokenizedString other) {
			return MatchSegmentToString(segment, other.ComparisonString, other.DisplayString);
		}

		public int Similarity(int segmentSize, int candidateSize, int distance) {
			// The distance is measured on comparison strings, while the lengths come from display
			// strings. For example, sizes 20 and 25 with distance 5 give 100*(25-5)/25 = 80, and
			// integer division truncates.
			return 100 * (Math.Max(segmentSize, candidateSize) - distance) / Math.Max(segmentSize, candidateSize);
		}

	}
}
