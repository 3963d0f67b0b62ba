/*
 * Declares the contract for a translation-memory store reached through a DbConnection.
 * Implementations manage connecting, pooling and schema version, explicit transactions, and the
 * insertion, lookup and editing of segments and translations addressed by integer IDs. Query
 * methods return suggestion lists for a segment or sub-segment, language pairs, and TMXFile pages
 * selected by metadata or a text filter. Cleanup methods cover duplicate removal, deletions and
 * find-replace, the last two driven by a Registry of metadata settings.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.AppKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public interface ILingoTranslationMemoryDatabaseWrapper : IDatabaseWrapper, IDisposable
	{
		DbConnection Connection { get; }
		bool NeedsSchemaUpdate { get; }
		int SchemaVersion  { get; }
		Exception LastException { get; }
		bool Pooling { get; set; }

		void Close();
		bool TryConnect();

		void CommitTransaction ();
		void DisconnectWrapper ();
        //DB methods

		bool ConnectIfNeeded ();
		/// <summary>
		/// Takes two segment IDs, of the kind InsertSegment and FindSegmentID return, and yields an
		/// int ID for the translation.
		/// </summary>
		int	InsertTranslation		(int sourceID, int	targetID, DateTime creationTime, string creator);
		int ChangeTargetSegment		(int translationID, int targetID, DateTime time, string creator);
		int FindTranslationID		(int sourceID, int targetID);
		int InsertSegment			(string targetLanguage, ITokenizedString targetSegment, string preContext,
			string postContext, string document, string project, string domain, string client,
			string creator, string modifier, DateTime created, DateTime modified, string[] otherProps);
		/// <summary>
		/// context is passed by ref so the implementation may replace it, and the out flag
		/// foundContext must be set to report whether a context match was found.
		/// </summary>
		int FindSegmentID			(string language, ITokenizedString oldSegment, bool checkInternalReps, ref SegmentContext context, out bool foundContext);
		int BulkTargetCheckReps		(string targetLanguage, ITokenizedString targetTokenizedString);
		/// <summary>
		/// creationTime is nullable here, unlike in InsertTranslation, so a bulk insert can omit
		/// the timestamp.
		/// </summary>
		int BulkTranslationInsert	(int sourceID, int targetID, DateTime? creationTime, string creator, bool importingExternalTMX);

		int[] FindSegmentIDsForTranslationID (int tuID);
		int ChangeSegmentText		(int segmentID, TranslationUnitVariant tuv);
		int ChangeSegmentText		(int segID, ITokenizedString newSegment, string language);
		int ChangeSegmentText		(int segmentID, ITokenizedString newSegment, string lang, DateTime modified);
		
		int FindExactSegmentPairsCount (string srcLang, string tarLang);
		List<LanguagePair> GetLanguagePairs ();
		/// <summary>
		/// CommitTransaction and RollBackTransaction take no transaction argument, so the wrapper
		/// itself must track the one opened here.
		/// </summary>
		DbTransaction BeginTransaction	();
		KeyValuePair<int, int> DeleteTranslation (int transID);

		IList<ITranslationSuggestion> GetSubsegmentMatches(string language, string subSegment, string targetLanguage, string preContextSource, string postContextSource, bool searchTarget, bool contains);
		/// <summary>
		/// The caller passes both the suggestion threshold and the FuzzyMatcher, so it controls how
		/// close a match must be to be listed.
		/// </summary>
		IList<ITranslationSuggestion> GetRelevantTranslations (int suggestionThreshold, string language, ITokenizedString segment, string targetLanguage,
			string preContextSource, string postContextSource, FuzzyMatcher fuzzy);

		IEnumerable<LanguagePair> UsedLanguagePairs ();
		IEnumerable<ITranslationSuggestion> FindMatchesBySegmentID(int sourceID, string targetLanguage);
		
		IList<TranslationUnit> FindExactSegmentPairs (string srcLang, string tarLang, bool isDBUpdate);

		/// <summary>
		/// Like BulkTranslationInsert, this takes an importingExternalTMX flag, so one bulk path
		/// serves both TMX imports and other loads.
		/// </summary>
		int BulkSegmentInsert (
			TranslationUnitVariant segment,
			TranslationUnit trans,
			bool importingExternalTMX);

		void DoBulkInserts (ExecContext execContext);
		
		int GetTranslationCountForSegmentWithID (int segid);
		void DeleteSegment	(int segid);
		/// <summary>
		/// Takes languages and segments as parallel arrays and returns the IDs as an array.
		/// </summary>
		int[]	FindSegmentIDS(string[] languages, ITokenizedString[] segments, bool checkInternalReps);
		void	RollBackTransaction();
		/// <summary>
		/// Criteria and date bounds are passed as strings; offset and rowsPerPage select one page
		/// of matches, returned as a TMXFile.
		/// </summary>
		TMXFile  MetadataSearch(string creator, string project, string domain, string client, string document, string lastModifier, 
			string dateCreatedStart, string dateCreatedEnd, string dateModifiedStart, string dateModifiedEnd,
			string sortSelection, string filter, string sourceLanguage, string targetLanguage, int offset, int rowsPerPage);
		/// <summary>
		/// Same metadata search, with a SearchStatusDialog passed in for the implementation to use.
		/// </summary>
		TMXFile  MetadataSearch(SearchStatusDialog dlg,  string creator, string project, string domain, string client, string document, string lastModifier, 
			string dateCreatedStart, string dateCreatedEnd, string dateModifiedStart, string dateModifiedEnd,
			string sortSelection, string filter, string sourceLanguage, string targetLanguage, int offset, int rowsPerPage);
		TMXFile Search(string filter, string sourceLanguage, string targetLanguage, int offset, int rowsPerPage);

		void UpdateContext (int sourceID, SegmentContext context);
		List<string> GetAllValues (string subfield, string container);

		void PerformCleanupRemoveDuplicates();
		/// <summary>
		/// Deletions and find-replace read their criteria from a Registry, while duplicate removal
		/// takes none.
		/// </summary>
		void PerformCleanupDeletions(TELTATRO.CoreKit.Registry metadataSettings);
		void PerformCleanupFindReplace(TELTATRO.CoreKit.Registry metadataSettings);
	}
}
