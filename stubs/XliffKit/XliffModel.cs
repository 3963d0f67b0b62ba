// A stand-in for the maker's kit TELTATRO.XliffKit: the XLIFF 1.2 object model. A trans-unit holds its source, its
// source cut into sentences (seg-source, one mrk mtype="seg" per segment) and its target with a status, a match
// percent and a comment per segment (TorbeTra: attributes on the mrk).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit {
	/// <summary>The state of a segment's translation. The names of both API generations the kits use stand here, each a
	/// value of its own.</summary>
	public enum SegmentStatus {
		Untranslated,
		NeedsTranslation,
		NotTranslated,
		Translated,
		TranslationComplete,
		TranslationApproved,
		AutomaticallyTranslated,
		SignificantlyTranslated,
		MediocrelyTranslated,
		AcceptedTranslation,
		ApprovedTranslation,
		AcceptedContext,
		Duplicate,
		MatchExcellent
	}

	/// <summary>The XLIFF state attribute of a target.</summary>
	public enum TargetState {
		New,
		NeedsTranslation,
		NeedsReviewTranslation,
		Translated,
		MTApproved,
		Final,
		SignedOff
	}

	/// <summary>One segment (a sentence) of a source or target.</summary>
	public class Segment {
		ITokenizedString mTokenizedString = TextUtilitiesKit.TokenizedString.Empty;

		public Segment() { }

		public Segment(ITokenizedString text) {
			TokenizedString = text;
		}

		public string ID { get; set; }

		public ITokenizedString TokenizedString {
			get { return mTokenizedString; }
			set { mTokenizedString = value ?? TextUtilitiesKit.TokenizedString.Empty; }
		}

		/// <summary>The text without tags; setting it drops the tags.</summary>
		public string Content {
			get { return mTokenizedString.DisplayString; }
			set { mTokenizedString = new TextUtilitiesKit.TokenizedString(value ?? string.Empty); }
		}

		public SegmentStatus Status { get; set; }
		public int MatchPercent { get; set; }
		public string Comment { get; set; }

		/// <summary>True for a status that means a translation is there.</summary>
		public bool IsTranslated {
			get {
				return !mTokenizedString.IsEmpty && Status != SegmentStatus.Untranslated && Status != SegmentStatus.NeedsTranslation
					&& Status != SegmentStatus.NotTranslated;
			}
		}

		public Segment Clone() {
			return new Segment(mTokenizedString) { ID = ID, Status = Status, MatchPercent = MatchPercent, Comment = Comment };
		}

		public override string ToString() {
			return mTokenizedString.DisplayString;
		}
	}

	/// <summary>The segments of a source, seg-source or target.</summary>
	public class TranslatableContent : IEnumerable<Segment> {
		readonly List<Segment> mSegments = new List<Segment>();

		public TranslatableContent() { }

		public TranslatableContent(IEnumerable<Segment> segments) {
			mSegments.AddRange(segments);
		}

		public List<Segment> Segments { get { return mSegments; } }
		public IEnumerable<Segment> SegmentEnumerable { get { return mSegments; } }
		public int Count { get { return mSegments.Count; } }
		public Segment this[int index] { get { return mSegments[index]; } }
		public TargetState State { get; set; }

		/// <summary>The text of all segments without tags.</summary>
		public string Text { get { return string.Join(" ", mSegments.Select(s => s.Content)); } }

		public TranslatableContent Clone() {
			return new TranslatableContent(mSegments.Select(s => s.Clone())) { State = State };
		}

		public IEnumerator<Segment> GetEnumerator() { return mSegments.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>A trans-unit.</summary>
	public class TranslationUnit {
		public string ID { get; set; }
		/// <summary>translate="no": kept for reference (index terms, keywords), not for translation.</summary>
		public bool IsExcluded { get; set; }
		/// <summary>The XLIFF restype ("x-keyword", "x-concept", "x-index"); empty for text.</summary>
		public string Restype { get; set; } = string.Empty;
		public TranslatableContent Source { get; set; } = new TranslatableContent();
		/// <summary>The source cut into segments; null when the unit was not segmented.</summary>
		public TranslatableContent SegSource { get; set; }
		public TranslatableContent Target { get; set; } = new TranslatableContent();
		/// <summary>The white space around and between the segments (one more item than segments).</summary>
		internal List<string> Gaps { get; set; } = new List<string>();

		/// <summary>The source text without tags.</summary>
		public string Original { get { return (SegSource ?? Source).Text; } }

		/// <summary>The target text without tags.</summary>
		public string Translation { get { return Target.Text; } }

		/// <summary>The segments the target follows: seg-source, else source.</summary>
		public TranslatableContent SourceSegments { get { return SegSource ?? Source; } }
	}
}
