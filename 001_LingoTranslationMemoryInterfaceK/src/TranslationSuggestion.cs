/*
 * Holds the segments, context and metadata of one suggestion, all set once by the constructor
 * except Rank. The two shorter constructors chain into the full one: the first passes id 0 and no
 * metadata, the second passes translation and source metadata with the target metadata null.
 * Ordering looks only at Rank, ascending.
 */
using System;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit {
	/// <summary>
	/// A translation that a translation memory (or a machine translation service) suggests for a segment,
	/// with the metadata it was stored with. Suggestions sort by rank.
	/// </summary>
	public class TranslationSuggestion : ITranslationSuggestion, IComparable<ITranslationSuggestion>, IComparable {

		#region Properties
		public ITokenizedString SourceSegment { get; private set; }
		public ITokenizedString TargetSegment { get; private set; }
		public string PreContext { get; private set; }
		public string PostContext { get; private set; }
		/// <summary>How well the suggestion matches, in percent (101: exact with context).</summary>
		public int Rank { get; set; }
		/// <summary>The id the suggestion has where it came from.</summary>
		public int ID { get; private set; }
		public IUrl TMSourceUrl { get; private set; }
		/// <summary>
		/// Returns the same URL as TMSourceUrl; both names read one value.
		/// </summary>
		public IUrl TmSource { get { return TMSourceUrl; } }
		public DateTime? TransCreated { get; private set; }
		public string TransCreator { get; private set; }
		public DateTime? SourceCreated { get; private set; }
		public DateTime? SourceModified { get; private set; }
		public string SourceProject { get; private set; }
		public string SourceDomain { get; private set; }
		public string SourceClient { get; private set; }
		public string SourceDocument { get; private set; }
		public string SourceLastModifier { get; private set; }
		public string SourceCreator { get; private set; }
		public DateTime? TargetCreated { get; private set; }
		public DateTime? TargetModified { get; private set; }
		public string TargetProject { get; private set; }
		public string TargetDomain { get; private set; }
		public string TargetClient { get; private set; }
		public string TargetDocument { get; private set; }
		public string TargetLastModifier { get; private set; }
		public string TargetCreator { get; private set; }
		#endregion

		#region Constructors
		/// <summary>
		/// The suggestion gets ID 0 and every date and name is null.
		/// </summary>
		public TranslationSuggestion(ITokenizedString source, ITokenizedString target, string preContext, string postContext, int rank, IUrl tmSourceUrl)
			: this(source, target, preContext, postContext, 0, rank, tmSourceUrl, null, null, null, null, null, null, null, null, null, null) {
		}

		/// <summary>
		/// Leaves the eight target fields null.
		/// </summary>
		public TranslationSuggestion(ITokenizedString source, ITokenizedString target, string preContext, string postContext, int id, int rank, IUrl tmSourceUrl,
			DateTime? transCreated, string transCreator, DateTime? sourceCreated, DateTime? sourceModified,
			string sourceProject, string sourceDomain, string sourceClient, string sourceDocument, string sourceLastModifier, string sourceCreator)
			: this(source, target, preContext, postContext, id, rank, tmSourceUrl, transCreated, transCreator, sourceCreated, sourceModified,
				sourceProject, sourceDomain, sourceClient, sourceDocument, sourceLastModifier, sourceCreator,
				null, null, null, null, null, null, null, null) {
		}

		public TranslationSuggestion(ITokenizedString source, ITokenizedString target, string preContext, string postContext, int id, int rank, IUrl tmSourceUrl,
			DateTime? transCreated, string transCreator, DateTime? sourceCreated, DateTime? sourceModified,
			string sourceProject, string sourceDomain, string sourceClient, string sourceDocument, string sourceLastModifier, string sourceCreator,
			DateTime? targetCreated, DateTime? targetModified,
			string targetProject, string targetDomain, string targetClient, string targetDocument, string targetLastModifier, string targetCreator) {
			SourceSegment = source;
			TargetSegment = target;
			// Null contexts become empty strings, while the segments are stored as given, even
			// when null.
			PreContext = preContext ?? string.Empty;
			PostContext = postContext ?? string.Empty;
			ID = id;
			// Rank is the only property with a public setter, so a suggestion can be re-ranked
			// after it is built.
			Rank = rank;
			TMSourceUrl = tmSourceUrl;
			TransCreated = transCreated;
			TransCreator = transCreator;
			SourceCreated = sourceCreated;
			SourceModified = sourceModified;
			SourceProject = sourceProject;
			SourceDomain = sourceDomain;
			SourceClient = sourceClient;
			SourceDocument = sourceDocument;
			SourceLastModifier = sourceLastModifier;
			SourceCreator = sourceCreator;
			TargetCreated = targetCreated;
			TargetModified = targetModified;
			TargetProject = targetProject;
			TargetDomain = targetDomain;
			TargetClient = targetClient;
			TargetDocument = targetDocument;
			TargetLastModifier = targetLastModifier;
			TargetCreator = targetCreator;
		}
		#endregion

		#region Methods
		public int CompareTo(ITranslationSuggestion other) {
			// Ranks 75 and 101 give a negative result, so List.Sort puts 75 before 101 and callers
			// wanting the best match first must reverse. A null other gives 1, which puts null
			// before this suggestion. Equal ranks give 0, and List.Sort does not preserve the
			// order of equal items.
			return other == null ? 1 : Rank.CompareTo(other.Rank);
		}

		int IComparable.CompareTo(object obj) {
			// An object that is not an ITranslationSuggestion becomes null through as, so it
			// compares like null instead of throwing.
			return CompareTo(obj as ITranslationSuggestion);
		}

		public override string ToString() {
			// For example, rank 85 gives "85% " followed by the source and target segments' own
			// ToString text joined by " => ".
			return string.Format("{0}% {1} => {2}", Rank, SourceSegment, TargetSegment);
		}
		#endregion
	}
}
