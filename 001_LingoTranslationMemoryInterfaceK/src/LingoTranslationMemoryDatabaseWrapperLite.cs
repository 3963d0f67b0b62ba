/*
 * Keeps a translation memory in a SQLite database with Segments, Translations (each a pair of
 * source and target segment ids), Languages, Markup and Admin tables, and answers searches,
 * fuzzy-match lookups, edits and cleanups against it. Reads join each translation row to its two
 * segment rows, then rebuild each segment's tags from its Markup rows before handing back
 * translation units or suggestions. Writes either go straight to the database and read back the
 * new row id, or are queued in three in-memory DataTables whose ids come from a local counter
 * seeded from MAX(id); DoBulkInserts flushes them in the order segments, markup, translations.
 * Lookups made while rows are queued check those tables before the database. Methods get their
 * connection from CreateConnection, which reuses the open transaction's connection, and dispose it
 * only when it is not the shared Connection.
 */
#define PERFORMANCE
#define USE_THREADING
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Xml;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using TELTATRO.XmlKit;
using TELTATRO.SQLiteKit;
using TELTATRO.TextUtilitiesKit;


namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// Adds translation-memory operations to the SQLite wrapper. The bulk-insert tables, their id
	/// counters, the hash-and-language key list and the language cache are per-instance state
	/// shared by the bulk insert methods, the duplicate lookups and the rollback override.
	/// </summary>
	public class LingoTranslationMemoryDatabaseWrapperLite : SQLiteDatabaseWrapper, ILingoTranslationMemoryDatabaseWrapper
	{

		#region Constructors

		/// <summary>
		/// Only the two caches are created here; the bulk DataTables are built on first use by
		/// their getters, and the schema version is read on first use, so constructing the wrapper
		/// runs no query.
		/// </summary>
		public LingoTranslationMemoryDatabaseWrapperLite(IUrl url) : base(url)
		{
			// Keys are language codes exactly as callers passed them, not lowercased, so "EN" and
			// "en" become two entries that hold the same row id.
			CachedLanguages = new Dictionary<string, int>();
			// Holds one string per queued segment, the trimmed segment's hash followed by its
			// language id, used as a quick membership test before the slower DataTable.Select; for
			// example hash 1234 with language id 5 gives "12345".
			BulkInsertSegmentsHashAndLanguage = new List<string>();
		}

		#endregion
		#region Public Properties & Methods
		/// <summary>
		/// Gets the version of the TM database schema.
		/// </summary>
		/// <value>The schema version.</value>
		public int SchemaVersion
		{
			// The Admin table is read once, on first access; later reads return the cached value
			// until the internal setter replaces it.
			get
			{
				if (!mSchemaVersion.HasValue)
				{
					mSchemaVersion = LookupSchemaVersion();
				}
				return mSchemaVersion.Value;
			}
			// Lets code in the same assembly set the cached version directly, so later reads skip
			// the Admin query.
			internal set
			{
				mSchemaVersion = value;
			}
		}

		/// <summary>
		/// Determines if our schema is out of date, and if the existing database
		/// needs to be updated.
		/// </summary>
		/// <returns>true if our schema version says the database needs updating.</returns>
		public bool NeedsSchemaUpdate
		{
			get
			{
				// The database needs updating only while its stored version is below
				// GlobalVariables.TranslationMemoryVersion; for example stored 1 against current 2
				// gives true, stored 2 against 2 gives false.
				if (SchemaVersion >= GlobalVariables.TranslationMemoryVersion)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Commits before closing so that work done inside the open transaction is kept rather than
		/// left pending when the connection goes away.
		/// </summary>
		public void DisconnectWrapper()
		{
			this.CommitTransaction();
			this.Close();
		}
        
		#endregion
		#region Private/Protected Methods & Properties

		#region Protected Locked Method

		/// <summary>
		/// Returns the class's Type object, which is the same object for every instance, so locking
		/// on it serializes across all wrappers in the process, not just one instance.
		/// </summary>
		protected object GlobalLock
		{
			get
			{
				return typeof( LingoTranslationMemoryDatabaseWrapperLite );
			}
		}
		#endregion protected locked methods;

		#region Variables

		public static void Drop( string connect, string name )
		{
		}

		/// <summary>
		/// Last id handed out to a queued segment; 0 means not yet seeded, in which case the
		/// NewSegmentId getter reads MAX(id) from Segments.
		/// </summary>
		private int mNewSegmentId;
		/// <summary>
		/// Same scheme as mNewSegmentId, for queued translation rows and the Translations table.
		/// </summary>
		private int mNewTranslationId;

		/// <summary>
		/// Queued translation rows waiting for DoBulkInserts; null until the getter builds the
		/// table layout.
		/// </summary>
		private DataTable mBulkInsertTranslations;
		/// <summary>
		/// Queued segment rows; their ids are referenced by queued translations and queued markup
		/// before any of them reach the database.
		/// </summary>
		private DataTable mBulkInsertSegments;
		/// <summary>
		/// Queued tag rows, one per tag of each queued segment, keyed by the segment's locally
		/// assigned id.
		/// </summary>
		private DataTable mBulkInsertMarkup;

		/// <summary>
		/// Null until SchemaVersion is first read or set.
		/// </summary>
		private int? mSchemaVersion;
		
		#endregion Variables

		/// <summary>
		/// Turns user text into a LIKE pattern. Text without '*' is wrapped in % for a substring
		/// match, so "cat" becomes "%cat%"; text containing '*' goes through
		/// SqlHelpers.WildcardToSqlLike, so the user controls anchoring. Callers must not pass
		/// null; MetadataSearch replaces a null filter with "*" and the other callers test for
		/// empty first.
		/// </summary>
		private string MakeFriendlyFilter( string filter )
		{
			if ( filter.IndexOf( '*' ) == -1 )
			{
				// Make this a 'filter' of parts of words by surrounding it with * signs.
				return string.Format( "%{0}%", filter );
			}

			return SqlHelpers.WildcardToSqlLike( filter );
		}
        
		/// <summary>
		/// Returns the TMX document of an unpaged search with no language restriction, since
		/// rowsPerPage 0 disables paging.
		/// </summary>
		public override XmlDocument Search( string filter )
		{
			return Search( filter, null, null, 0, 0 ).Document;
		}

		/// <summary>
		/// Text-and-language search; every metadata criterion and the sort key are passed as null
		/// so they add no SQL condition.
		/// </summary>
		public virtual TMXFile Search( string filter, string sourceLanguage,
			string targetLanguage, int offset, int rowsPerPage )
		{
			return this.MetadataSearch( null, null, null, null, null,
			 null, null, null, null, null, null, filter, sourceLanguage, targetLanguage, offset, rowsPerPage );
		}

		/// <summary>
		/// Same search without a progress dialog.
		/// </summary>
		public virtual TMXFile MetadataSearch( string creator, string project, string domain,
		 	string client, string document, string lastModifier, string dateCreatedStart,
			string dateCreatedEnd, string dateModifiedStart, string dateModifiedEnd, string sortSelection,
			string filter, string sourceLanguage, string targetLanguage, int offset, int rowsPerPage )
		{
			return this.MetadataSearch( null, creator, project, domain, client, document,
				lastModifier, dateCreatedStart, dateCreatedEnd, dateModifiedStart,
			 	dateModifiedEnd, sortSelection, filter, sourceLanguage, targetLanguage,
				offset, rowsPerPage );
		}

		/// <summary>
		/// Builds one SELECT over translations joined to their source and target segments and
		/// languages, counts it, runs it, filters dates in memory, sorts, pages and rebuilds tags,
		/// reporting progress to dlg when it is given. Text criteria become LIKE patterns through
		/// MakeFriendlyFilter, while language codes must match exactly. LastFullCount receives the
		/// total before paging. Returned units are numbered from offset + 1 and their variants' IDs
		/// are reset to -1.
		/// </summary>
		public virtual TMXFile MetadataSearch( SearchStatusDialog dlg, string creator, string project,
		string domain, string client, string document, string lastModifier,
		string dateCreatedStart, string dateCreatedEnd, string dateModifiedStart,
		string dateModifiedEnd, string sortSelection,
		string filter, string sourceLanguage, string targetLanguage, int offset,
		int rowsPerPage )
		{
			if ( dlg != null )
			{
				dlg.SetProgress( 0, 1 );
				dlg.SetStatus( "Processing search queries..." );
				dlg.SetProgress2( 0, 4 );
				dlg.SetStatus2( "" );
			}
			
			// An empty string counts as absent just like null, so a blank criterion adds neither
			// an SQL condition nor a parameter.
			bool searchOnCreator = !string.IsNullOrEmpty( creator );
			bool searchOnProject = !string.IsNullOrEmpty( project );
			bool searchOnDomain = !string.IsNullOrEmpty( domain );
			bool searchOnClient = !string.IsNullOrEmpty( client );
			bool searchOnDocument = !string.IsNullOrEmpty( document );
			bool searchOnLastModifier = !string.IsNullOrEmpty( lastModifier );
			bool searchOnDateCreated = !string.IsNullOrEmpty( dateCreatedStart ) ||
				!string.IsNullOrEmpty( dateCreatedEnd );
			bool searchOnDateModified = !string.IsNullOrEmpty( dateModifiedStart ) ||
				!string.IsNullOrEmpty( dateModifiedEnd );
			bool searchOnSourceLanguage = !string.IsNullOrEmpty( sourceLanguage );
			bool searchOnTargetLanguage = !string.IsNullOrEmpty( targetLanguage );
			// Sorting and the date range apply to the whole result, so such a search takes its page after them.
			bool pageAfterSorting = !string.IsNullOrEmpty( sortSelection ) || searchOnDateCreated || searchOnDateModified;
            
			// A null filter is replaced by "*" so it takes the wildcard branch of
			// MakeFriendlyFilter instead of failing on IndexOf.
			if ( filter == null ) { filter = "*"; }

			string friendlyFilter = MakeFriendlyFilter( filter );
            
			// The default bounds run from year 1 to a year from now, so an omitted start or end
			// excludes nothing.
			DateTime createdStart = new DateTime( 1, 1, 1 );

			DateTime createdEnd;
			createdEnd = DateTime.Now.AddYears( 1 );

			DateTime modifiedStart = new DateTime( 1, 1, 1 );

			DateTime modifiedEnd;
			modifiedEnd = DateTime.Now.AddYears( 1 );

			// Check to see if the dates are formatted correctly.
			UserAssistent assistent = new UserAssistent();
			// A bad date only shows a message and the search carries on; TryParse has then set the
			// bound to DateTime.MinValue, so a bad end date drops nearly every unit and a bad
			// start date removes that bound.
			if ( !string.IsNullOrEmpty( dateCreatedStart ) && !DateTime.TryParse( dateCreatedStart, out createdStart ) )
			{
				assistent.ConfirmOK( "The 'Created On' start date was entered incorrectly." );
			}
			if ( !string.IsNullOrEmpty( dateCreatedEnd ) && !DateTime.TryParse( dateCreatedEnd, out createdEnd ) )
			{
				assistent.ConfirmOK( "The 'Created On' end date was entered incorrectly." );
			}
			if ( !string.IsNullOrEmpty( dateModifiedStart ) && !DateTime.TryParse( dateModifiedStart, out modifiedStart ) )
			{
				assistent.ConfirmOK( "The 'Modified On' start date was entered incorrectly." );
			}
			if ( !string.IsNullOrEmpty( dateModifiedEnd ) && !DateTime.TryParse( dateModifiedEnd, out modifiedEnd ) )
			{
				assistent.ConfirmOK( "The 'Modified On' end date was entered incorrectly." );
			}

			if ( dlg != null )
			{
				dlg.SetProgress( 0, 3 );
				dlg.SetProgress2( 1, 4 );
				dlg.SetStatus( "Building TM query..." );
				dlg.SetStatus2( "Querying database..." );
			}
			
			// The result starts from the TMX template and only its TranslationUnits list is
			// replaced at the end.
			TMXFile result = new TMXFile();
			result.LoadTemplate();
			
			StringBuilder sbCommand = new StringBuilder();
			// The outer SELECT wraps the core query as sub so that LIMIT and OFFSET can follow the
			// closing parenthesis, while GetCount reuses the same core text. Its column order is
			// the order GetTranslationsFromReader reads by position: translation id, date and
			// creator, then ten source columns ending in the language code, then the same ten for
			// the target.
			sbCommand.AppendLine( "SELECT sub.SuggestionID, sub.SuggestionCreatedOn, sub.SuggestionCreator, " );
			sbCommand.AppendLine( "sub.SourceSegment, sub.SourceID, sub.SourceCreated, sub.SourceModified, sub.SourceLastModifier, " );
			sbCommand.AppendLine( "sub.SourceDocument, sub.SourceProject, sub.SourceDomain, sub.SourceClient, sub.SourceCreator, sub.SourceLanguage, " );
			sbCommand.AppendLine( "sub.TargetSegment, sub.TargetID, sub.TargetCreated, sub.TargetModified, sub.TargetLastModifier, " );
			sbCommand.AppendLine( "sub.TargetDocument, sub.TargetProject, sub.TargetDomain, sub.TargetClient, sub.TargetCreator, sub.TargetLanguage FROM (" );
			// Do the core select
		  
			StringBuilder coreQuery = new StringBuilder();
			// Column aliases let the outer SELECT refer to the joined columns as sub.Name; any
			// column added here must also be added to the outer list and to the reader's position
			// sequence.
			coreQuery.AppendLine( "SELECT trans.id as 'SuggestionID', trans.CreatedOn as 'SuggestionCreatedOn', trans.Creator as 'SuggestionCreator', " );
			coreQuery.AppendLine( "s1.SegmentText as 'SourceSegment', s1.id as 'SourceID', s1.CreatedOn as 'SourceCreated', s1.ModifiedOn as 'SourceModified', s1.LastModifier as 'SourceLastModifier', " );
			coreQuery.AppendLine( "s1.Document as 'SourceDocument', s1.Project as 'SourceProject', s1.Domain as 'SourceDomain', s1.Client as 'SourceClient', s1.Creator as 'SourceCreator', sLang.Code as 'SourceLanguage', " );
			coreQuery.AppendLine( "s2.SegmentText as 'TargetSegment', s2.id as 'TargetID', s2.CreatedOn as 'TargetCreated', s2.ModifiedOn as 'TargetModified', s2.LastModifier as 'TargetLastModifier', " );
			coreQuery.AppendLine( "s2.Document as 'TargetDocument', s2.Project as 'TargetProject', s2.Domain as 'TargetDomain', s2.Client as 'TargetClient', s2.Creator as 'TargetCreator', tLang.Code as 'TargetLanguage' " );
			coreQuery.AppendLine( "FROM Translations trans " );
			coreQuery.AppendLine( "INNER JOIN Segments s1 ON s1.id = trans.sourceSegment_id " );
			coreQuery.AppendLine( "INNER JOIN Segments s2 ON s2.id = trans.targetSegment_id " );
			coreQuery.AppendLine( "INNER JOIN Languages sLang ON s1.language_id = sLang.id " );
			coreQuery.AppendLine( "INNER JOIN Languages tLang ON s2.language_id = tLang.id " );
			// A translation matches when either its source or its target text contains the filter.
			coreQuery.AppendLine( "WHERE (s1.SegmentText LIKE @filter OR s2.SegmentText LIKE @filter) " );

			// Languages compare with = on the code, unlike the other criteria, which all use LIKE
			// patterns.
			if ( searchOnSourceLanguage )
			{
				coreQuery.AppendLine( "AND sLang.Code = @sourceLanguage " );
			}
			if ( searchOnTargetLanguage )
			{
				coreQuery.AppendLine( "AND tLang.Code = @targetLanguage " );
			}
			// Creator matches if the translation, the source segment or the target segment has it.
			if ( searchOnCreator )
			{
				coreQuery.AppendLine( "AND (trans.Creator LIKE @creator OR s1.Creator LIKE @creator OR s2.Creator LIKE @creator) " );
			}
			if ( searchOnProject )
			{
				coreQuery.AppendLine( "AND (s1.Project LIKE @project OR s2.Project LIKE @project) " );
			}
			if ( searchOnDomain )
			{
				coreQuery.AppendLine( "AND (s1.Domain LIKE @domain OR s2.Domain LIKE @domain) " );
			}
			if ( searchOnClient )
			{
				coreQuery.AppendLine( "AND (s1.Client LIKE @client OR s2.Client LIKE @client) " );
			}
			if ( searchOnDocument )
			{
				// SQLite identifiers are case-insensitive, so S2 here refers to the s2 alias.
				coreQuery.AppendLine( "AND (s1.Document LIKE @document OR S2.Document LIKE @document) " );
			}
			if ( searchOnLastModifier )
			{
				coreQuery.AppendLine( "AND (s1.LastModifier LIKE @lastModifier OR s2.LastModifier LIKE @lastModifier) " );
			}

			if ( dlg != null )
			{
				dlg.IncProgress( 1 );
				dlg.SetStatus( "Counting queried fields..." );
			}
			
			// Counts the core query before LIMIT is added so LastFullCount holds every match, not
			// just one page. Date ranges are not part of the SQL, so the count is redone after
			// filtering when a date range is used.
			this.LastFullCount = GetCount( coreQuery.ToString(), friendlyFilter, creator, project, domain, client, document, lastModifier, sourceLanguage, targetLanguage );

			if ( dlg != null )
			{
				dlg.IncProgress( 1 );
				dlg.SetStatus( "Finalizing TM query..." );
			}

			sbCommand.Append( coreQuery );
			sbCommand.AppendLine( ") AS sub " );

			// SQL paging is used only when no sort and no date range apply; for example
			// rowsPerPage 50 and offset 100 append "LIMIT 50 OFFSET 100". Otherwise every row is
			// read and the page is taken in memory further down.
			if ( rowsPerPage > 0 && !pageAfterSorting )
			{
				sbCommand.AppendFormat( "LIMIT {0} OFFSET {1} ", rowsPerPage, offset );
			}

			if ( dlg != null )
			{
				dlg.SetProgress( 0, 4 );
				dlg.SetStatus( "Connecting to TM..." );
				dlg.SetProgress2( 2, 4 );
				dlg.SetStatus2( "Communicating with TM..." );
			}

			List<TranslationUnit> translations = new List<TranslationUnit>();
			// May be the transaction's connection rather than a fresh one; the check after the
			// query disposes it only when it is not the shared Connection.
			DbConnection conn = this.CreateConnection();
			string cmd = sbCommand.ToString();
			// Collects each distinct segment id with its text so markup can be fetched in one pass
			// after the rows are read.
			Dictionary<int,string> segments = new Dictionary<int, string>();
			if ( dlg != null )
			{
				dlg.IncProgress( 1 );
				dlg.SetStatus( "Applying search terms..." );
			}

			// Parameters are added under exactly the same conditions as the SQL clauses above, and
			// the same patterns are built again with MakeFriendlyFilter, matching what GetCount
			// bound.
			using ( DbCommand command = CreateCommand( cmd, conn ) )
			{
				AddWithValue( command, "filter", friendlyFilter );

				if ( searchOnSourceLanguage )
				{
					AddWithValue( command, "sourceLanguage", sourceLanguage );
				}
				if ( searchOnTargetLanguage )
				{
					AddWithValue( command, "targetLanguage", targetLanguage );
				}
				if ( searchOnCreator )
				{
					AddWithValue( command, "creator", MakeFriendlyFilter( creator ) );
				}
				if ( searchOnProject )
				{
					AddWithValue( command, "project", MakeFriendlyFilter( project ) );
				}
				if ( searchOnDomain )
				{
					AddWithValue( command, "domain", MakeFriendlyFilter( domain ) );
				}
				if ( searchOnClient )
				{
					AddWithValue( command, "client", MakeFriendlyFilter( client ) );
				}
				if ( searchOnDocument )
				{
					AddWithValue( command, "document", MakeFriendlyFilter( document ) );
				}
				if ( searchOnLastModifier )
				{
					AddWithValue( command, "lastModifier", MakeFriendlyFilter( lastModifier ) );
				}

				if ( dlg != null )
				{
					dlg.IncProgress( 1 );
					dlg.SetStatus( "Retrieving results..." );
				}
				using ( DbDataReader reader = command.ExecuteReader() )
				{
					if ( dlg != null )
					{
						dlg.IncProgress( 1 );
						dlg.SetStatus( "Importing results to Lingo..." );
					}
					// Reads every returned row into translation units and drops those outside the
					// date ranges while reading.
					GetTranslationsFromReader( reader, translations, searchOnDateCreated, searchOnDateModified,
					createdStart, createdEnd, modifiedStart, modifiedEnd );
					
				}
			}
			if ( conn != this.Connection )
			{
				conn.Dispose();
			}

			if ( dlg != null )
			{
				dlg.SetProgress( 0, 2 );
				dlg.SetStatus( "Sorting Translations..." );
				dlg.SetProgress2( 3, 4 );
				dlg.SetStatus2( "Finalizing results..." );
			}

			// A null or unrecognized sortSelection matches no case and leaves the database order.
			SortSearchedData( translations, sortSelection );
			// With a date range the SQL count included units later dropped, so the total becomes
			// the number that survived filtering.
			if ( searchOnDateCreated || searchOnDateModified )
			{
				this.LastFullCount = translations.Count;
			}
			// In-memory paging; for example 230 surviving units with offset 200 and rowsPerPage 50
			// leaves 30 units.
			if ( rowsPerPage > 0 && pageAfterSorting )
			{
				translations = translations.Skip( offset ).Take( rowsPerPage ).ToList();
			}

			int i = 1;

			foreach ( TranslationUnit tu in translations )
			{
				// The post-increment makes the first unit's Index offset + 1, so with offset 100
				// the page is numbered 101, 102 and so on.
				tu.Index = i++ + offset;
				foreach ( TranslationUnitVariant tuv in tu )
				{
					// One segment can belong to several translations, for example one source with
					// two targets, so repeated ids are skipped.
					if ( !segments.ContainsKey( tuv.ID ) )
					{
						segments.Add( tuv.ID, tuv.SegmentText );
					}
				}
			}
			if ( dlg != null )
			{
				dlg.IncProgress( 1 );
				dlg.SetStatus( string.Format( "Tagging... (0 of {0})", translations.Count ) );
			}
			{
				// One query over the whole Markup table, filtered in memory to these ids, replaces
				// one query per segment.
				Dictionary<int,IList<ITagToken>> markupDictionary = GetSegmentsMarkup( segments );
				
				foreach ( TranslationUnit tu in translations )
				{
					if ( dlg != null )
					{
						// Reports tu.Index, which counts from offset + 1, against the page size.
						dlg.SetStatus( string.Format( "Tagging... ({0} of {1})", tu.Index, translations.Count ) );
					}
					
					foreach ( TranslationUnitVariant tuv in tu )
					{
						if ( markupDictionary.ContainsKey( tuv.ID ) )
						{
							// Builds the string with the stored tags, then converts it to its TMX
							// form and parses it back, so the variant ends up with a
							// TokenizedString built by CreateFromTmx.
							tuv.TokenizedString = new TokenizedString( tuv.Root.InnerText, markupDictionary[tuv.ID] );
							tuv.TokenizedString = TokenizedString.CreateFromTmx( tuv.TokenizedString.TmxString );
						}
						else
						{
							// Segments without Markup rows get a plain string of their text.
							tuv.TokenizedString = new TokenizedString( tuv.Root.InnerText );
						}
						tuv.IsUpToDate = true;
						// The database ids were needed only to look up markup; the returned
						// variants carry -1 instead.
						tuv.ID = -1;
					}
				}
				result.TranslationUnits = translations;
				return result;
			}
		}

		/// <summary>
		/// Wraps the core query as a subquery of COUNT(*) so both share one WHERE clause.
		/// Parameters are added under the same conditions MetadataSearch uses for its clauses, with
		/// the same friendly patterns. Returns 0 if the count query returns no row.
		/// </summary>
		private int GetCount( string coreQuery, string filter, string creator,
		string project, string domain, string client, string document,
		string lastModifier, string sourceLanguage, string targetLanguage )
		{
			string cmd = string.Format( "SELECT COUNT(*) FROM ({0}) AS sub", coreQuery );

			DbConnection connection = this.CreateConnection();
			try
			{
				using ( DbCommand command = CreateCommand( cmd, connection ) )
				{
					AddWithValue( command, "filter", filter );
					if( !string.IsNullOrEmpty( sourceLanguage ) )
					{
						AddWithValue( command, "sourceLanguage", sourceLanguage );
					}
					if( !string.IsNullOrEmpty( targetLanguage ) )
					{
						AddWithValue( command, "targetLanguage", targetLanguage );
					}
					if( !string.IsNullOrEmpty( creator ) )
					{
						AddWithValue( command, "creator", MakeFriendlyFilter( creator ) );
					}
					if( !string.IsNullOrEmpty( project ) )
					{
						AddWithValue( command, "project", MakeFriendlyFilter( project ) );
					}
					if( !string.IsNullOrEmpty( domain ) )
					{
						AddWithValue( command, "domain", MakeFriendlyFilter( domain ) );
					}
					if( !string.IsNullOrEmpty( client ) )
					{
						AddWithValue( command, "client", MakeFriendlyFilter( client ) );
					}
					if( !string.IsNullOrEmpty( document ) )
					{
						AddWithValue( command, "document", MakeFriendlyFilter( document ) );
					}
					if( !string.IsNullOrEmpty( lastModifier ) )
					{
						AddWithValue( command, "lastModifier", MakeFriendlyFilter( lastModifier ) );
					}

					
					DbDataReader reader = command.ExecuteReader();
					if( reader.Read() )
					{
						return reader.GetInt32(0);
					}
					return 0;
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
		}

		/// <summary>
		/// Turns each row of MetadataSearch's outer SELECT into a unit with a source and a target
		/// variant, reading columns strictly by position, and adds it to data only if it passes the
		/// date ranges. Text, id and language columns are read without null checks; every other
		/// column falls back to null text or the current time.
		/// </summary>
		private void GetTranslationsFromReader( DbDataReader reader, List<TranslationUnit> data, bool dateCreatedQueried,
		bool dateModifiedQueried,
		DateTime createdStart, DateTime createdEnd, DateTime modifiedStart, DateTime modifiedEnd )
		{
			while( reader.Read() )
			{
				int pos = 0;
				TranslationUnit tu = new TranslationUnit();
				tu.ID = reader.GetInt32( pos );
				pos++;
				// A null creation date falls back to now; the value is then marked Local without
				// shifting its clock time.
				DateTime creationDate = DateTime.Now;
				string creator = null;
				if( !reader.IsDBNull( pos ) )
				{
					creationDate = reader.GetDateTime( pos ); 
				}
				creationDate = System.DateTime.SpecifyKind( creationDate, DateTimeKind.Local );
				tu.CreationDate = creationDate;
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					creator = reader.GetString( pos );
				}
				tu.CreationId = creator;
				pos++;
				// Source text and id are read unguarded and so must be non-null in the database.
				string sourceSegmentText = reader.GetString( pos ); pos++;
				int sourceId = reader.GetInt32( pos ); pos++;

				DateTime sourceCreated = DateTime.Now;
				DateTime sourceModified = DateTime.Now;
				string sourceCreator = null;
				string sourceDocument = null;
				string sourceProject = null;
				string sourceDomain = null;
				string sourceClient = null;
				string sourceLastModifier = null;
				if( !reader.IsDBNull( pos ) )
				{
					sourceCreated = reader.GetDateTime( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceModified = reader.GetDateTime( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceLastModifier = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceDocument = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceProject = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceDomain = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceClient = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceCreator = reader.GetString( pos );
				}
				pos++;
				string sourceLanguage = reader.GetString( pos ); pos++;
				// The variant is created with its language code and no content; text and metadata
				// are filled in below.
				TranslationUnitVariant tuvSource = new TranslationUnitVariant( sourceLanguage, null );
				tuvSource.ID = sourceId;
				tuvSource.SegmentText = sourceSegmentText;
				sourceCreated = System.DateTime.SpecifyKind( sourceCreated, DateTimeKind.Local );
				tuvSource.CreationDate = sourceCreated;
				sourceModified = System.DateTime.SpecifyKind( sourceModified, DateTimeKind.Local );
				tuvSource.ChangeDate = sourceModified;
				tuvSource.LastModifier = sourceLastModifier;
				tuvSource.Document = sourceDocument;
				tuvSource.Project = sourceProject;
				tuvSource.Domain = sourceDomain;
				tuvSource.Client = sourceClient;
				tuvSource.Creator = sourceCreator;
				tuvSource.IsUpToDate = true;
				tu.Add( tuvSource );
				tu.SourceLanguage = sourceLanguage;
				// From here the source-named locals are reused for the target columns, so
				// sourceSegmentText, sourceId, sourceCreated and the rest hold target values.
				sourceSegmentText = reader.GetString( pos ); pos++;
				sourceId = reader.GetInt32( pos ); pos++;

				sourceCreated = DateTime.Now;
				DateTime targetModified = DateTime.Now;
				sourceCreator = null;
				sourceDocument = null;
				sourceProject = null;
				sourceDomain = null;
				sourceClient = null;
				sourceLastModifier = null;
				if( !reader.IsDBNull( pos ) )
				{
					sourceCreated = reader.GetDateTime( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					targetModified = reader.GetDateTime( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceLastModifier = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceDocument = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceProject = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceDomain = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceClient = reader.GetString( pos );
				}
				pos++;
				if( !reader.IsDBNull( pos ) )
				{
					sourceCreator = reader.GetString( pos );
				}
				pos++;
				sourceLanguage = reader.GetString( pos ); pos++;

				// sourceLanguage now holds the target language code read just above.
				TranslationUnitVariant tuvTarget = new TranslationUnitVariant( sourceLanguage, null );
				tuvTarget.ID = sourceId;
				tuvTarget.SegmentText = sourceSegmentText;
				sourceCreated = System.DateTime.SpecifyKind( sourceCreated, DateTimeKind.Local );
				tuvTarget.CreationDate = sourceCreated;
				targetModified = System.DateTime.SpecifyKind( targetModified, DateTimeKind.Local );
				tuvTarget.ChangeDate = targetModified;
				tuvTarget.LastModifier = sourceLastModifier;
				tuvTarget.Document = sourceDocument;
				tuvTarget.Project = sourceProject;
				tuvTarget.Domain = sourceDomain;
				tuvTarget.Client = sourceClient;
				tuvTarget.Creator = sourceCreator;
				tuvTarget.IsUpToDate = true;

				tu.Add( tuvTarget );

				// The unit's change date is the later of the two variants' modified times, taking
				// the target's time when they are equal.
				if( DateTime.Compare( sourceModified, targetModified ) > 0 )
				{
					tu.ChangeDate = sourceModified;
				}
				else
				{
					tu.ChangeDate = targetModified;
				}

				// A unit is dropped for the created range only when the translation and both
				// segments were all created before the start, or all after the end; if any one of
				// the three falls inside a bound the unit stays. For example a translation created
				// before the start whose target was created after it is kept.
				bool isAdding = true;
				if( dateCreatedQueried )
				{
					// If our TU does not match the created date range, don't add it.
					if( DateTime.Compare( tu.CreationDate.Value, createdStart ) < 0 )
					{
						if ( DateTime.Compare ( tuvSource.CreationDate.Value, createdStart ) < 0 )
						{
							if( DateTime.Compare( tuvTarget.CreationDate.Value, createdStart ) < 0 )
							{
								// If the entry is before the start date, and the translation segments are before the start date, don't add.
								isAdding = false;
							}
						}
					}
					if( DateTime.Compare( tu.CreationDate.Value, createdEnd ) > 0 )
					{
						if ( DateTime.Compare ( tuvSource.CreationDate.Value, createdEnd ) > 0 )
						{
							if( DateTime.Compare( tuvTarget.CreationDate.Value, createdEnd ) > 0 )
							{
								// If the entry is after the end date, and the translation segments are after the end date, don't add.
								isAdding = false;
							}
						}
					}
				}
				// Because tu.ChangeDate is the later of the two variant dates, the start test
				// reduces to both variants being modified before the start, and the end test to
				// both being modified after the end.
				if( dateModifiedQueried )
				{
					// If our TU does not match the modified date range, don't add it.
					if( DateTime.Compare( tu.ChangeDate.Value, modifiedStart ) < 0 )
					{
						if ( DateTime.Compare ( tuvSource.ChangeDate.Value, modifiedStart ) < 0 )
						{
							if( DateTime.Compare( tuvTarget.ChangeDate.Value, modifiedStart ) < 0 )
							{
								// If the entry is before the start date, and the translation segments are before the start date, don't add.
								isAdding = false;
							}
						}
					}
					if( DateTime.Compare( tu.ChangeDate.Value, modifiedEnd ) > 0 )
					{
						if ( DateTime.Compare ( tuvSource.ChangeDate.Value, modifiedEnd ) > 0 )
						{
							if( DateTime.Compare ( tuvTarget.ChangeDate.Value, modifiedEnd ) > 0)
							{
								// If the entry is after the end date, and the translation segments are after the end date, don't add.
								isAdding = false;
							}
						}
					}
				}
				if ( isAdding )
				{
					data.Add( tu );
				}
			}
		}

		/// <summary>
		/// Descending orders sort ascending with the TranslationUnit comparer and then reverse the
		/// list. List.Sort is not stable, so units with equal keys have no fixed relative order.
		/// </summary>
		private void SortSearchedData( List<TranslationUnit> data, string sortSelection )
		{
			switch( sortSelection )
			{
				case "creatorDecreasing":
					data.Sort( TranslationUnit.CompareByCreator );
					data.Reverse();
					break;
				case "creatorIncreasing":
					data.Sort( TranslationUnit.CompareByCreator );
					break;
				case "projectDecreasing":
					data.Sort( TranslationUnit.CompareByProject );
					data.Reverse();
					break;
				case "projectIncreasing":
					data.Sort( TranslationUnit.CompareByProject );
					break;
				case "domainDecreasing":
					data.Sort( TranslationUnit.CompareByDomain );
					data.Reverse();
					break;
				case "domainIncreasing":
					data.Sort( TranslationUnit.CompareByDomain );
					break;
				case "clientDecreasing":
					data.Sort( TranslationUnit.CompareByClient );
					data.Reverse();
					break;
				case "clientIncreasing":
					data.Sort( TranslationUnit.CompareByClient );
					break;
				case "documentDecreasing":
					data.Sort( TranslationUnit.CompareByDocument );
					data.Reverse();
					break;
				case "documentIncreasing":
					data.Sort( TranslationUnit.CompareByDocument );
					break;
				case "lastModifierDecreasing":
					data.Sort( TranslationUnit.CompareByLastModifier );
					data.Reverse();
					break;
				case "lastModifierIncreasing":
					data.Sort( TranslationUnit.CompareByLastModifier );
					break;
				case "dateCreatedDecreasing":
					data.Sort( TranslationUnit.CompareByDateCreated );
					data.Reverse();
					break;
				case "dateCreatedIncreasing":
					data.Sort( TranslationUnit.CompareByDateCreated );
					break;
				case "dateModifiedDecreasing":
					data.Sort( TranslationUnit.CompareByDateModified );
					data.Reverse();
					break;
				case "dateModifiedIncreasing":
					data.Sort( TranslationUnit.CompareByDateModified );
					break;
			}
		}

		/// <summary>
		/// Setting the tables to null makes their getters build fresh empty ones on next use, and
		/// the hash list is emptied so the internal-repetition checks no longer see the rolled-back
		/// rows. The id counters reset on their own, since bulk inserts reseed when their table is
		/// empty.
		/// </summary>
		public override void RollBackTransaction()
		{
			// Bulk store should be reverted, since we've rolled back.
			this.BulkInsertSegments = null;
			this.BulkInsertTranslations = null;
			this.BulkInsertMarkup = null;
			this.BulkInsertSegmentsHashAndLanguage.Clear();
			base.RollBackTransaction();
		}

		/// <summary>
		/// Looks for a queued segment with the same trimmed hash and language and returns its local
		/// id, or 0 when none is queued; the database itself is not searched.
		/// </summary>
		public int BulkTargetCheckReps(string language, ITokenizedString segment)
		{
			if ( this.BulkInsertSegments.Rows.Count > 0 )
			{
				// FindLanguage may insert the language into the database when the code is new.
				int langID = this.FindLanguage(language);
				ITokenizedString trimmedSegment = segment.Trim();
				// DataTable expressions resolve column names case-insensitively when there is no
				// exact-case match, so Language_ID finds the language_id column.
				DataRow[] allTargets = this.BulkInsertSegments.Select("Hash = " + trimmedSegment.GetHashCode() + " AND Language_ID = " + langID);
				if (allTargets.Length > 0)
				{
					return (int)allTargets[0]["id"];

				}
			}//Always return 0 if our data table is empty.
			return 0;
		}
		/// <summary>
		/// Queues one segment row and its tag rows for DoBulkInserts and returns the id it assigned
		/// locally, which callers can store in queued translations before the row exists in the
		/// database.
		/// </summary>
		public int BulkSegmentInsert(TranslationUnitVariant segment, TranslationUnit trans, bool importingExternalTMX)
		{
			DateTime createdOn = DateTime.Now;

			// Dates from an external TMX are read as UTC and converted to local time; other dates
			// are taken as already local. A missing date becomes now and is also written back onto
			// the variant.
			if (segment.CreationDate.HasValue)
			{
				if (importingExternalTMX)
				{
					createdOn = (DateTime.SpecifyKind(segment.CreationDate.Value, DateTimeKind.Utc)).ToLocalTime();
				}
				else
				{
					createdOn = DateTime.SpecifyKind(segment.CreationDate.Value, DateTimeKind.Local);
				}
			}
			else
			{
				segment.CreationDate = createdOn;
			}
			DateTime modifiedOn = DateTime.Now;
			if( segment.ChangeDate.HasValue )
			{
				if( importingExternalTMX )
				{
					modifiedOn = (DateTime.SpecifyKind(segment.ChangeDate.Value,
						DateTimeKind.Utc )).ToLocalTime();
				}
				else
				{
					modifiedOn = DateTime.SpecifyKind(segment.ChangeDate.Value,
						DateTimeKind.Local );
				}
			}
			else
			{
				segment.ChangeDate = modifiedOn;
			}

			string language = segment.Language;
			ITokenizedString tokenizedSegment = segment.TokenizedString;
			
			string context = trans.Context;
            
			// The language id is resolved, and if needed inserted, immediately, so only the row
			// itself waits for the flush.
			int langID = FindLanguage( language );
            
			ITokenizedString trimmedSegment = tokenizedSegment.Trim();
			// With nothing queued the counter resets to 0, so the increment below reseeds it from
			// MAX(id). For example MAX(id) 500 gives 501 as the first queued id; an empty Segments
			// table gives 1 from GetMaxIdForTable and so 2.
			if( this.BulkInsertSegments.Rows.Count == 0 )
			{
				this.NewSegmentId = 0;
			}

			DataRow newRow = this.BulkInsertSegments.NewRow();
			// The increment runs the getter, which seeds the counter when it is 0, then stores the
			// value plus one.
			NewSegmentId++;
			int newID = this.NewSegmentId;
            
			newRow["id"] = newID;
			// Atomic markers are stored as placeholder markers, the same form InsertSegment
			// writes, so text lookups see one form for both.
			newRow["SegmentText"] = trimmedSegment.ComparisonString.Replace(TagHelpers.AtomicMarker, TagHelpers.PlaceholderMarker);
			// The hash of the trimmed segment is what FindSegmentID, FindSegmentIDS and
			// BulkTargetCheckReps later compare against.
			newRow["Hash"] = trimmedSegment.GetHashCode();
			newRow["RawText"] = trimmedSegment.TaggedString;
			newRow["language_id"] = langID;
			newRow["Length"] = trimmedSegment.Length;
			// The translation unit's context string is stored as given, without going through
			// SegmentContext as InsertSegment does.
			newRow["Context"] = context;
			newRow["CreatedOn"] = createdOn;
			newRow["ModifiedOn"] = modifiedOn;
			newRow["Document"] = segment.Document;
			newRow["Project"] = segment.Project;
			newRow["Creator"] = segment.Creator;
			newRow["Domain"] = segment.Domain;
			newRow["Client"] = segment.Client;
			newRow["LastModifier"] = segment.LastModifier;
			// Keeps the quick-lookup list in step with the table; the key must be built the same
			// way as in FindSegmentID and FindSegmentIDS.
			this.BulkInsertSegmentsHashAndLanguage.Add( trimmedSegment.GetHashCode() + langID.ToString() );
			this.BulkInsertSegments.Rows.Add( newRow );
			// The tag rows reference the local id just assigned; the segment must be a
			// TokenizedString, since BulkStoreMarkup reads its Tags.
			this.BulkStoreMarkup( this.NewSegmentId, trimmedSegment as TokenizedString );
			return newID;
		}

		/// <summary>
		/// Inserts one segment immediately and returns the id SQLite assigned, or a negative
		/// affected-row count. Contexts are normalized first: with both pre and post context both
		/// are lowercased, with only a pre context it is kept as given, and a post context without
		/// a pre context is dropped.
		/// </summary>
		public int InsertSegment( string language, ITokenizedString segment, string preContext,
		string postContext, string document, string project, string domain, string client, string creator,
		string modifier, DateTime created, DateTime modified, string[] otherProps )
		{
			int langID = FindLanguage( language );

			SegmentContext sourceContext;

			if ( preContext != null )
			{
				if ( postContext != null )
				{
					sourceContext = new SegmentContext( preContext.ToLowerInvariant(),
						postContext.ToLowerInvariant() );
				}
				else
				{
					sourceContext = new SegmentContext( preContext );
				}
			}
			else
			{
				sourceContext = new SegmentContext();
			}

			string sourceContextDbString = sourceContext.GetDbString();

			string sql;

			sql =
				"INSERT INTO [Segments]([SegmentText], [Hash], [RawText], " +
				"[language_id], [Length], [Context], [CreatedOn], " +
				"[ModifiedOn], [Document], [Project], [Domain], [Client], " +
				"[LastModifier], [Creator]) VALUES (@segmentText, @hash, @raw, " +
				"@lang, @length, @context, @createdOn, @modifiedOn, @document, " +
				"@project, @domain, @client, @lastModifier, @creator)";

			ITokenizedString trimmedSegment = segment.Trim();

			DbConnection connection = this.CreateConnection();
			try
			{
				using ( DbCommand command = CreateCommand( sql, connection ) )
				{
					AddWithValue( command, "segmentText", trimmedSegment.ComparisonString.Replace(TagHelpers.AtomicMarker, TagHelpers.PlaceholderMarker) );
					AddWithValue( command, "hash", trimmedSegment.GetHashCode() );
					AddWithValue( command, "raw", trimmedSegment.TaggedString );
					AddWithValue( command, "lang", langID );
					AddWithValue( command, "length", trimmedSegment.Length );
					AddWithValue( command, "context", sourceContextDbString );
					// Dates are stored converted to UTC, so a local time of 12:00 at UTC+2 is
					// stored as 10:00.
					AddWithValue( command, "createdOn", created.ToUniversalTime() );
					AddWithValue( command, "modifiedOn", modified.ToUniversalTime() );
					AddWithValue( command, "document", document );
					AddWithValue( command, "project", project );
					AddWithValue( command, "domain", domain );
					AddWithValue( command, "client", client );
					AddWithValue( command, "lastModifier", modifier );
					AddWithValue( command, "creator", creator );

					int lines = command.ExecuteNonQuery();
					if (lines < 0)
					{
						return lines; // Error
					}
				}
				// The last inserted id is read on the same connection used for the insert, since
				// SQLite tracks it per connection.
				int id = GetLastIdentity(connection);

				// StoreMarkup deletes any markup already stored under this id before writing the
				// new tags.
				StoreMarkup(id, trimmedSegment as TokenizedString);

				return id;
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
		}

		

		/// <summary>
		/// Repoints a translation at new source and target segments and restamps its creator with
		/// the OS user name and its creation time with the current UTC time.
		/// </summary>
		public void UpdateTranslation( int translationID, int sourceID, int targetID )
		{
			string sql = 
				"UPDATE [Translations] SET [sourceSegment_id] = @sourceID, " +
					"[targetSegment_id] = @targetID, [Creator] = @creator, [CreatedOn] = @createdOn " +
					"WHERE [id] = @id";

			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sql, connection ) )
			{
				AddWithValue( command, "sourceID", sourceID );
				AddWithValue( command, "targetID", targetID );
				AddWithValue( command, "id", translationID );
				AddWithValue( command, "creator", Environment.UserName );
				AddWithValue( command, "createdOn", DateTime.UtcNow );

				command.ExecuteNonQuery();
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
		}

		/// <summary>
		/// Queues one translation row and returns its locally assigned id; source and target may be
		/// ids of queued segments or of segments already in the database.
		/// </summary>
		public int BulkTranslationInsert(int sourceID, int targetID, DateTime? creationTime,
			string creator, bool importingExternalTMX)
		{
			DateTime createdOn = DateTime.Now;

			// External TMX times are treated as UTC and converted to local; with no time given,
			// now is used.
			if (creationTime.HasValue)
			{
				if ( importingExternalTMX )
				{
					createdOn = (DateTime.SpecifyKind(creationTime.Value, DateTimeKind.Utc)).ToLocalTime();

				}
				else
				{
					createdOn = DateTime.SpecifyKind(creationTime.Value, DateTimeKind.Local);
				}
			}

			// Reset and reseed work as for segments: an empty queue sets the counter to 0, so the
			// next increment reads MAX(id) from Translations.
			if ( this.BulkInsertTranslations.Rows.Count == 0 )
			{
				this.NewTranslationId = 0;
			}
			DataRow newRow = this.BulkInsertTranslations.NewRow();
			NewTranslationId++;
			int newID = this.NewTranslationId;
			
			newRow["id"] = newID;
			newRow["sourceSegment_id"] = sourceID;
			newRow["targetSegment_id"] = targetID;
			newRow["createdOn"] = createdOn;
			newRow["creator"] = creator;

			BulkInsertTranslations.Rows.Add( newRow );
			return newID;
		}

		/// <summary>
		/// Writes queued segments, then their markup, then translations, so the segment ids the
		/// later rows refer to already exist. Ids are inserted explicitly, so the local ids already
		/// handed to callers stay valid. The queues and the hash list are cleared in the finally
		/// block even when an insert throws, so a failed flush also discards the remaining queued
		/// rows.
		/// </summary>
		public void DoBulkInserts( ExecContext context )
		{
			DbConnection connection = this.CreateConnection();
			context.SetStatus2("Committing segments to TM...");
			try
			{
				int i = 0;
				foreach (DataRow dr in BulkInsertSegments.Rows)
				{
					// Progress reports the index before the row is written, so it runs from 0 to
					// count - 1.
					context.SetProgress2(i, BulkInsertSegments.Rows.Count);
					i++;
					string sql = "INSERT INTO [Segments] (id, language_id, SegmentText, RawText, Hash, Length, Document, Context, CreatedOn, ModifiedOn, Project, Creator, Domain, Client, LastModifier) values (@id, @lang_id, @segmentText, @rawText, @hash, @length, @document, @context, @created, @modified, @project, @creator, @domain, @client, @lastModifier)";
					using (DbCommand command = CreateCommand(sql, connection))
					{
						AddWithValue(command, "id", dr["id"]);
						AddWithValue(command, "segmentText", dr["SegmentText"]);
						AddWithValue(command, "hash", dr["Hash"]);
						AddWithValue(command, "rawText", dr["RawText"]);
						AddWithValue(command, "lang_id", dr["language_id"]);
						AddWithValue(command, "length", dr["Length"]);
						AddWithValue(command, "context", dr["Context"]);
						AddWithValue(command, "document", dr["Document"]);
						AddWithValue(command, "created", dr["CreatedOn"]);
						AddWithValue(command, "modified", dr["ModifiedOn"]);
						AddWithValue(command, "project", dr["Project"]);
						AddWithValue(command, "creator", dr["Creator"]);
						AddWithValue(command, "domain", dr["Domain"]);
						AddWithValue(command, "client", dr["Client"]);
						AddWithValue(command, "lastModifier", dr["LastModifier"]);

						command.ExecuteNonQuery();
					}

				}
				i = 0;
				context.SetStatus2("Committing segment details to TM...");
				foreach (DataRow dr in BulkInsertMarkup.Rows)
				{
					context.SetProgress2(i, BulkInsertMarkup.Rows.Count);
					i++;
					string sql = "INSERT INTO [Markup] (segment_id, TokenId, Type, Location, Text) values (@seg_id, @tokenId, @type, @location, @text)";
					using (DbCommand command = CreateCommand(sql, connection))
					{
						// Column names such as tokenID and type differ in case from the table's
						// TokenID and Type; DataRow lookups fall back to a case-insensitive match.
						AddWithValue(command, "seg_id", dr["segmentID"]);
						AddWithValue(command, "tokenId", dr["tokenID"]);
						AddWithValue(command, "type", dr["type"]);
						AddWithValue(command, "location", dr["location"]);
						AddWithValue(command, "text", dr["text"]);

						command.ExecuteNonQuery();
					}
				}

				i = 0;
				context.SetStatus2("Finalizing segment upload...");
				foreach (DataRow dr in BulkInsertTranslations.Rows)
				{
					context.SetProgress2(i, BulkInsertTranslations.Rows.Count);
					i++;
					string sql = "INSERT INTO [Translations] (id, sourceSegment_id, targetSegment_id, Creator, CreatedOn) values (@id, @sourceSegment_id, @targetSegment_id, @Creator, @CreatedOn)";
					using (DbCommand command = CreateCommand(sql, connection))
					{
						AddWithValue(command, "id", dr["id"]);
						AddWithValue(command, "sourceSegment_id", dr["sourceSegment_id"]);
						AddWithValue(command, "targetSegment_id", dr["targetSegment_id"]);
						AddWithValue(command, "Creator", dr["creator"]);
						AddWithValue(command, "CreatedOn", dr["createdOn"]);

						command.ExecuteNonQuery();
					}
				}
				context.SetStatus2("");
			}
			finally
			{
				// Emptying the tables also makes the next bulk insert reseed its id counter from
				// the database.
				BulkInsertMarkup.Clear();
				BulkInsertTranslations.Clear();
				BulkInsertSegments.Clear();
				BulkInsertSegmentsHashAndLanguage.Clear();
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
		}

		/// <summary>
		/// Inserts one translation immediately and returns its new id, or the affected-row count
		/// when it is below 1. The time is stored as UTC.
		/// </summary>
		public int InsertTranslation( int sourceID, int targetID, DateTime creationTime, string creator )
		{
			// Databases below schema version 2 use the older Translations layout written by the
			// private overload, which records the OS user name as creator.
			if ( this.SchemaVersion < 2 )
			{
				return InsertTranslation( sourceID, targetID, null, null, creationTime, null, null, null );
			}
			StringBuilder sb = new StringBuilder();
			sb.Append( "INSERT INTO [Translations] (" );
			sb.Append( "[sourceSegment_id], [targetSegment_id], [CreatedOn], [Creator]" );
			sb.Append( ") VALUES (" );
			sb.Append( "@source, @target, @createdOn, @creator" );
			sb.Append( ")" );

			DbConnection connection = this.CreateConnection();
			try
			{
				using ( DbCommand command = CreateCommand( sb.ToString(), connection ) )
				{
					AddWithValue( command, "source", sourceID );
					AddWithValue( command, "target", targetID );
					AddWithValue( command, "createdOn", creationTime.ToUniversalTime() );
					AddWithValue( command, "creator", creator );

					int lines = command.ExecuteNonQuery();
					if (lines < 1)
					{
						return lines;
					}
				}
				return GetLastIdentity(connection);
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
		}

		/// <summary>
		/// Stamps the variant with the current time and OS user before writing, so the in-memory
		/// copy matches what is stored.
		/// </summary>
		public int ChangeSegmentText( int segmentID, TranslationUnitVariant tuv )
		{
			tuv.ChangeDate = DateTime.Now;
			tuv.LastModifier = Environment.UserName;
			tuv.IsUpToDate = true;
			return ChangeSegmentText( segmentID, tuv.TokenizedString, tuv.Language, DateTime.Now);
		}

		/// <summary>
		/// Uses the current local time as the modification time.
		/// </summary>
		public int ChangeSegmentText( int segmentID, ITokenizedString newSegment, string lang )
		{
			return ChangeSegmentText( segmentID, newSegment, lang, DateTime.Now );
		}

		/// <summary>
		/// Rewrites the hash, display text and raw text of one segment, and its language when lang
		/// is not null. Markup is replaced only when at least one row changed. Returns the
		/// affected-row count, -1 if the command never ran.
		/// </summary>
		public int ChangeSegmentText( int segmentID, ITokenizedString newSegment, string lang, DateTime modified )
		{
			StringBuilder sb = new StringBuilder(  );
			sb.Append( "UPDATE [Segments] SET [Hash] = @hash, " );
			sb.Append( "[SegmentText] = @segtext, [RawText] = @rawtext, " );
			// The language clause and its parameter are added together; a null lang leaves the
			// stored language as it is.
			if ( lang != null )
			{
				sb.Append( "[language_id] = @lang, " );
			}
			sb.Append( "[ModifiedOn] = @modifiedOn, " );
			sb.Append( "[LastModifier] = @lastModifier " );
			sb.Append( "WHERE [id] = @id" );

			string sql = sb.ToString();
			int lines = -1;

			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sql, connection ) )
			{
				// The command is moved to the shared Connection, so the update runs there
				// regardless of which connection CreateConnection returned.
				command.Connection = Connection;
				AddWithValue( command, "hash", newSegment.GetHashCode() );
				AddWithValue( command, "rawtext", newSegment.TaggedString );
				AddWithValue( command, "segtext", newSegment.ComparisonString );
				if ( lang != null )
				{
					AddWithValue( command, "lang", FindLanguage( lang ) );
				}
				AddWithValue( command, "id", segmentID );
				AddWithValue( command, "modifiedOn", modified );
				AddWithValue( command, "lastModifier", Environment.UserName );

				lines = command.ExecuteNonQuery();
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
			if ( lines > 0 )
			{
				StoreMarkup( segmentID, newSegment as TokenizedString );
			}
			return lines;
		}

		/// <summary>
		/// Replaces a segment's stored context string and stamps its modification time with the
		/// current local time.
		/// </summary>
		public void UpdateContext( int sourceID, SegmentContext context )
		{
			string sql = "UPDATE [Segments] SET [Context] = @context, " +
				"[ModifiedOn] = @modifiedOn WHERE [id] = @id";

			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sql, connection ) )
			{
				// As in ChangeSegmentText, the command runs on the shared Connection.
				command.Connection = Connection;
				AddWithValue( command, "context", context.GetDbString() );
				AddWithValue( command, "modifiedOn", DateTime.Now );
				AddWithValue( command, "id", sourceID );

				command.ExecuteNonQuery();
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
		}

		/// <summary>
		/// Writes a translation in the older layout with CreationTime, ModificationTime and
		/// Approved columns, always unapproved and with the OS user name as creator. Optional
		/// columns are appended to the column list and to the value list under the same conditions,
		/// which keeps the two lists aligned.
		/// </summary>
		private int InsertTranslation( int sourceID, int targetID, 
			string category, string creatorName, DateTime creationTime,
			string dataType, string state, string stateQualifier )
		{
			StringBuilder sb = new StringBuilder();
			sb.Append( "INSERT INTO [Translations] (" );
			sb.Append( "[sourceSegment_id], [targetSegment_id], [CreationTime], [Creator], " );
			sb.Append( "[ModificationTime], [Approved]" );
			if( !string.IsNullOrEmpty( category ) )
			{
				sb.Append( ", [category_id]" );
			}
			if( !string.IsNullOrEmpty( state ) )
			{
				sb.Append( ", [state_id]" );
			}
			if( !string.IsNullOrEmpty( stateQualifier ) )
			{
				sb.Append( ", [stateQualifier_id]" );
			}
			
			sb.Append( ") VALUES (" );
			sb.Append( "@source, @target, @creationtime, @creator, " );
			sb.Append( "@modtime, @approved" );
			if( !string.IsNullOrEmpty( category ) )
			{
				sb.Append( ", @category" );
			}
			if( !string.IsNullOrEmpty( state ) )
			{
				sb.Append( ", @state" );
			}
			if( !string.IsNullOrEmpty( stateQualifier ) )
			{
				sb.Append( ", @statequalifier" );
			}
			sb.Append( ")" );

			DbConnection connection = this.CreateConnection();
			try
			{
				using( DbCommand command = CreateCommand( sb.ToString(), connection ) )
				{

					AddWithValue( command, "source", sourceID );
					AddWithValue( command, "target", targetID );
					AddWithValue( command, "creationtime", creationTime );
					AddWithValue( command, "creator", Environment.UserName );
					AddWithValue( command, "modtime", creationTime );
					AddWithValue( command, "approved", false );
					if( !string.IsNullOrEmpty ( category ) )
					{
						AddWithValue( command, "category", FindCategory( category ) );
					}
					if( !string.IsNullOrEmpty ( state ) )
					{
						AddWithValue( command, "state", FindState( state ) );
					}
					if( !string.IsNullOrEmpty ( stateQualifier ) )
					{
						AddWithValue( command, "statequalifier", FindState( stateQualifier ) );
					}

					int lines = command.ExecuteNonQuery();
					if (lines < 1)
					{
						return lines;
					}
				}
				return GetLastIdentity(connection);
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
		}

		/// <summary>
		/// Resolves a code to its Languages id in three steps: the cache under the code as given,
		/// then the database under the lowercased code, then inserting the lowercased code. For
		/// example "EN-US" misses the cache, FindID looks for "en-us", and if that returns -1 the
		/// code is inserted and looked up again. A null code throws on ToLower and an empty one
		/// throws in FindID.
		/// </summary>
		private int FindLanguage(string language)
		{
			string foundCode = language.ToLower();
			int foundID;

			if ( this.CachedLanguages.TryGetValue( language, out foundID ) )
			{
				return foundID;
			}
			foundID = FindID( "Languages", "Code", foundCode );
			if ( foundID < 0 )
			{
				//Insert the new language.
				foundID = this.InsertLanguageForCode( foundCode );
			}
			// Caches under the caller's spelling; the lookup inside InsertLanguageForCode also
			// caches under the lowercased spelling.
			this.CachedLanguages[language] = foundID;
			return foundID;
		}

		/// <summary>
		/// Inserts a language row whose English and native names are both the name
		/// XmlLanguageManager gives for the code, then returns the new id by calling FindLanguage
		/// again. Returns -1 for an empty code or when the insert changed no row.
		/// </summary>
		private int InsertLanguageForCode( string languageCode )
		{
			if ( string.IsNullOrEmpty( languageCode ) )
			{
				return -1;
			}
			string englishName = XmlLanguageManager.Shared.GetFullName( languageCode );
			string nativeName = englishName ;
				
			string sql = "INSERT INTO [Languages] ([Code], [EnglishName], [NativeName]) VALUES (@code, @englishName, @nativeName)";

			DbConnection connection = this.CreateConnection();
			try
			{
				using ( DbCommand command = CreateCommand( sql, connection ) )
				{
					AddWithValue( command, "code", languageCode );
					AddWithValue( command, "englishName", englishName );
					AddWithValue( command, "nativeName", nativeName );

					int lines = command.ExecuteNonQuery();
					if (lines < 1)
					{
						return -1;
					}
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}

			return this.FindLanguage( languageCode );
		}

		/// <summary>
		/// Returns the first column of the first Admin row; when the table has no rows it returns
		/// 1.
		/// </summary>
		private int LookupSchemaVersion()
		{
			string sql = "SELECT * FROM [Admin]";

			int? version = null;

			DbConnection connection = this.CreateConnection();
			try
			{
				using ( DbCommand command = CreateCommand( sql, connection ) )
				{
					DbDataReader reader = command.ExecuteReader();
					if ( reader.Read() )
					{
						return reader.GetInt32( 0 );
					}
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}

			if ( version == null )
			{
				// This really is number 1. We previously wrote a bad version number, which must be corrected.
				version = 1;
			}

			return (int) version;
		}

		/// <summary>
		/// Returns Guid.Empty when no category has this name.
		/// </summary>
		private Guid FindCategory(string category)
		{
			return FindGuid("Categories", "Name", category);
		}

		private Guid FindUser(string userName)
		{
			return FindGuid("Users", "Name", userName);
		}

		private int FindStateQualifier(string qualifier)
		{
			return FindID("StateQualifiers", "Code", qualifier);
		}

		/// <summary>
		/// Returns -1 when no state has this code.
		/// </summary>
		private int FindState(string state)
		{
			return FindID("States", "Code", state);
		}

		/// <summary>
		/// Returns the highest id in the table, or 1 when the table is empty. The table name is
		/// placed inside brackets in the SQL text rather than bound as a parameter.
		/// </summary>
		private int GetMaxIdForTable(string tableName)
		{
			if (string.IsNullOrEmpty(tableName))
			{
				throw new ArgumentOutOfRangeException();
			}

			string sql = string.Format("SELECT MAX(id) FROM [{0}]", tableName);

			DbConnection connection = this.CreateConnection();
			try
			{
				using (DbCommand command = CreateCommand(sql, connection))
				{
					using (DbDataReader reader = command.ExecuteReader())
					{
						if (reader.Read() && !reader.IsDBNull(0))
						{
							return reader.GetInt32(0);
						}
						return 1; // First id, if no id exists.
					}
				}
			}
			finally
			{
				if (connection != this.Connection)
				{
					connection.Dispose();
				}
			}
		}

		private int FindID(string table, string column, string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				throw new ArgumentOutOfRangeException();
			}

			string sql = string.Format("SELECT [id] FROM [{0}] " +
				"WHERE [{1}] = @{1}", table, column);

			DbConnection connection = this.CreateConnection();
			try
			{
				using (DbCommand command = CreateCommand(sql, connection))
				{

					AddWithValue(command, column, value);

					using (DbDataReader reader = command.ExecuteReader())
					{
						if (reader.Read() && !reader.IsDBNull(0))
						{
							return reader.GetInt32(0);
						}
					}
				}
			}
			finally
			{
				if (connection != this.Connection)
				{
					connection.Dispose();
				}
			}
			return -1;
		}

		/// <summary>
		/// Same lookup as FindID for Guid ids; the loop returns on the first row, and Guid.Empty
		/// means no match.
		/// </summary>
		private Guid FindGuid(string table, string column, string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				throw new ArgumentOutOfRangeException();
			}

			string sql = string.Format("SELECT [id] FROM [{0}] " +
				"WHERE [{1}] = @{1}", table, column);

			DbConnection connection = this.CreateConnection();
			try
			{
				using (DbCommand command = CreateCommand(sql, connection))
				{
					AddWithValue(command, column, value);

					using (DbDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							return reader.GetGuid(0);
						}
					}
				}
			}
			finally
			{
				if (connection != this.Connection)
				{
					connection.Dispose();
				}
			}

			return Guid.Empty;
		}



		// ----- Public operations ---------------------------------

		public int FindTranslationID(int sourceID, int targetID)
		{

			// Queued translations are checked first, because their ids are not in the database
			// until DoBulkInserts runs; the first queued row with the same source and target wins.
			// Otherwise the database is queried, and -1 means no such translation.
			if (this.BulkInsertTranslations.Rows.Count > 0)
			{
				DataRow[] clashes = this.BulkInsertTranslations.Select("sourceSegment_id = " + sourceID + " AND targetSegment_id = " + targetID);
				if (clashes.Length > 0)
				{
					//Found something
					return (int)clashes[0]["id"];
				}
			}

			string sql =
				"SELECT [id] FROM [Translations] " +
				"WHERE [sourceSegment_id] = @source AND [targetSegment_id] = @target";

			DbConnection connection = this.CreateConnection();
			try
			{
				using (DbCommand command = CreateCommand(sql, connection))
				{
					AddWithValue(command, "source", sourceID);
					AddWithValue(command, "target", targetID);

					using (DbDataReader reader = command.ExecuteReader())
					{
						if (reader.Read() && !reader.IsDBNull(0))
						{
							return reader.GetInt32(0);
						}
					}
				}
			}
			finally
			{
				if (connection != this.Connection)
				{
					connection.Dispose();
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the source id followed by the target id, or an empty array when the translation
		/// does not exist.
		/// </summary>
		public int[] FindSegmentIDsForTranslationID(int translationId)
		{
			string sql = "SELECT [sourcesegment_id], [targetsegment_id] FROM [Translations] "
				+ "WHERE [id] = @id";

			List<int> segmentIDs = new List<int>();
			DbConnection connection = this.CreateConnection();
			try
			{
				using( DbCommand command = CreateCommand( sql, connection ) )
				{
					AddWithValue( command, "id", translationId );

					using( DbDataReader reader = command.ExecuteReader() )
					{
						while( reader.Read() && !reader.IsDBNull( 0 ) )
						{
							segmentIDs.Add( reader.GetInt32( 0 ) );
							segmentIDs.Add( reader.GetInt32( 1 ) );
						}
					}
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
			return segmentIDs.ToArray();
		}

		/// <summary>
		/// Finds a segment with the same trimmed hash and language and returns its id, or -1. When
		/// one is found, foundContext tells whether its stored context already contains the
		/// caller's context; if not, the stored contexts are added into the caller's context
		/// through the ref parameter. Empty segments and empty languages return -1 before any
		/// lookup.
		/// </summary>
		public int FindSegmentID( string language, ITokenizedString segment, bool checkInternalReps, ref SegmentContext context,
		out bool foundContext )
		{
			foundContext = false;
			if ((segment.IsEmpty) || string.IsNullOrEmpty(language))
			{
				return -1;
			}

			ITokenizedString trimmedSegment = segment.Trim();

			if (this.BulkInsertSegments.Rows.Count > 0)
			{//this check performed only if there are items in this.BulkInsertSegments.
				if (checkInternalReps)
				{
					// The list check avoids DataTable.Select when no queued row can have this hash
					// and language.
					if (this.BulkInsertSegmentsHashAndLanguage.Contains(trimmedSegment.GetHashCode() + this.FindLanguage(language).ToString()))// If this returns false then we definitely do not have a segment with
					{                                                                                                                           // a matching hash and language.
						DataRow[] clashes = this.BulkInsertSegments.Select("Hash = " + trimmedSegment.GetHashCode() + " AND Language_ID = " + this.FindLanguage(language));
						if (clashes.Length > 0)
						{
							//Found something
							SegmentContext tempContext = new SegmentContext(clashes[0]["Context"].ToString());
							foundContext = tempContext.ContainsSegmentContext(context);
							if (!foundContext)
							{
								context.AddContexts(tempContext.GetDbString());
							}
							return (int)clashes[0]["id"];
						}
					}
				}
			}
			// The database lookup compares the lowercased code and the hash, and uses only the
			// first matching row.
			string sql = "SELECT s.[id], s.[Context] FROM [Segments] AS s " +
				"INNER JOIN [Languages] AS l ON (s.[language_id] = l.[id]) " +
				"WHERE (l.[Code] = @lang) AND (s.[Hash] = @hash)";

			DbConnection connection = this.CreateConnection();
			try
			{
				using ( DbCommand command = CreateCommand( sql, connection ) )
				{
					AddWithValue( command, "lang", language.ToLowerInvariant() );
					AddWithValue( command, "hash", trimmedSegment.GetHashCode() );
					using ( DbDataReader reader = command.ExecuteReader() )
					{
						if ( reader.Read() )
						{
							if ( !reader.IsDBNull( 0 ) )
							{
								SegmentContext tempContext = new SegmentContext(reader.IsDBNull(1) ? string.Empty : reader.GetString(1));
								foundContext = tempContext.ContainsSegmentContext ( context );
								if(!foundContext)
								{
									context.AddContexts(tempContext.GetDbString());
								}
								return reader.GetInt32( 0 );

							}
						}
					}
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
			return -1;
		}

		/// <summary>
		/// Looks up many segments at once; languages and segments are parallel arrays, and a 0 in
		/// the result means not found. Queued rows are checked first, but the method returns early
		/// only when every segment was found there; otherwise the database query runs and fills
		/// only slots still at 0.
		/// </summary>
		public int[] FindSegmentIDS(string[] languages, ITokenizedString[] segments, bool checkInternalReps)
		{
			//Ordering of input data is assumed.

			int[] segmentfound = new int[segments.Length];
			// With no segments or no languages the result is all zeros, or empty when segments is
			// empty.
			if (segments.Length == 0 || languages.Length == 0)
				return segmentfound;

			if (this.BulkInsertSegments.Rows.Count > 0)
			{//this check performed only if there are items in this.BulkInsertSegments.
				if (checkInternalReps)
				{
					bool foundAll = true;
					for (int i = 0; i < segments.Length; i++)
					{
						// A null segment counts as not found, which forces the database query.
						if (null != segments[i] && this.BulkInsertSegmentsHashAndLanguage.Contains(segments[i].Trim().GetHashCode() + this.FindLanguage(languages[i]).ToString()))// If this returns false then we definitely do not have a segment with
						{                                                                                                                           // a matching hash and language.
							DataRow[] clashes = this.BulkInsertSegments.Select("Hash = " + segments[i].Trim().GetHashCode() + " AND Language_ID = " + this.FindLanguage(languages[i]));
							if (clashes.Length > 0)
							{
								//Found something
								segmentfound[i] = (int)clashes[0]["id"];
							}
							else
							{
								foundAll = false;
							}
						}
						else
						{
							foundAll = false;
						}
					}
					if (foundAll)
					{
						return segmentfound;
					}
				}
			}
			// Build dynamic SQLite String.
			StringBuilder cmdtext = new StringBuilder("SELECT s.[id], s.[Hash], l.[Code] " +
				"FROM [Segments] AS s " +
				"INNER JOIN [Languages] AS l ON (s.[language_id] = l.[id]) " +
				"WHERE (l.[Code] in (@langReplace)) AND (s.[Hash] in (@hashReplace))");
			// Each pass inserts a numbered parameter in front of the placeholder token. For three
			// segments the list grows "@hash0,@hashReplace", "@hash0,@hash1,@hashReplace",
			// "@hash0,@hash1,@hash2,@hashReplace", and the replacements below strip the leftover
			// token to give "@hash0,@hash1,@hash2".
			for (int i = 0; i < segments.Length; i++)
			{
				if (null != segments[i])
				{
					cmdtext.Replace("@hashReplace", "@hash" + i + ",@hashReplace");
				}

				if (languages.Length > i && !string.IsNullOrEmpty(languages[i]))
				{
					cmdtext.Replace("@langReplace", "@lang" + i + ",@langReplace");
				}
			}
			// ",@langReplace" is removed before "@langReplace" so no trailing comma is left; when
			// no value was added only the bare token is removed.
			cmdtext = cmdtext.Replace(",@langReplace", "");
			cmdtext = cmdtext.Replace("@langReplace", "");
			cmdtext = cmdtext.Replace(",@hashReplace", "");
			cmdtext = cmdtext.Replace("@hashReplace", "");
			DbConnection connection = this.CreateConnection();
			try
			{
				using ( DbCommand command = CreateCommand( cmdtext.ToString(), connection ) )
				{
					// Fill with values, really could use some bulk editing
					for (int i = 0; i < segments.Length; i++)
					{
						// Parameters are added under the same conditions used when their names
						// were written into the SQL.
						if (null != segments[i])
						{
							AddWithValue(command, "hash" + i.ToString(), segments[i].Trim().GetHashCode());
						}

						if (languages.Length > i && !string.IsNullOrEmpty(languages[i]))
						{
							AddWithValue(command, "lang" + i.ToString(), languages[i].ToLowerInvariant());
						}
					}
					//Finished filling, check for hits
					using ( DbDataReader reader = command.ExecuteReader() )
					{
						while ( reader.Read() && !reader.IsDBNull( 0 ) )
						{

							int found = -1;
							// Every returned row is compared against every input; when two inputs
							// share hash and language, found ends at the later index, so only that
							// slot is filled from the row.
							for (int i = 0; i < segments.Length; i++)
							{
								if (null != segments[i])
								{
									if ((segments[i].Trim().GetHashCode() == reader.GetInt32(1))
										 && languages[i].ToLowerInvariant() == reader.GetString(2))
									{
										found = i;
									}
								}
							}
							// Slots already filled, from queued rows or an earlier database row,
							// are not overwritten.
							if ((found != -1) && (0 == segmentfound[found]))
							{
								segmentfound[found] = reader.GetInt32(0);
							}
						}
					}
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
			return segmentfound;
		}

		/// <summary>
		/// Returns the exact matches between the source and proposed translations
		/// provided.
		/// </summary>
		/// <param name="sourceLanguage">The source segment language to search through.</param>
		/// <param name="segment">The source segment to get the translation for.</param>
		/// <param name="targetLanguage">The target segment language to search through.</param>
		/// <returns>A dictionary of the translations that match the exact source segments. The key in the returned dictionary is where to store the segment.</returns>
		private IDictionary<int, ITranslationSuggestion> GetExactTranslations( string sourceLanguage, ITokenizedString segment,
			string targetLanguage, string preContextSource, string postContextSource, FuzzyMatcher matcher )
		{
			// Finds translations whose stored source text equals the trimmed comparison string and
			// confirms each with the fuzzy matcher, keeping only rows that score exactly 100.
			// Results are keyed by translation id. Each kept row scores 100, or 101 when both its
			// stored source and target contexts contain the given pre and post context.
			IDictionary<int, ITranslationSuggestion> result = new Dictionary<int, ITranslationSuggestion>();

			// Column positions used below: 0 to 2 translation id, date and creator; 3 source
			// context; 4 and 5 source text and id; 6 to 13 source metadata; 14 and 15 target text
			// and id; 16 to 23 target metadata; 24 target context. Language codes are compared
			// with LIKE, so in SQLite they match without regard to ASCII case.
			string sqlQuery = "SELECT trans.id, trans.CreatedOn, trans.Creator, s1.Context, "
			+ "s1.SegmentText, s1.id, s1.CreatedOn, s1.ModifiedOn, s1.LastModifier, s1.Document, "
			+ "s1.Project, s1.Domain, s1.Client, s1.Creator, s2.SegmentText, s2.id, s2.CreatedOn, "
			+ "s2.ModifiedOn, s2.LastModifier, s2.Document, s2.Project, s2.Domain, s2.Client, s2.Creator, "
			+ "s2.Context as 'TargetContext' "
			+ "FROM Translations trans, Segments s1, Segments s2 "
			+ "WHERE s1.id = trans.sourceSegment_id AND s2.id = trans.targetSegment_id "
			+ "AND s2.language_id in (SELECT id from Languages WHERE Code LIKE @targetLanguage) "
			+ "AND s1.language_id in (SELECT id from Languages WHERE Code LIKE @sourceLanguage) ";

			string lastPart = "AND s1.SegmentText = @sourceText ORDER BY trans.id ASC";

			//Stores the first source translation and its target refeence. 1:1 relation.
			Dictionary<int, KeyValuePair<int, string>> sourceTranslations = new Dictionary<int, KeyValuePair<int, string>>();
			// Keyed by translation id like sourceTranslations; each value pairs the target segment
			// id with its trimmed text.
			Dictionary<int, KeyValuePair<int, string>> targetTranslations = new Dictionary<int, KeyValuePair<int, string>>();

			Dictionary<int, KeyValuePair<int, SegmentContext>> sourceContexts = new Dictionary<int, KeyValuePair<int, SegmentContext>>();
			Dictionary<int, KeyValuePair<int, SegmentContext>> targetContexts = new Dictionary<int, KeyValuePair<int, SegmentContext>>();

			// Holds the metadata of every row that scored 100, in the order those rows were read;
			// the loop below pairs them with the translations by position through matchIndex.
			List<Dictionary<string,string>> strings = new List<Dictionary<string,string>>();

			List<Dictionary<string, DateTime?>> dates = new List<Dictionary<string, DateTime?>>();

			DbConnection connection = this.CreateConnection();
			ITokenizedString trimmedSegment = segment.Trim();
			bool foundNonCoreTag = trimmedSegment.ComparisonString.Contains(TagHelpers.AtomicMarker);
			bool foundCoreTag = trimmedSegment.ComparisonString.Contains(TagHelpers.PlaceholderMarker);
			string replacedPlaceholderSource = string.Empty;
			bool doesContainTags = foundNonCoreTag || foundCoreTag;
			// Stored text holds placeholder markers where the segment had atomic markers, so a
			// tagged segment is searched in both forms: atomic markers replaced by placeholders,
			// or placeholders by atomic markers, alongside the text as given.
			if ( doesContainTags )
			{
				lastPart = "AND (s1.SegmentText IN (@sourceText, @replacedSourceText)) ORDER BY trans.id ASC";
			}

			
			if (foundNonCoreTag)
			{
				replacedPlaceholderSource = trimmedSegment.ComparisonString.Replace(TagHelpers.AtomicMarker, TagHelpers.PlaceholderMarker);
			}
			else if (foundCoreTag)
			{
				replacedPlaceholderSource = trimmedSegment.ComparisonString.Replace(TagHelpers.PlaceholderMarker, TagHelpers.AtomicMarker);

			}
			sqlQuery += lastPart;

			try
			{
				using ( DbCommand command = CreateCommand( sqlQuery, connection ) )
				{
					AddWithValue( command, "sourceLanguage", sourceLanguage );
					AddWithValue( command, "targetLanguage", targetLanguage );
					AddWithValue( command, "sourceText", trimmedSegment.ComparisonString );
					if ( doesContainTags )
					{
						AddWithValue( command, "replacedSourceText", replacedPlaceholderSource);
					}

					using( DbDataReader reader = command.ExecuteReader() )
					{
						while ( reader.Read() )
						{
							if ( reader.FieldCount < 5 )
							{
								return result;
							}

							int transId = reader.GetInt32( 0 );
							int sourceID = reader.GetInt32( 5 );
							string realsourceText = reader.GetString( 4 ).Trim();

							// The untrimmed input segment is scored against the trimmed stored
							// text.
							int sourceFuzzyScore = matcher.MatchSegmentToString( segment, realsourceText );

							if ( sourceFuzzyScore == 100 )
							{
								string sourceContext = reader.IsDBNull( 3 ) ? "" : reader.GetString( 3 );
								string targetContext = reader.IsDBNull( 24 ) ? "" : reader.GetString( 24 );
								int targetID = reader.GetInt32( 15 );
								string targetText = reader.GetString( 14 ).Trim();

								sourceTranslations[ transId ] = new KeyValuePair<int, string>( sourceID, realsourceText );
								targetTranslations[ transId ] = new KeyValuePair<int, string>( targetID, targetText );

								sourceContexts[ transId ] = new KeyValuePair<int, SegmentContext>( sourceID, new SegmentContext( sourceContext ) );
								targetContexts[ transId ] = new KeyValuePair<int, SegmentContext>( targetID, new SegmentContext( targetContext ) );
							}
							// Metadata is read for every row, but only rows scoring 100 are kept,
							// which keeps these lists in step with sourceTranslations.
							Dictionary<string, string> tempStrings = new Dictionary<string, string>();
							tempStrings.Add("transCreator",(reader.IsDBNull(2) ? "" : reader.GetString(2)));
							tempStrings.Add("sourceModifier",(reader.IsDBNull(8) ? "" : reader.GetString(8)));
							tempStrings.Add("sourceDocument", (reader.IsDBNull(9) ? "" : reader.GetString(9)));
							tempStrings.Add("sourceProject",(reader.IsDBNull(10) ? "" : reader.GetString(10)));
							tempStrings.Add("sourceDomain",(reader.IsDBNull(11) ? "" : reader.GetString(11)));
							tempStrings.Add("sourceClient",(reader.IsDBNull(12) ? "" : reader.GetString(12)));
							tempStrings.Add("sourceCreator",(reader.IsDBNull(13) ? "" : reader.GetString(13)));
							tempStrings.Add("targetModifier",(reader.IsDBNull(18) ? "" : reader.GetString(18)));
							tempStrings.Add("targetDocument",(reader.IsDBNull(19) ? "" : reader.GetString(19)));
							tempStrings.Add("targetProject",(reader.IsDBNull(20) ? "" : reader.GetString(20)));
							tempStrings.Add("targetDomain",(reader.IsDBNull(21) ? "" : reader.GetString(21)));
							tempStrings.Add("targetClient",(reader.IsDBNull(22) ? "" : reader.GetString(22)));
							tempStrings.Add("targetCreator",(reader.IsDBNull(23) ? "" : reader.GetString(23)));

							Dictionary<string, DateTime?> tempDates = new Dictionary<string, DateTime?>();
							// Null dates fall back to the current time.
							tempDates.Add("transCreated",(reader.IsDBNull(1) ? DateTime.Now : reader.GetDateTime(1)));
							tempDates.Add("sourceCreated",(reader.IsDBNull(6) ? DateTime.Now : reader.GetDateTime(6)));
							tempDates.Add("sourceModified",(reader.IsDBNull(7) ? DateTime.Now : reader.GetDateTime(7)));
							tempDates.Add("targetCreated",(reader.IsDBNull(16) ? DateTime.Now : reader.GetDateTime(16)));
							tempDates.Add("targetModified",(reader.IsDBNull(17) ? DateTime.Now : reader.GetDateTime(17)));

							if ( sourceFuzzyScore == 100 )
							{
								strings.Add(tempStrings);
								dates.Add(tempDates);
							}
						}
					}
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
			int matchIndex = 0;
			foreach( int key in sourceTranslations.Keys )
			{
				int realSourceID = sourceTranslations[ key ].Key;
				string realsourceText = sourceTranslations[ key ].Value;
				int targetID = targetTranslations[ key ].Key;
				string targetText = targetTranslations[ key ].Value;

				
				ITokenizedString realSource = this.BuildSegmentWithMarkup( realSourceID, realsourceText );
				ITokenizedString target = this.BuildSegmentWithMarkup( targetID, targetText );

				int score = 100;

				// The context bonus applies only when the stored source context is non-empty;
				// preContextSource and postContextSource are then lowercased before the
				// comparison.
				if ( sourceContexts[ key ].Value.GetDbString() != "" )
				{
					SegmentContext context = new SegmentContext( preContextSource.ToLowerInvariant(), postContextSource.ToLowerInvariant() );

					if( sourceContexts[ key ].Value.ContainsSegmentContext( context ) )
					{
						if( targetContexts[ key ].Value.ContainsSegmentContext( context ) )
						{
							score = 101;
						}
					}
				}

				Dictionary<string,string> tempStrings = strings[matchIndex];

				string transCreator = tempStrings["transCreator"];
				string sourceProject = tempStrings["sourceProject"];
				string sourceDomain = tempStrings["sourceDomain"];
				string sourceClient = tempStrings["sourceClient"];
				string sourceDocument = tempStrings["sourceDocument"];
				string sourceModifier = tempStrings["sourceModifier"];
				string sourceCreator = tempStrings["sourceCreator"];
				string targetProject = tempStrings["targetProject"];
				string targetDomain = tempStrings["targetDomain"];
				string targetClient = tempStrings["targetClient"];
				string targetDocument = tempStrings["targetDocument"];
				string targetModifier = tempStrings["targetModifier"];
				string targetCreator = tempStrings["targetCreator"];

				Dictionary<string,DateTime?> tempDates = dates[matchIndex];

				// The value is marked Local first, so ToLocalTime returns the same clock time
				// rather than shifting it.
				DateTime? transCreated = new DateTime?(DateTime.SpecifyKind(tempDates["transCreated"].Value,DateTimeKind.Local).ToLocalTime());
				DateTime? sourceCreated = new DateTime?(DateTime.SpecifyKind(tempDates["sourceCreated"].Value,DateTimeKind.Local).ToLocalTime());
				DateTime? sourceModified = new DateTime?(DateTime.SpecifyKind(tempDates["sourceModified"].Value,DateTimeKind.Local).ToLocalTime());
				DateTime? targetCreated = new DateTime?(DateTime.SpecifyKind(tempDates["targetCreated"].Value,DateTimeKind.Local).ToLocalTime());
				DateTime? targetModified = new DateTime?(DateTime.SpecifyKind(tempDates["targetModified"].Value,DateTimeKind.Local).ToLocalTime());
	
				ITranslationSuggestion sugg = new TranslationSuggestion
				(
					realSource, 
					target,
					preContextSource,
					postContextSource, 
					0,
					score,
					SourceUrl,
					transCreated,
					transCreator,
					sourceCreated,
					sourceModified,
					sourceProject,
					sourceDomain, 
					sourceClient,
					sourceDocument,
					sourceModifier,
					sourceCreator, 
					targetCreated,
					targetModified,
					targetProject,
					targetDomain,
					targetClient,
					targetDocument,
					targetModifier,
					targetCreator
				);

				// Suggestions are keyed by translation id, so each translation appears once.
				result[key] = sugg;
				matchIndex++;
			}
			return result;
		}
        
		/// <summary>
		/// Returns the relevant translations matches between the source and proposed translations
		/// provided.
		/// </summary>
		/// <param name="threshold">The threshold at which approximately matching segments should be found.</param>
		/// <param name="sourceLanguage">The source segment languages to search through.</param>
		/// <param name="segment">The source segment to get the translation for.</param>
		/// <param name="targetLanguage">The target segment languages to search through.</param>
		/// <returns>A list of the translations that match the source segment.</returns>
		public IList<ITranslationSuggestion> GetRelevantTranslations( int threshold,
			string sourceLanguage, ITokenizedString segment, string targetLanguage,
			string preContextSource, string postContextSource, FuzzyMatcher matcher )
		{
			// Exact matches take priority; fuzzy search runs only when there are none and the
			// threshold is below 100.
			IDictionary<int, ITranslationSuggestion> exact = this.GetExactTranslations( 
				sourceLanguage, segment, targetLanguage,
				preContextSource, postContextSource, matcher );

			IList<ITranslationSuggestion> result = new List<ITranslationSuggestion> ( exact.Values );
			if ( result.Count > 0 || threshold == 100 )
			{
				// Ignore if we already have complete matches or we only want exact matches.
				return result;
			}

			// We've only got this far if our threshold is lower than 100!

			// Calculate filters.
			ITokenizedString trimmedSegment = segment.Trim();

			// Limits candidates to sources of comparable length. For a 40-character segment with
			// threshold 75, minLength is 30 and maxLength is 80 - 30 = 50.
			int minLength = (int)(threshold / 100d * trimmedSegment.Length);
			int maxLength = (trimmedSegment.Length * 2) - minLength;

			StringBuilder sbCommand = new StringBuilder();
			sbCommand.Append( "SELECT trans.id, trans.CreatedOn, trans.Creator, " );
			sbCommand.Append( "s1.Context, s1.SegmentText, s1.id, s1.CreatedOn, s1.ModifiedOn, s1.LastModifier, s1.Document, s1.Project, s1.Domain, s1.Client, s1.Creator, " );
			sbCommand.Append( "s2.SegmentText, s2.id, s2.CreatedOn, s2.ModifiedOn, s2.LastModifier, s2.Document, s2.Project, s2.Domain, s2.Client, s2.Creator " );
			sbCommand.Append( "FROM Translations trans, Segments s1, Segments s2 " );
			sbCommand.Append( "WHERE s1.id = trans.sourceSegment_id " );
			sbCommand.Append( "AND s2.id = trans.targetSegment_id " );
			sbCommand.Append( "AND s1.Length BETWEEN @minLength AND @maxLength " );
			sbCommand.Append( "AND s1.language_id in (SELECT id from Languages WHERE Code = @sourceLanguage) " );
			sbCommand.Append( "AND s2.language_id in (SELECT id from Languages WHERE Code = @targetLanguage) " );
            
			int charsToUse, charsToSkip, level;

			// The segment is cut into chunks of max(2, floor(length * 0.004 * threshold))
			// characters, and any source whose raw text contains any chunk is a candidate. For
			// length 40 and threshold 75 the chunk size is 12, giving chunks starting at 0, 12 and
			// 24 in the loop plus one final chunk, so four LIKE conditions.
			charsToUse = (int)(trimmedSegment.DisplayString.Length * (.004 * threshold)) > 2 ? (int)(trimmedSegment.DisplayString.Length * (.004 * threshold)) : 2;
			charsToSkip = 0;
			level = 0;
			sbCommand.Append("AND (");
			// This loop only writes parameter names; the parameter loop below must produce the
			// same number of levels, which it does by repeating the same condition.
			while (charsToUse + charsToSkip < trimmedSegment.DisplayString.Length)
			{
				//Since input is guaranteed to not be null, we can start.
				sbCommand.Append("s1.RawText LIKE @preparedRawText" + level + " OR ");
				level++;
				charsToSkip = charsToSkip + charsToUse;
			}
			//Execute for final segment, to not exclude the leftovers.
			sbCommand.Append("s1.RawText LIKE @preparedRawText" + level + ") ");

			// Candidates come back closest in length first, measured against the untrimmed segment
			// length.
			sbCommand.Append("ORDER BY ABS(s1.Length - @segmentLength) ");

			List<KeyValuePair<int,string>> sourceTranslations = new List<KeyValuePair<int, string>>();

			List<KeyValuePair<int,SegmentContext>> sourceContexts = new List<KeyValuePair<int, SegmentContext>>();

			List<int> scores = new List<int>();

			List<Dictionary<string,string>> tempStringDics = new List<Dictionary<string,string>>();

			List<Dictionary<string,DateTime?>> tempDateDics = new List<Dictionary<string,DateTime?>>();

			// The bar starts at the threshold and rises to each accepted score, so a row is kept
			// only if it scores at least as high as the last one kept. With threshold 70 and rows
			// scoring 72, 68, 80 and 75, only 72 and 80 are kept.
			int sortedScore = threshold;

			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sbCommand.ToString(), connection ) )
			{
				AddWithValue( command, "sourceLanguage", sourceLanguage );
				AddWithValue( command, "targetLanguage", targetLanguage );
				AddWithValue( command, "minLength", minLength );
				AddWithValue( command, "maxLength", maxLength );
				AddWithValue( command, "segmentLength", segment.Length );
				charsToSkip = 0;
				level = 0;
				// Fills the same levels the SQL loop wrote, with each chunk wrapped in % for a
				// substring match.
				while (charsToSkip + charsToUse < trimmedSegment.DisplayString.Length)
				{
					AddWithValue(command, "preparedRawText" + level, "%" + trimmedSegment.DisplayString.Substring(charsToSkip, charsToUse) + "%");
					charsToSkip = charsToSkip + charsToUse;
					level++;
				}
				// To prevent second last chars with predecessors, decrease terminal statement to include any leftover gains.
				int terminalLengthFix = charsToUse < trimmedSegment.DisplayString.Length ? charsToUse - (trimmedSegment.DisplayString.Length - charsToSkip) : 0;
				// The final chunk is moved back so it keeps the full chunk size. In the length-40
				// example the loop stops at 36, the fix is 12 - (40 - 36) = 8, and the final
				// pattern uses characters 28 to 39. When the segment is no longer than one chunk
				// the fix is 0 and the whole text is used.
				AddWithValue(command, "preparedRawText" + level , "%" + trimmedSegment.DisplayString.Substring(charsToSkip - terminalLengthFix) + "%");

				using ( DbDataReader reader = command.ExecuteReader() )
				{
					int foundSegments = 0;
					while ( reader.Read() )
					{
						int sourceID = reader.GetInt32( 5 );
						string sourceText = reader.GetString( 4 ).Trim();
						string sourceContext = reader.IsDBNull( 3 ) ? "" : reader.GetString( 3 );

						int sourceFuzzyScore = matcher.MatchSegmentToString( trimmedSegment, sourceText );

						Dictionary<string, string> tempStrings = new Dictionary<string, string>();
						tempStrings.Add ("transCreator", (reader.IsDBNull(2) ? "" : reader.GetString(2)));
						tempStrings.Add("sourceModifier",(reader.IsDBNull(8) ? "" : reader.GetString(8)));
						tempStrings.Add("sourceDocument", (reader.IsDBNull(9) ? "" : reader.GetString(9)));
						tempStrings.Add("sourceProject",(reader.IsDBNull(10) ? "" : reader.GetString(10)));
						tempStrings.Add("sourceDomain",(reader.IsDBNull(11) ? "" : reader.GetString(11)));
						tempStrings.Add("sourceClient",(reader.IsDBNull(12) ? "" : reader.GetString(12)));
						tempStrings.Add("sourceCreator",(reader.IsDBNull(13) ? "" : reader.GetString(13)));
						tempStrings.Add("targetModifier",(reader.IsDBNull(18) ? "" : reader.GetString(18)));
						tempStrings.Add("targetDocument",(reader.IsDBNull(19) ? "" : reader.GetString(19)));
						tempStrings.Add("targetProject",(reader.IsDBNull(20) ? "" : reader.GetString(20)));
						tempStrings.Add("targetDomain",(reader.IsDBNull(21) ? "" : reader.GetString(21)));
						tempStrings.Add("targetClient",(reader.IsDBNull(22) ? "" : reader.GetString(22)));
						tempStrings.Add("targetCreator",(reader.IsDBNull(23) ? "" : reader.GetString(23)));

						Dictionary<string, DateTime?> tempDates = new Dictionary<string, DateTime?>();
						tempDates.Add("transCreated",(reader.IsDBNull(1) ? DateTime.Now : reader.GetDateTime(1)));
						tempDates.Add("sourceCreated",(reader.IsDBNull(6) ? DateTime.Now : reader.GetDateTime(6)));
						tempDates.Add("sourceModified",(reader.IsDBNull(7) ? DateTime.Now : reader.GetDateTime(7)));
						tempDates.Add("targetCreated",(reader.IsDBNull(16) ? DateTime.Now : reader.GetDateTime(16)));
						tempDates.Add("targetModified",(reader.IsDBNull(17) ? DateTime.Now : reader.GetDateTime(17)));
						foundSegments++;
						if ( sourceFuzzyScore >= sortedScore )
						{
							tempStringDics.Add(tempStrings);
							tempDateDics.Add(tempDates);
							int targetID = reader.GetInt32( 15 );
							string targetText = reader.GetString( 14 ).Trim();
							// Source and target are added as consecutive entries; the loop below
							// reads them two at a time and uses i / 2 for the per-row lists.
							sourceTranslations.Add( new KeyValuePair<int, string>( sourceID, sourceText ) );
							sourceTranslations.Add( new KeyValuePair<int, string>( targetID, targetText ) );
							sourceContexts.Add( new KeyValuePair<int, SegmentContext>( sourceID, new SegmentContext( sourceContext ) ) );
							scores.Add(sourceFuzzyScore);

							sortedScore = sourceFuzzyScore;

						}
						
					}

				}
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}

			// i steps by two over source-target pairs, so i / 2 indexes scores, contexts and
			// metadata, which hold one entry per pair.
			for ( int i = 0; i < sourceTranslations.Count; i += 2 )
			{
				int offset = i + 1;
				int sourceID = sourceTranslations[ i ].Key;
				string sourceText = sourceTranslations[ i ].Value;
				int targetID = sourceTranslations[ offset ].Key;
				string targetText = sourceTranslations[ offset ].Value;

				int score = scores[ i / 2 ];

				Dictionary<string,string> tempStrings = tempStringDics[i/2];

				string transCreator = tempStrings["transCreator"];
				string sourceProject = tempStrings["sourceProject"];
				string sourceDomain = tempStrings["sourceDomain"];
				string sourceClient = tempStrings["sourceClient"];
				string sourceDocument = tempStrings["sourceDocument"];
				string sourceModifier = tempStrings["sourceModifier"];
				string sourceCreator = tempStrings["sourceCreator"];
				string targetProject = tempStrings["targetProject"];
				string targetDomain = tempStrings["targetDomain"];
				string targetClient = tempStrings["targetClient"];
				string targetDocument = tempStrings["targetDocument"];
				string targetModifier = tempStrings["targetModifier"];
				string targetCreator = tempStrings["targetCreator"];

				Dictionary<string,DateTime?> tempDates = tempDateDics[i/2];

				DateTime? transCreated = new DateTime?(DateTime.SpecifyKind(tempDates["transCreated"].Value,DateTimeKind.Local).ToLocalTime());
				DateTime? sourceCreated = new DateTime?(DateTime.SpecifyKind(tempDates["sourceCreated"].Value,DateTimeKind.Local).ToLocalTime());
				DateTime? sourceModified = new DateTime?(DateTime.SpecifyKind(tempDates["sourceModified"].Value,DateTimeKind.Local).ToLocalTime());
				DateTime? targetCreated = new DateTime?(DateTime.SpecifyKind(tempDates["targetCreated"].Value,DateTimeKind.Local).ToLocalTime());
				DateTime? targetModified = new DateTime?(DateTime.SpecifyKind(tempDates["targetModified"].Value,DateTimeKind.Local).ToLocalTime());
				
				
				
				ITokenizedString realSource = this.BuildSegmentWithMarkup( sourceID, sourceText );
				ITokenizedString target = this.BuildSegmentWithMarkup( targetID, targetText );

				// Only need to check single context.
				if ( !string.IsNullOrEmpty( sourceContexts [ i / 2 ].Value.GetDbString() ) )
				{
					SegmentContext context = new SegmentContext(
						preContextSource.ToLowerInvariant(),
						postContextSource.ToLowerInvariant() );
					// A source whose stored context contains the given context gains one point, so
					// 85 becomes 86.
					if ( sourceContexts[ i / 2 ].Value.ContainsSegmentContext ( context ) )
					{
						score++;
					}
				}

				ITranslationSuggestion sugg = new TranslationSuggestion
					(
						realSource,
						target,
						preContextSource,
						postContextSource,
						0,
						score,
						SourceUrl,
						transCreated,
						transCreator,
						sourceCreated,
						sourceModified,
						sourceProject,
						sourceDomain,
						sourceClient,
						sourceDocument,
						sourceModifier,
						sourceCreator,
						targetCreated,
						targetModified,
						targetProject,
						targetDomain,
						targetClient,
						targetDocument,
						targetModifier,
						targetCreator
					);
				result.Add( sugg );
			}

			return result;
		}

		/// <summary>
		/// Returns up to 100 translations whose source text, or target text when searchTarget is
		/// set, contains the subsegment, or does not contain it when contains is false. Language
		/// conditions are added only for non-empty codes. The suggestions carry no score or
		/// metadata.
		/// </summary>
		public IList<ITranslationSuggestion> GetSubsegmentMatches( string sourceLanguage, string subsegment, string targetLanguage,
			string preContextSource, string postContextSource, bool searchTarget, bool contains )
		{
			IList<ITranslationSuggestion> result = new List<ITranslationSuggestion> ();
			StringBuilder sbCommand = new StringBuilder();
			sbCommand.Append( "SELECT trans.id as 'SuggestionID', s1.SegmentText as 'SourceSegment', s2.SegmentText as 'TargetSegment', " );
			sbCommand.Append( "s1.id as 'SourceID', s2.id as 'TargetID', s1.Context as 'Context' " );
			sbCommand.Append( "FROM Translations trans, Segments s1, Segments s2 " );
			sbCommand.Append( "WHERE s1.id = trans.sourceSegment_id " );
			sbCommand.Append( "AND s2.id = trans.targetSegment_id " );
			if ( !string.IsNullOrEmpty( sourceLanguage ) )
			{
				sbCommand.Append( "AND s1.language_id in (SELECT id from Languages WHERE Code = @sourceLanguage) " );
			}
			if ( !string.IsNullOrEmpty( targetLanguage ) )
			{
				sbCommand.Append( "AND s2.language_id in (SELECT id from Languages WHERE Code = @targetLanguage) " );
			}
			if ( !searchTarget )
			{
				if ( contains )
				{
					sbCommand.Append( "AND (s1.SegmentText LIKE @preparedRawText) " );
				}
				else
				{
					sbCommand.Append( "AND (s1.SegmentText NOT LIKE @preparedRawText) " );
				}
			}
			else
			{
				if ( contains )
				{
					sbCommand.Append( "AND (s2.SegmentText LIKE @preparedRawText) " );
				}
				else
				{
					sbCommand.Append( "AND (s2.SegmentText NOT LIKE @preparedRawText) " );
				}
			}
			// The shortest source segments come first, and LIMIT caps the result at 100 rows.
			sbCommand.Append( "ORDER BY ABS(s1.Length) LIMIT 100 " );

			List<KeyValuePair<int,string>> sourceTranslations = new List<KeyValuePair<int, string>>();

			List<KeyValuePair<int,SegmentContext>> sourceContexts = new List<KeyValuePair<int, SegmentContext>>();

			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sbCommand.ToString(), connection ) )
			{
				// Both language parameters are bound even when their clauses were left out of the
				// SQL.
				AddWithValue( command, "sourceLanguage", sourceLanguage );
				AddWithValue( command, "targetLanguage", targetLanguage );
				// The subsegment is wrapped in % without wildcard conversion, so % and _ inside it
				// act as LIKE wildcards.
				AddWithValue( command, "preparedRawText", "%" + subsegment + "%" );

				using ( DbDataReader reader = command.ExecuteReader() )
				{
					int foundSegments = 0;
					while ( reader.Read() && ( foundSegments < 100 ) )
					{
						int sourceID = reader.GetInt32( 3 );
						string sourceText = reader.GetString( 1 ).Trim();
						string sourceContext = reader.IsDBNull( 5 ) ? "" : reader.GetValue( 5 ).ToString();
						foundSegments++;
						int targetID = reader.GetInt32( 4 );
						string targetText = reader.GetString( 2 ).Trim();
						sourceTranslations.Add( new KeyValuePair<int, string>( sourceID, sourceText ) );
						sourceTranslations.Add( new KeyValuePair<int, string>( targetID, targetText ) );
						sourceContexts.Add( new KeyValuePair<int, SegmentContext>( sourceID, new SegmentContext( sourceContext ) ) );
					}
				}
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}

			for ( int i = 0; i < sourceTranslations.Count; i += 2 )
			{
				int offset = i + 1;
				int sourceID = sourceTranslations[ i ].Key;
				string sourceText = sourceTranslations[ i ].Value;
				int targetID = sourceTranslations[ offset ].Key;
				string targetText = sourceTranslations [ offset ].Value;

				ITokenizedString realSource = this.BuildSegmentWithMarkup( sourceID, sourceText );
				ITokenizedString target = this.BuildSegmentWithMarkup( targetID, targetText );

				// Only need to check single context.
				if ( !string.IsNullOrEmpty( sourceContexts [ i / 2 ].Value.GetDbString() ) )
				{
					SegmentContext context = new SegmentContext( preContextSource.ToLowerInvariant(), postContextSource.ToLowerInvariant() );
					sourceContexts[ i / 2 ].Value.ContainsSegmentContext( context );
				}
				ITranslationSuggestion sugg = new TranslationSuggestion( realSource, target, preContextSource, postContextSource, 0, SourceUrl );
				result.Add( sugg );
			}
			return result;
		}

		/// <summary>
		/// Returns the unordered bilingual segment pairs for the given languages. 
		/// </summary>
		/// <param name="sourceLanguage">The source language to find.</param>
		/// <param name="targetLanguage">The target language to find.</param>
		/// <returns>A list of translation units with the given languages.</returns>
		public IList<TranslationUnit> FindExactSegmentPairs( string sourceLanguage,
		string targetLanguage, bool isDBUpdate )
		{
			// Returns every translation for the language pair as a unit with source and target
			// variants, rebuilt with their markup. Both codes are required; an empty one throws
			// ArgumentOutOfRangeException.
			if ( string.IsNullOrEmpty( sourceLanguage ) || string.IsNullOrEmpty( targetLanguage ) )
			{
				throw new ArgumentOutOfRangeException();
			}

			IList<TranslationUnit> result = new List<TranslationUnit>();
			StringBuilder sbCommand = new StringBuilder();

			// Column positions used below: 1 and 2 texts, 3 and 4 ids, 5 source context, 6 and 7
			// translation creator and date, 8 to 15 target metadata, 16 to 23 source metadata.
			sbCommand.Append( "SELECT trans.id as 'SuggestionID', s1.SegmentText as 'SourceSegment', s2.SegmentText as 'TargetSegment', " );
			sbCommand.Append( "s1.id as 'SourceID', s2.id as 'TargetID', s1.Context as 'Context', " );
			sbCommand.Append( "trans.Creator as 'TransCreator', trans.CreatedOn as 'TransDateCreated', " );
			sbCommand.Append( "s2.Creator as 'TargetCreator', s2.Project as 'TargetProject', " );
			sbCommand.Append( "s2.Domain as 'TargetDomain', s2.Client as 'TargetClient', s2.Document as 'TargetDocument', " );
			sbCommand.Append( "s2.LastModifier as 'TargetLastModifier', s2.CreatedOn as 'TargetCreatedOn', s2.ModifiedOn as 'TargetDateModified', " );
			sbCommand.Append( "s1.Creator as 'SourceCreator', s1.Project as 'SourceProject', " );
			sbCommand.Append( "s1.Domain as 'SourceDomain', s1.Client as 'SourceClient', s1.Document as 'SourceDocument', " );
			sbCommand.Append( "s1.LastModifier as 'SourceLastModifier', s1.CreatedOn as 'SourceCreatedOn', s1.ModifiedOn as 'SourceDateModified' " );
			sbCommand.Append( "FROM Translations trans, Segments s1, Segments s2 " );
			sbCommand.Append( "WHERE s1.id = trans.sourceSegment_id " );
			sbCommand.Append( "AND s2.id = trans.targetSegment_id " );
			sbCommand.Append( "AND s1.language_id in (SELECT id from Languages WHERE Code = @sourceLanguage) " );
			sbCommand.Append( "AND s2.language_id in (SELECT id from Languages WHERE Code = @targetLanguage) " );

			List<KeyValuePair<int,string>> sourceTranslations = new List<KeyValuePair<int, string>>();

			List<KeyValuePair<int,SegmentContext>> contexts = new List<KeyValuePair<int, SegmentContext>>();

			List<Dictionary<string,string>> preTmxStrings = new List<Dictionary<string,string>>();
			List<Dictionary<string,DateTime?>> preTmxDates = new List<Dictionary<string,DateTime?>>();

			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sbCommand.ToString(), connection ) )
			{
				AddWithValue( command, "sourceLanguage", sourceLanguage );
				AddWithValue( command, "targetLanguage", targetLanguage );

				using ( DbDataReader reader = command.ExecuteReader() )
				{
					int foundSegments = 0;
					while ( reader.Read() )
					{
						int sourceID = reader.GetInt32( 3 );
						string sourceText = reader.GetString( 1 ).Trim();
						Dictionary<string,string> tempStrings = new Dictionary<string, string>();
						Dictionary<string,DateTime?> tempDates = new Dictionary<string, DateTime?>();
						
						tempStrings.Add("transCreator",(reader.IsDBNull( 6 ) ? "" : reader.GetString( 6 )));
						tempDates.Add("transCreated",new DateTime?(reader.IsDBNull( 7 ) ? DateTime.Now : reader.GetDateTime( 7 ) ));

						tempStrings.Add("targetCreator",(reader.IsDBNull( 8 ) ? "" : reader.GetString( 8 )));

						tempStrings.Add("targetProject",(reader.IsDBNull(9) ? "" : reader.GetString(9)));

						tempStrings.Add("targetDomain",(reader.IsDBNull(10) ? "" : reader.GetString(10)));

						tempStrings.Add("targetClient",(reader.IsDBNull(11) ? "" : reader.GetString(11)));

						tempStrings.Add("targetDocument",(reader.IsDBNull(12)? "" : reader.GetString(12)));

						tempStrings.Add("targetLastModifier",(reader.IsDBNull(13) ? "" : reader.GetString(13)));

						tempDates.Add("targetCreatedOn",new DateTime?(reader.IsDBNull(14) ? DateTime.Now : reader.GetDateTime(14)));

						tempDates.Add("targetDateModified",new DateTime?(reader.IsDBNull(15) ? DateTime.Now : reader.GetDateTime(15)));

						tempStrings.Add("sourceCreator",(reader.IsDBNull(16) ? "" : reader.GetString(16)));

						tempStrings.Add("sourceProject",(reader.IsDBNull(17) ? "" : reader.GetString(17)));

						tempStrings.Add("sourceDomain",(reader.IsDBNull(18) ? "" : reader.GetString(18)));

						tempStrings.Add("sourceClient",(reader.IsDBNull(19) ? "" :  reader.GetString(19)));

						tempStrings.Add("sourceDocument",(reader.IsDBNull(20) ? "" : reader.GetString(20)));

						tempStrings.Add("sourceLastModifier",(reader.IsDBNull(21) ? "" : reader.GetString(21)));

						tempDates.Add("sourceCreatedOn",new DateTime?(reader.IsDBNull(22) ? DateTime.Now : reader.GetDateTime(22)));

						tempDates.Add("sourceDateModified",new DateTime?(reader.IsDBNull(23) ? DateTime.Now : reader.GetDateTime(23)));

						preTmxDates.Add(tempDates);
						preTmxStrings.Add(tempStrings);

						foundSegments++;
						int targetID = reader.GetInt32( 4 );
						string targetText = reader.GetString( 2 ).Trim();
						sourceTranslations.Add( new KeyValuePair<int, string>( sourceID, sourceText ) );
						sourceTranslations.Add( new KeyValuePair<int, string>( targetID, targetText ) );
						contexts.Add( new KeyValuePair<int, SegmentContext>( sourceID, reader.IsDBNull( 5 ) ? new SegmentContext()
							: new SegmentContext( reader.GetString( 5 ) ) ) );
					}
				}
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}

			for ( int i = 0; i < sourceTranslations.Count; i += 2 )
			{
				int offset = i + 1;
				int sourceID = sourceTranslations[ i ].Key;
				string sourceText = sourceTranslations[ i ].Value;
				int targetID = sourceTranslations[ offset ].Key;
				string targetText = sourceTranslations [ offset ].Value;

				ITokenizedString realSource = this.BuildSegmentWithMarkup( sourceID, sourceText );
				ITokenizedString target = this.BuildSegmentWithMarkup( targetID, targetText );

				Dictionary<string,string> preString = preTmxStrings[i/2];
				Dictionary<string,DateTime?> preDate = preTmxDates[i/2];

				TranslationUnit tu = new TranslationUnit();
				tu.CreationId = preString["transCreator"];
				// Stored times are taken as local and converted to UTC; at UTC+2, 12:00 becomes
				// 10:00.
				tu.CreationDate = new DateTime?(DateTime.SpecifyKind(preDate["transCreated"].Value,DateTimeKind.Local).ToUniversalTime());

				TranslationUnitVariant tuvTarget = new TranslationUnitVariant();
				TranslationUnitVariant tuvSource = new TranslationUnitVariant();

				tuvTarget.Language = targetLanguage;
				tuvSource.Language = sourceLanguage;

				tuvTarget.ID = targetID;
				tuvSource.ID = sourceID;
				tuvTarget.TokenizedString = target;

				tuvSource.TokenizedString = realSource;
				tuvTarget.ChangeDate = new DateTime?(DateTime.SpecifyKind( preDate[ "targetDateModified" ].Value, DateTimeKind.Local ).ToUniversalTime());

				tuvSource.ChangeDate = new DateTime?(DateTime.SpecifyKind( preDate[ "sourceDateModified" ].Value, DateTimeKind.Local ).ToUniversalTime());

				tuvTarget.Client = preString[ "targetClient" ];
				tuvSource.Client = preString[ "sourceClient" ];

				tuvTarget.CreationDate = new DateTime?(DateTime.SpecifyKind( preDate[ "targetCreatedOn" ].Value, DateTimeKind.Local ).ToUniversalTime());
				tuvSource.CreationDate = new DateTime?(DateTime.SpecifyKind( preDate[ "sourceCreatedOn" ].Value, DateTimeKind.Local ).ToUniversalTime());

				tuvTarget.Creator = preString[ "targetCreator" ];
				tuvSource.Creator = preString[ "sourceCreator" ];

				tuvTarget.Document = preString[ "targetDocument" ];
				tuvSource.Document = preString[ "sourceDocument" ];

				tuvTarget.Domain = preString[ "targetDomain" ];
				tuvSource.Domain = preString[ "sourceDomain" ];

				tuvTarget.LastModifier = preString[ "targetLastModifier" ];
				tuvSource.LastModifier = preString[ "sourceLastModifier" ];

				tuvTarget.Project = preString[ "targetProject" ];
				tuvSource.Project = preString[ "sourceProject" ];

				// The unit's context is set only when the source has a non-empty stored context.
				if ( !string.IsNullOrEmpty( contexts [ i / 2 ].Value.GetDbString() ) )
				{
					tu.Context = contexts[ i / 2 ].Value.GetDbString();
				}

				tu.Add( tuvSource );
				tu.Add( tuvTarget );

				result.Add( tu );
			}
			return result;
		}

		/// <summary>
		/// Lists each segment id that has at least one Markup row.
		/// </summary>
		private List<int> GetAllMarkupIDs()
		{
			List<int> result = new List<int>();
			string sqlQuery = "SELECT DISTINCT segment_id FROM Markup";

			DbConnection connection = this.CreateConnection();
			using( DbCommand command = CreateCommand( sqlQuery, connection ) )
			{
				using( DbDataReader reader = command.ExecuteReader() )
				{
					while( reader.Read() )
					{
						result.Add( reader.GetInt32( 0 ) );
					}
				}
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
			return result;
		}

		/// <summary>
		/// A specialized count function that is used to assist database expansion.
		/// </summary>
		/// <param name="sourceLanguage">The source language of the translation unit.</param>
		/// <param name="targetLanguage">The target language of the translation unit.</param>
		/// <returns>The number of exact segment pairs that match the given language pair.</returns>
		public int FindExactSegmentPairsCount( string sourceLanguage, string targetLanguage )
		{
			// Counts translations between the two languages by enumerating the matching rows on
			// the client. DataContext.ExecuteQuery turns {0} and {1} into command parameters, so
			// the codes are not spliced into the SQL.
			if ( string.IsNullOrEmpty( sourceLanguage ) || string.IsNullOrEmpty( targetLanguage ) )
			{
				throw new ArgumentOutOfRangeException();
			}
			int result = -1;

			string sqlQuery = "SELECT * FROM Translations trans "
				+ "INNER JOIN Segments s1 ON s1.id = trans.sourceSegment_id "
				+ "INNER JOIN Segments s2 ON s2.id = trans.targetSegment_id "
				+ "INNER JOIN Languages sLang ON s1.language_id = sLang.id "
				+ "INNER JOIN Languages tLang ON s2.language_id = tLang.id "
				+ "WHERE sLang.Code = {0} AND tLang.Code = {1}";

			DbConnection connection = this.CreateConnection();
			using( DataContext db = new DataContext( connection ) )
			{
				result = db.ExecuteQuery<object>( sqlQuery, sourceLanguage, targetLanguage ).Count<object>();
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Returns the distinct list of language codes contained by this database.
		/// </summary>
		/// <returns>A list of language codes used by this database.</returns>
		public ICollection<string> UsedLanguageCodes()
		{
			// Only languages that at least one segment uses are listed, not every row of
			// Languages.
			string sql = "SELECT DISTINCT l.[Code] FROM [Segments] s " +
				"INNER JOIN [Languages] l ON l.[id] =  s.[language_id]";

			List<string> languageCodes = new List<string>();
			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sql, connection ) )
			{
				using ( DbDataReader reader = command.ExecuteReader() )
				{
					while ( reader.Read() )
					{
						languageCodes.Add( reader.GetString( 0 ) );
					}
				}
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
			return languageCodes;
		}

		/// <summary>
		/// Returns the distinct list of language pairs contained by this database.
		/// </summary>
		/// <returns>A list of language pairs used by this database.</returns>
		public IEnumerable<LanguagePair> UsedLanguagePairs()
		{
			// Lists the distinct language pairs that translations use. When the reverse of a pair
			// is already listed, that entry is marked bidirectional instead of a second entry
			// being added; for example en to de followed by de to en leaves one en to de pair with
			// IsBidirectional set. The match relies on LanguagePair's equality through IndexOf.
			string sql ="SELECT sl.[Code] AS 'Source', tl.[Code] AS 'Target' " +
				"FROM [Languages] sl, [Languages] tl, " +
				"(SELECT DISTINCT ss.[language_id] as 'SLang', ts.[language_id] as 'TLang' " +
				"FROM [Segments] ss, [Segments] ts, [Translations] t " +
				"WHERE ss.[id] = t.[sourceSegment_id] AND ts.[id] = t.[targetSegment_id]) AS [foo] " +
				"WHERE sl.[id] = [foo].[SLang] AND tl.[id] = [foo].[TLang]";

			List<LanguagePair> languagePairs = new List<LanguagePair>();

			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sql, connection ) )
			{
				using ( DbDataReader reader = command.ExecuteReader() )
				{
					while ( reader.Read() )
					{
						string source = reader.GetString( 0 );
						string target = reader.GetString( 1 );

						LanguagePair pair = new LanguagePair( source, target );
						LanguagePair inversePair = new LanguagePair( target, source );

						int inversePairIndex = languagePairs.IndexOf( inversePair );
						if ( inversePairIndex < 0 )
						{
							languagePairs.Add( pair );
						}
						else
						{
							languagePairs[ inversePairIndex ].IsBidirectional = true;
						}
					}
				}
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
			return languagePairs;
		}

		/// <summary>
		/// Only targetSegment_id changes; returns the affected-row count, which is 0 for an unknown
		/// translation id.
		/// </summary>
		public int ChangeTargetSegment( int translationID, int newTargetID, DateTime updateTime, string creator )
		{
			// This is used when we are changing the target of a translation.

			string sql = "UPDATE [Translations] SET " +
				"[targetSegment_id] = @newtarg WHERE [id] = @id";

			int lines = -1;
			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sql, connection ) )
			{
				AddWithValue( command, "newtarg", newTargetID );
				AddWithValue( command, "id", translationID );
				lines = command.ExecuteNonQuery();
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
			return lines;
		}

		/// <summary>
		/// Reads the translation's segment ids before deleting it so the caller can remove segments
		/// left without translations. Returns (-1, -1) when no row was deleted.
		/// </summary>
		public KeyValuePair<int,int> DeleteTranslation( int translationID )
		{
			string sql = "SELECT [sourceSegment_id] AS 'SourceID', [targetSegment_id] AS 'TargetID' " +
				"FROM [Translations] WHERE [id] = @id";

			int sourceID = -1;
			int targetID = -1;

			DbConnection connection = this.CreateConnection();
			try
			{

				using ( DbCommand command = CreateCommand( sql, connection ) )
				{
					// Both commands run on the shared Connection.
					command.Connection = Connection;
					AddWithValue( command, "id", translationID );

					using ( DbDataReader reader = command.ExecuteReader() )
					{
						if ( reader.Read() )
						{
							sourceID = reader.GetInt32( 0 );
							targetID = reader.GetInt32( 1 );
						}
					}
				}

				sql = "DELETE FROM [Translations] WHERE [id] = @id";

				using ( DbCommand command = CreateCommand( sql, connection ) )
				{
					command.Connection = Connection;
					AddWithValue( command, "id", translationID );

					int lines = command.ExecuteNonQuery();
					if ( lines == 0 )
					{
						return new KeyValuePair<int, int>( -1, -1 );
					}
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
			return new KeyValuePair<int, int>( sourceID, targetID );
		}

		/// <summary>
		/// Counts translations that use the segment as source or target; an unknown segment id
		/// gives 0.
		/// </summary>
		public int GetTranslationCountForSegmentWithID( int segid )
		{
			string sql = "SELECT COUNT(t.[id]) FROM [Segments] s, [Translations] t WHERE s.id = @id AND (s.id = t.[sourceSegment_id] or s.id = t.[targetSegment_id])";

			int result = -47;
			DbConnection connection = this.CreateConnection();
			using ( DbCommand command = CreateCommand( sql, connection ) )
			{
				command.Connection = Connection;
				AddWithValue( command, "id", segid );
				result = Int32.Parse( command.ExecuteScalar().ToString() );
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Returns the ids of translations that use the segment on either side.
		/// </summary>
		public List<int> GetAllTranslationIdForSegmentWithId( int segid )
		{
			List<int> result = new List<int>();
			string sqlQuery = "SELECT t.[id] FROM [Segments] s, [Translations] t WHERE s.id = @id AND (s.id = t.[sourceSegment_id] or s.id = t.[targetSegment_id])";

			DbConnection connection = this.CreateConnection();
			using( DbCommand command = CreateCommand( sqlQuery, connection ) )
			{
				command.Connection = Connection;
				AddWithValue( command, "id", segid );

				using( DbDataReader reader = command.ExecuteReader() )
				{
					while( reader.Read() )
					{
						result.Add( reader.GetInt32( 0 ) );
					}
				}
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Markup goes first, then the segment row; translations referring to the segment are left
		/// untouched, so the cleanup callers delete or repoint them beforehand.
		/// </summary>
		public void DeleteSegment( int segid )
		{
			DeleteMarkup( segid );
			string sql = "DELETE FROM [Segments] WHERE [id] = @id";

			DbConnection connection = this.CreateConnection();
			using( DbCommand command = CreateCommand( sql, connection ) )
			{
				command.Connection = Connection;
				AddWithValue( command, "id", segid );

				command.ExecuteNonQuery();
			}
			if ( connection != this.Connection )
			{
				connection.Dispose();
			}
		}

		/// <summary>
		/// Yields one suggestion per target segment in the given language translated from sourceID,
		/// carrying the translation id as its conflict id. Being an iterator, it runs no query
		/// until enumeration starts.
		/// </summary>
		public IEnumerable<ITranslationSuggestion> FindMatchesBySegmentID( int sourceID, string targetLanguage )
		{
			string cmdtext = @"SELECT t.id as 'ConflictID', s.id as 'SegmentID', s.SegmentText as 'MatchText'
				FROM Segments s INNER JOIN Translations t ON s.id = t.targetSegment_id INNER JOIN Languages g 
				ON s.language_id = g.id WHERE g.Code = @languageCode AND t.sourceSegment_id = @sourceID";

			Dictionary<int, string> segmentinfo = new Dictionary<int,string>();
			Dictionary<int, int> conflictinfo = new Dictionary<int,int>();

			DbConnection conn = this.CreateConnection();
			using ( DbCommand cmd = CreateCommand( cmdtext, conn ) )
			{
				AddWithValue( cmd
					, "sourceID", sourceID );
				AddWithValue( cmd, "languageCode", targetLanguage );
				using ( DbDataReader reader = cmd.ExecuteReader() )
				{
					while ( reader.Read() )
					{
						int segid = reader.GetInt32( 1 );
						string matchText = reader.GetString( 2 );
						// When two translations share a target segment, the later row overwrites
						// both dictionaries, so each target appears once.
						segmentinfo[segid] = matchText;
						conflictinfo[segid] = reader.GetInt32( 0 );
					}
				}
			}
			if ( conn != this.Connection )
			{
				conn.Dispose();
			}
			foreach ( KeyValuePair<int, string> kvp in segmentinfo )
			{
				ITokenizedString localTarget = this.BuildSegmentWithMarkup( kvp.Key, kvp.Value );
				string targetContext = "";
				string sourceContext = "";
				yield return new TranslationSuggestion( null, localTarget, sourceContext,
					targetContext, conflictinfo[kvp.Key], SourceUrl );
			}
			yield break;
		}

		/// <summary>
		/// Merges segments with equal language, display text and raw text into the one with the
		/// highest id. For each duplicate, translations that would repeat a pair the kept segment
		/// already has are deleted, the rest are repointed to the kept segment, and the duplicate
		/// is deleted. For example with segments 3 and 7 identical, 7 is kept; if 3 to 10 and 7 to
		/// 10 both exist, 3 to 10 is deleted and every other translation from 3 now starts at 7. A
		/// message reports the counts.
		/// </summary>
		public void PerformCleanupRemoveDuplicates()
		{
			List<int> translationsRemoved = new List<int>();
			List<int> segmentsRemoved = new List<int>();

			// Build dictionary of all duplicates to be removed
			Dictionary<int, Tuple<int, string, string>> deletions = new Dictionary<int, Tuple<int, string, string>>();

			// Get all duplicate segment ids
			StringBuilder seglistBuilder = new StringBuilder();
			seglistBuilder.Append("SELECT id, language_id, SegmentText, RawText FROM Segments WHERE id NOT IN ");
			// Every segment except the highest id of each group is selected. In SQLite the cast
			// gives text affinity; the length in NVARCHAR(1000) is not enforced.
			seglistBuilder.Append("(SELECT MAX(id) FROM Segments GROUP BY language_id, SegmentText, CAST(RawText AS NVARCHAR(1000)))");

			DbConnection conn = this.CreateConnection();
			using (DbCommand cmd = CreateCommand(seglistBuilder.ToString(), conn))
			{
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						int segmentID = reader.GetInt32(0);
						int langID = reader.GetInt32(1);
						string segText = reader.GetString(2);
						string rawText = reader.GetString(3);
						deletions.Add(segmentID, new Tuple<int, string, string>(langID, segText, rawText));
					}
				}
			}
			if (conn != this.Connection)
			{
				conn.Dispose();
			}

			Dictionary<int, int> parents = new Dictionary<int, int>();
			foreach (int toDelete in deletions.Keys)
			{
				// For each segment to be deleted, build list of all duplicates. 
				// Take max id segment from duplicates
				string seglistCmd = "SELECT MAX(id) FROM Segments WHERE (language_id = @langID AND SegmentText = @segText AND CAST(RawText AS NVARCHAR(1000)) = @rawText)";

				// Finds the highest id among the identical segments, which becomes the replacement
				// for this duplicate.
				conn = this.CreateConnection();
				using (DbCommand cmd = CreateCommand(seglistCmd, conn))
				{
					Tuple<int, string, string> delTuple = deletions[toDelete];
					AddWithValue(cmd, "langID", delTuple.Item1);
					AddWithValue(cmd, "segText", delTuple.Item2);
					AddWithValue(cmd, "rawText", delTuple.Item3);

					using (DbDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							int parentID = reader.GetInt32(0);
							// Build dictionary of each deletion and its replacement
							parents.Add(toDelete, parentID);
						}
					}
				}
				if (conn != this.Connection)
				{
					conn.Dispose();
				}
			}

			// For each deletion:
			foreach (int toDelete in deletions.Keys)
			{
				int toDeleteID = toDelete;
				int parentID = parents[toDelete];

				if (parentID != -1)
				{
					// Get all new translation sources
					List<int> newTranslationSources = new List<int>();
					// Targets already linked from the kept segment; translations from the
					// duplicate to these targets would become exact repeats once repointed.
					string sourceListCmd = "SELECT targetSegment_id FROM Translations WHERE sourceSegment_id = @newID";

					conn = this.CreateConnection();
					using (DbCommand cmd = CreateCommand(sourceListCmd, conn))
					{
						AddWithValue(cmd, "newID", parentID);
						using (DbDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								int targetID = reader.GetInt32(0);
								newTranslationSources.Add(targetID);
							}
						}
					}
					if (conn != this.Connection)
					{
						conn.Dispose();
					}

					// If 1 or more results:
					if (newTranslationSources.Count != 0)
					{
						List<int> translationsToDelete = new List<int>();

						// Get all translations that consist of any of the new translation sources and the old source
						StringBuilder translationListCmd = new StringBuilder();
						translationListCmd.Append("SELECT id FROM Translations WHERE sourceSegment_id = @oldID AND targetSegment_id IN (");
						for (int i = 0; i < newTranslationSources.Count; i++)
						{
							int id = newTranslationSources[i];
							// The ids come from an integer column read just above and are written
							// into the SQL as quoted literals.
							translationListCmd.Append("'" + id + "'");
							if (i < newTranslationSources.Count - 1)
							{
								translationListCmd.Append(",");
							}
						}
						translationListCmd.Append(")");

						conn = this.CreateConnection();
						using (DbCommand cmd = CreateCommand(translationListCmd.ToString(), conn))
						{
							AddWithValue(cmd, "oldID", toDeleteID);
							using (DbDataReader reader = cmd.ExecuteReader())
							{
								while (reader.Read())
								{
									int transID = reader.GetInt32(0);
									translationsToDelete.Add(transID);
								}
							}
						}
						if (conn != this.Connection)
						{
							conn.Dispose();
						}

						// Delete all translations in results
						foreach (int id in translationsToDelete)
						{
							// DeleteTranslation opens its own connection for each deletion.
							DeleteTranslation(id);
							if (!translationsRemoved.Contains(id))
							{
								translationsRemoved.Add(id);
							}
						}
					}

					// Replace all references of the segment with its parent
					string replaceSourceCmd = "UPDATE [Translations] SET [sourceSegment_id] = @newID WHERE [sourceSegment_id] = @oldID";

					// Only after the would-be repeats are gone are the remaining source references
					// moved to the kept segment.
					conn = this.CreateConnection();
					using (DbCommand cmd = CreateCommand(replaceSourceCmd, conn))
					{
						AddWithValue(cmd, "oldID", toDeleteID);
						AddWithValue(cmd, "newID", parentID);
						cmd.ExecuteNonQuery();
					}
					if (conn != this.Connection)
					{
						conn.Dispose();
					}

					// Get all new translation origins
					List<int> newTranslationOrigins = new List<int>();
					// The same process runs for the target side: sources already translated into
					// the kept segment.
					string originListCmd = "SELECT sourceSegment_id FROM Translations WHERE targetSegment_id = @newID";

					conn = this.CreateConnection();
					using (DbCommand cmd = CreateCommand(originListCmd, conn))
					{
						AddWithValue(cmd, "newID", parentID);
						using (DbDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								int sourceID = reader.GetInt32(0);
								newTranslationOrigins.Add(sourceID);
							}
						}
					}
					if (conn != this.Connection)
					{
						conn.Dispose();
					}

					// If 1 or more results:
					if (newTranslationOrigins.Count != 0)
					{
						List<int> translationsToDelete = new List<int>();

						// Get all translations that consist of any of the new translation origins and the old target
						StringBuilder translationListCmd = new StringBuilder();
						translationListCmd.Append("SELECT id FROM Translations WHERE targetSegment_id = @oldID AND sourceSegment_id IN (");
						for (int i = 0; i < newTranslationOrigins.Count; i++)
						{
							int id = newTranslationOrigins[i];
							translationListCmd.Append("'" + id + "'");
							if (i < newTranslationOrigins.Count - 1)
							{
								translationListCmd.Append(",");
							}
						}
						translationListCmd.Append(")");

						conn = this.CreateConnection();
						using (DbCommand cmd = CreateCommand(translationListCmd.ToString(), conn))
						{
							AddWithValue(cmd, "oldID", toDeleteID);
							using (DbDataReader reader = cmd.ExecuteReader())
							{
								while (reader.Read())
								{
									int transID = reader.GetInt32(0);
									translationsToDelete.Add(transID);
								}
							}
						}
						if (conn != this.Connection)
						{
							conn.Dispose();
						}

						// Delete all translations in results
						foreach (int id in translationsToDelete)
						{
							DeleteTranslation(id);
							if (!translationsRemoved.Contains(id))
							{
								translationsRemoved.Add(id);
							}
						}
					}

					// Replace all references of the segment with its parent
					string replaceTargetCmd = "UPDATE [Translations] SET [targetSegment_id] = @newID WHERE [targetSegment_id] = @oldID";

					// Remaining target references move to the kept segment.
					conn = this.CreateConnection();
					using (DbCommand cmd = CreateCommand(replaceTargetCmd, conn))
					{
						AddWithValue(cmd, "oldID", toDeleteID);
						AddWithValue(cmd, "newID", parentID);
						cmd.ExecuteNonQuery();
					}
					if (conn != this.Connection)
					{
						conn.Dispose();
					}
				}
			}

			// Delete all old segments that had their use replaced
			foreach (int toDelete in deletions.Keys)
			{
				// Duplicates are deleted only after every translation has been repointed, so no
				// translation is left referring to a deleted segment.
				if (parents[toDelete] != -1)
				{
					DeleteSegment(toDelete);

					if (!segmentsRemoved.Contains(toDelete))
					{
						segmentsRemoved.Add(toDelete);
					}
				}
			}

			// Reports how many distinct translations and segments were removed.
			UserAssistent confirmer = new UserAssistent();
			confirmer.ConfirmOK(string.Format("{0} duplicate translations and {1} linked identical segments were removed.", translationsRemoved.Count, segmentsRemoved.Count));
		}

		/// <summary>
		/// Deletes every segment matching the metadata filters together with all its translations,
		/// and also deletes the other side of each translation when nothing else uses it. With no
		/// settings, no filters or an invalid date, nothing is deleted.
		/// </summary>
		public void PerformCleanupDeletions(Registry metadataSettings)
		{
			if (metadataSettings == null)
			{
				return;
			}
			Dictionary<int, string> pairsToDelete = this.GetSegmentsWithMetadata(metadataSettings);
			if (pairsToDelete == null)
			{
				return;
			}
			foreach (int deleteSegment in pairsToDelete.Keys)
			{
				// Obtain all translations for this segment
				List<int> translationIDs = this.GetAllTranslationIdForSegmentWithId(deleteSegment);

				// Delete each one, count # of translations attached to each side, if <=0, move it as well.
				foreach (int transID in translationIDs)
				{
					KeyValuePair<int, int> segmentsLost = this.DeleteTranslation(transID);
					// The side equal to the segment being deleted is skipped here; it is removed
					// after the loop once its translation count is 0.
					if (segmentsLost.Key != deleteSegment && this.GetTranslationCountForSegmentWithID(segmentsLost.Key) == 0)
					{
						this.DeleteSegment(segmentsLost.Key);
					}
					if (segmentsLost.Value != deleteSegment && this.GetTranslationCountForSegmentWithID(segmentsLost.Value) == 0)
					{
						this.DeleteSegment(segmentsLost.Value);
					}
				}

				// After removing translation holders, make sure the original is removed
				if (GetTranslationCountForSegmentWithID(deleteSegment) == 0)
				{
					this.DeleteSegment(deleteSegment);
				}
			}
		}

		/// <summary>
		/// Replaces text inside every segment matching the metadata filters, keeping tags, and
		/// rewrites only segments whose tagged text actually changed. Both texts must be non-blank;
		/// otherwise a message is shown and nothing changes.
		/// </summary>
		public void PerformCleanupFindReplace(Registry metadataSettings)
		{
			if (metadataSettings == null)
			{
				return;
			}

			UserAssistent confirmer = new UserAssistent();

			string textToChange = metadataSettings.GetString("OldText", null);
			string replacementText = metadataSettings.GetString("NewText", null);

			if (string.IsNullOrWhiteSpace(textToChange) || string.IsNullOrWhiteSpace(replacementText))
			{
				confirmer.ConfirmOK("\"Text to replace\" and \"New text\" fields may not be left blank.");
				return;
			}

			Dictionary<int, string> changeCandidates = GetSegmentsWithMetadata(metadataSettings);

			if (changeCandidates == null)
			{
				return;
			}

			Dictionary<int, ITokenizedString> newSegments = new Dictionary<int, ITokenizedString>();

			foreach (int key in changeCandidates.Keys)
			{
				// Build tokenized segment from raw text
				string candidateText = changeCandidates[key];
				// The stored raw text is parsed with its tags so the replacement acts on text
				// while the tags stay in place.
				ITokenizedString candidateSegment = TokenizedString.CreateFromTagged(candidateText);

				// Perform replacement to get new segment
				ITokenizedString replacedSegment = candidateSegment.ReplaceText(textToChange, replacementText);

				// If new segment is different from previous segment, add to bulk editing dictionary
				if (!candidateText.Equals(replacedSegment.TaggedString))
				{
					newSegments.Add(key, replacedSegment);
				}
			}

			// Perform all bulk updates
			foreach (int key in newSegments.Keys)
			{
				// Passing null keeps each segment's language; ChangeSegmentText rewrites its hash,
				// texts and markup with the current time.
				this.ChangeSegmentText(key, newSegments[key], null, DateTime.Now);
			}

			return;
		}

		/// <summary>
		/// Returns segment id to raw text for segments matching the filters in metadataSettings, or
		/// null when no filter is set or a date is invalid. A filter is absent only when the
		/// setting is null, so an empty string filters on an empty value. Text filters match
		/// exactly; the language filter "ALL" applies no language condition. Date ranges are
		/// checked in memory.
		/// </summary>
		private Dictionary<int,string> GetSegmentsWithMetadata(Registry metadataSettings)
		{
			Dictionary<int, string> result = new Dictionary<int, string>();

			string langFilter = metadataSettings.GetString("Language", null);
			string createdByFilter = metadataSettings.GetString("Creator", null);
			string projectFilter = metadataSettings.GetString("Project", null);
			string domainFilter = metadataSettings.GetString("Domain", null);
			string clientFilter = metadataSettings.GetString("Client", null);
			string documentFilter = metadataSettings.GetString("Document", null);
			string lastModifiedFilter = metadataSettings.GetString("LastModifier", null);
			string dateCreatedStart = metadataSettings.GetString("DateCreatedStart", null);
			string dateCreatedEnd = metadataSettings.GetString("DateCreatedEnd", null);
			string dateModifiedStart = metadataSettings.GetString("DateModifiedStart", null);
			string dateModifiedEnd = metadataSettings.GetString("DateModifiedEnd", null);

			// Detect which filters are present
			bool useLangFilter = (langFilter != null);
			bool useCreatedByFilter = (createdByFilter != null);
			bool useProjectFilter = (projectFilter != null);
			bool useDomainFilter = (domainFilter != null);
			bool useClientFilter = (clientFilter != null);
			bool useDocumentFilter = (documentFilter != null);
			bool useLastModifiedFilter = (lastModifiedFilter != null);
			bool useCreatedFilter = (dateCreatedEnd != null || dateCreatedStart != null);
			bool useModifiedFilter = (dateModifiedEnd != null || dateModifiedStart != null);

			// If no filters are present, return null - entire db will be cleaned
			if (!useLangFilter && !useCreatedByFilter && !useProjectFilter && !useDomainFilter && !useClientFilter && !useDocumentFilter && !useLastModifiedFilter && !useCreatedFilter && !useModifiedFilter)
			{
				// Callers treat null as nothing to do and return without changing the database.
				return null;
			}


			DateTime createdStart = new DateTime(1, 1, 1);

			DateTime createdEnd = DateTime.Now.AddYears(1);

			DateTime modifiedStart = new DateTime(1, 1, 1);

			DateTime modifiedEnd = DateTime.Now.AddYears(1);

			// Check to see if the dates are formatted correctly.
			UserAssistent assistent = new UserAssistent();
			
			// Unlike MetadataSearch, an invalid date stops the whole operation after the message.
			if (!string.IsNullOrEmpty(dateCreatedStart) && !DateTime.TryParse(dateCreatedStart, out createdStart))
			{
				assistent.ConfirmOK("The 'Created On' start date was entered incorrectly.");
				return null;
			}
			if (!string.IsNullOrEmpty(dateCreatedEnd) && !DateTime.TryParse(dateCreatedEnd, out createdEnd))
			{
				assistent.ConfirmOK("The 'Created On' end date was entered incorrectly.");
				return null;
			}
			if (!string.IsNullOrEmpty(dateModifiedStart) && !DateTime.TryParse(dateModifiedStart, out modifiedStart))
			{
				assistent.ConfirmOK("The 'Modified On' start date was entered incorrectly.");
				return null;
			}
			if (!string.IsNullOrEmpty(dateModifiedEnd) && !DateTime.TryParse(dateModifiedEnd, out modifiedEnd))
			{
				assistent.ConfirmOK("The 'Modified On' end date was entered incorrectly.");
				return null;
			}

			StringBuilder sbCommand = new StringBuilder();

			sbCommand.AppendLine("SELECT sub.SegmentID, sub.Created, sub.Modified, sub.DisplayText, sub.RawText FROM (");

			StringBuilder coreQuery = new StringBuilder();
			coreQuery.AppendLine("SELECT segment.id as 'SegmentID', segment.CreatedOn as 'Created', segment.ModifiedOn as 'Modified', segment.SegmentText as 'DisplayText', segment.RawText as 'RawText' ");
			coreQuery.AppendLine("FROM Segments segment ");

			if (useLangFilter && langFilter != "ALL")
			{
				coreQuery.AppendLine("INNER JOIN Languages language ON (segment.language_id = language.id) ");
			}

			// The always-true condition lets every filter below begin with AND.
			coreQuery.AppendLine( "WHERE segment.id = segment.id ");

			if (useLangFilter && langFilter != "ALL")
			{
				coreQuery.AppendLine( "AND language.Code = @langCode" );
			}

			if (useCreatedByFilter)
			{
				coreQuery.AppendLine("AND segment.Creator = @creator ");
			}
			if (useProjectFilter)
			{
				coreQuery.AppendLine("AND segment.Project = @project ");
			}
			if (useDomainFilter)
			{
				coreQuery.AppendLine("AND segment.Domain = @domain ");
			}
			if (useClientFilter)
			{
				coreQuery.AppendLine("AND segment.Client = @client ");
			}
			if (useDocumentFilter)
			{
				coreQuery.AppendLine("AND segment.Document = @document ");
			}
			if (useLastModifiedFilter)
			{
				coreQuery.AppendLine("AND segment.LastModifier = @lastModifier");
			}

			sbCommand.Append(coreQuery);
			sbCommand.AppendLine(") AS sub ");

			string cmd = sbCommand.ToString();
			DbConnection conn = this.CreateConnection();
			using (DbCommand command = CreateCommand(cmd, conn))
			{
				if (useLangFilter && langFilter != "ALL")
				{
					AddWithValue(command, "langCode", langFilter);
				}
				if (useCreatedByFilter)
				{
					AddWithValue(command, "creator", createdByFilter);
				}
				if (useProjectFilter)
				{
					AddWithValue(command, "project", projectFilter);
				}
				if (useDomainFilter)
				{
					AddWithValue(command, "domain", domainFilter);
				}
				if (useClientFilter)
				{
					AddWithValue(command, "client", clientFilter);
				}
				if (useDocumentFilter)
				{
					AddWithValue(command, "document", documentFilter);
				}
				if (useLastModifiedFilter)
				{
					AddWithValue(command, "lastModifier", lastModifiedFilter);
				}

				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						int segmentID = reader.GetInt32(0);
						// A value that is not a DateTime, such as DBNull, becomes null, which
						// fails any active date range.
						DateTime? creationTime = reader.GetValue(1) as DateTime?;
						DateTime? lastModified = reader.GetValue(2) as DateTime?;
						string displayText = reader.GetString(3);
						string rawText = reader.GetString(4);

						// Do inline meta-data filtering
						bool inCreatedRange = !useCreatedFilter || (creationTime != null && DateTime.Compare((DateTime)creationTime, createdStart) > 0 && DateTime.Compare((DateTime)creationTime, createdEnd) < 0);
						// Both bounds are exclusive: a segment created exactly at createdStart is
						// outside the range. Without a date filter every segment is in range.
						bool inModifiedRange = !useModifiedFilter || (lastModified != null && DateTime.Compare((DateTime)lastModified, modifiedStart) > 0 && DateTime.Compare((DateTime)lastModified, modifiedEnd) < 0);

						if (inCreatedRange)
						{
							if (inModifiedRange)
							{
								if (!result.ContainsKey(segmentID))
								{
									result.Add(segmentID, rawText);
								}
							}
						}
					}
				}
			}
			if (conn != this.Connection)
			{
				conn.Dispose();
			}

			return result;
		}

		/// <summary>
		/// Lists each distinct language pair that translations use, with English names. A name
		/// starting with "Unknown" is replaced by the language code. Any exception while querying
		/// is caught, and the pairs read up to that point are returned.
		/// </summary>
		public List<LanguagePair> GetLanguagePairs()
		{
			List<LanguagePair> pairs = new List<LanguagePair>();

			string cmd = "SELECT DISTINCT sl.[Code] as 'orig', sl.[EnglishName], tl.[Code] as 'trans', " +
				"tl.[EnglishName] FROM [Translations] as t INNER JOIN [Segments] as ss ON " +
				"t.[sourceSegment_id] = ss.id INNER JOIN [Segments] as ts ON t.[targetSegment_id] =" +
				" ts.id INNER JOIN [Languages] as sl ON ss.[language_id] = sl.id INNER JOIN [Languages]" +
				" as tl ON ts.[language_id] = tl.id ORDER BY 'orig', 'trans'";

			DbConnection connection = this.CreateConnection();
			try
			{
				try
				{
					using ( DbCommand command = CreateCommand( cmd, connection ) )
					{
						using ( DbDataReader reader = command.ExecuteReader() )
						{
							while ( reader.Read() )
							{
								XmlLanguage original = new XmlLanguage();
								original.Code = reader.GetString( 0 );
								original.Language = reader.GetString( 1 );
								// This prevents languages from saving updated as "Unknown", as at the time of search the ASCII maps hadn't been updated.
								if (original.Language.StartsWith("Unknown"))
								{
									original.Language = original.Code;
								}
								XmlLanguage translation = new XmlLanguage();
								translation.Code = reader.GetString( 2 );
								translation.Language = reader.GetString( 3 );
								// This prevents languages from saving updated as "Unknown", as at the time of search the ASCII maps hadn't been updated.
								if (translation.Language.StartsWith("Unknown"))
								{
									translation.Language = translation.Code;
								}

								pairs.Add( new LanguagePair( original, translation ) );
							}
						}
					}
				}
				catch ( Exception )
				{
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
			return pairs;
		}

		// Returns a list of all values used within the given container that match the provided subfield.
		// Useful for obtaining a list of all usernames or times a text has been ised
		public List<string> GetAllValues( string subfield, string container )
		{
			// Closing brackets are doubled so each name stays inside its bracket quoting; a null
			// name becomes empty.
			string safeSubfield = ( subfield ?? string.Empty ).Replace( "]", "]]" );
			string safeContainer = ( container ?? string.Empty ).Replace( "]", "]]" );
			string cmdText = "SELECT DISTINCT c.[" + safeSubfield + "] FROM [" + safeContainer + "] c";

			List<string> result = new List<string>();
			DbConnection conn = this.CreateConnection();
			using ( DbCommand cmd = CreateCommand( cmdText, conn ) )
			{
				using ( DbDataReader reader = cmd.ExecuteReader() )
				{
					while ( reader.Read() )
					{
						if ( !reader.IsDBNull( 0 ) )
						{
							// Null values are skipped; the column must hold text, since GetString
							// reads it.
							result.Add( reader.GetString( 0 ) );
						}
					}
				}
			}
			if ( conn != this.Connection )
			{
				conn.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Inside a transaction every method gets the transaction's connection, so its commands are
		/// part of that transaction; a transaction without a connection throws. Otherwise a new
		/// connection is opened. Callers dispose the result only when it differs from Connection.
		/// </summary>
		public override DbConnection CreateConnection()
		{
			if ( Transaction != null )
			{
				if ( Transaction.Connection != null )
				{
					return Transaction.Connection;
				}
				throw new Exception();
			}

			DbConnection result = base.CreateConnection();
			result.Open();

			return result;
		}
		#region Load Additional Data Helper methods
		/// <summary>
		/// Each read runs a COUNT query; nothing is cached.
		/// </summary>
		public int TranslationCount
		{
			get
			{
				return this.GetRowCount( "Translations" );
			}
		}

		public int SegmentCount
		{
			get
			{
				return this.GetRowCount( "Segments" );
			}
		}

		/// <summary>
		/// Counts languages that at least one segment uses, not rows in Languages.
		/// </summary>
		public int UsedLanguageCount
		{
			get
			{
				string sql = "SELECT COUNT(DISTINCT [language_id]) FROM [Segments]";

				DbConnection connection = this.CreateConnection();
				try
				{
					using ( DbCommand command = CreateCommand( sql, connection ) )
					{
						using ( DbDataReader reader = command.ExecuteReader() )
						{
							if ( reader.Read() && !reader.IsDBNull( 0 ) )
							{
								return reader.GetInt32( 0 );
							}
						}
					}
				}
				finally
				{
					if ( connection != this.Connection )
					{
						connection.Dispose();
					}
				}
				return 0;
			}
		}

		/// <summary>
		/// Returns 0 when the count cannot be read. The table name goes into the SQL text inside
		/// brackets.
		/// </summary>
		private int GetRowCount( string tableName )
		{
			string sql = string.Format( "SELECT COUNT(*) FROM [{0}]", tableName );

			DbConnection connection = this.CreateConnection();
			try
			{
				using ( DbCommand command = CreateCommand( sql, connection ) )
				{
					using ( DbDataReader reader = command.ExecuteReader() )
					{
						if ( reader.Read() && !reader.IsDBNull( 0 ) )
						{
							return reader.GetInt32( 0 );
						}
					}
				}
			}
			finally
			{
				if ( connection != this.Connection )
				{
					connection.Dispose();
				}
			}
			return 0;
		}

		/// <summary>
		/// Rebuilds a segment's tags from its Markup rows in location order; schema versions below
		/// 2 have no markup, so the plain text is returned.
		/// </summary>
		private ITokenizedString BuildSegmentWithMarkup(int segmentID, string segmentText)
		{
			if (this.SchemaVersion < 2)
			{
				return new TokenizedString(segmentText);
			}
			string sql = "SELECT [TokenId], [Type], [Location], [Text] " +
				"FROM [Markup] WHERE [segment_id] = @segmentID ORDER BY [Location] ASC";

			IList<ITagToken> tags = new List<ITagToken>();

			DbConnection connection = this.CreateConnection();
			try
			{
				using (DbCommand command = CreateCommand(sql, connection))
				{
					AddWithValue(command, "segmentID", segmentID);
					using (DbDataReader reader = command.ExecuteReader())
					{
						while ( reader.Read() )
						{
							int tokenID = reader.GetInt32(0);
							TagType type = (TagType)reader.GetInt16(1);
							int location = reader.GetInt32(2);
							string content = reader.GetString(3);
							TagToken tag = new TagToken(location, content, type, tokenID);
							// A stored location past the end of the text, or pointing at a
							// character that is not the tag's marker, is moved to the last
							// character. For a 20-character text, location 25 becomes 19. Negative
							// locations are kept as stored.
							if (location >= segmentText.Length || (location >= 0 && segmentText[location] != tag.Marker[0]))
							{
								tag.Location = location = segmentText.Length - 1;
							}
							tags.Add( tag );
						}
					}
				}
			}
			finally
			{
				if (connection != this.Connection)
				{
					connection.Dispose();
				}
			}
			return new TokenizedString(segmentText, tags);
		}

		/// <summary>
		/// Adds one queued markup row per tag, keyed by the segment's local id, with the tag type
		/// stored as a number.
		/// </summary>
		private void BulkStoreMarkup(int segmentID, TokenizedString segment)
		{
			foreach (TagToken tag in segment.Tags)
			{
				DataRow newRow = this.BulkInsertMarkup.NewRow();
				newRow["segmentID"] = segmentID;
				newRow["tokenID"] = tag.ID;
				newRow["type"] = (short)tag.Type;
				newRow["location"] = tag.Location;
				newRow["text"] = tag.Content;

				this.BulkInsertMarkup.Rows.Add(newRow);
			}
		}

		/// <summary>
		/// Reads the whole Markup table once, ordered by segment and location, and keeps only rows
		/// for the given segment ids, applying the same location repair as BuildSegmentWithMarkup.
		/// An empty dictionary returns an empty result without querying.
		/// </summary>
		private Dictionary<int, IList<ITagToken>> GetSegmentsMarkup(Dictionary<int, string> segments)
		{
			Dictionary<int, IList<ITagToken>> result = new Dictionary<int, IList<ITagToken>>();
			if (segments.Count > 0)
			{
				string sql = "SELECT [Segment_id], [TokenId], [Type], [Location], [Text] " +
				"FROM [Markup] ORDER BY [segment_ID], [Location] ASC";

				DbConnection connection = this.CreateConnection();
				try
				{
					using (DbCommand command = CreateCommand(sql, connection))
					{

						using (DbDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								if (segments.ContainsKey(reader.GetInt32(0)))
								{
									// The first row for a segment starts a new list; later rows
									// add to the list already stored under that id.
									List<ITagToken> tags = result.ContainsKey(reader.GetInt32(0)) ? result[reader.GetInt32(0)] as List<ITagToken> : new List<ITagToken>();

									string segmentText = segments[reader.GetInt32(0)];

									int tokenID = reader.GetInt32(1);
									TagType type = (TagType)reader.GetInt16(2);
									int location = reader.GetInt32(3);
									string content = reader.GetString(4);
									TagToken tag = new TagToken(location, content, type, tokenID);
									if (location >= segmentText.Length || (location >= 0 && segmentText[location] != tag.Marker[0]))
									{
										tag.Location = location = segmentText.Length - 1;
									}
									tags.Add(tag);
									result[reader.GetInt32(0)] = tags;
								}
							}
						}
					}
				}
				finally
				{
					if (connection != this.Connection)
					{
						connection.Dispose();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Replaces all stored markup of a segment with the segment's current tags. A null segment,
		/// which also results when the value passed was not a TokenizedString, leaves the existing
		/// markup in place.
		/// </summary>
		private void StoreMarkup(int segmentID, TokenizedString segment)
		{
			if (null == segment)
			{
				return; // No markup to store.
			}
			// If we are updating, delete the markup from the table.
			this.DeleteMarkup(segmentID);

			string sql = "INSERT INTO [Markup] " +
				"([segment_id], [TokenId], [Type], [Location], [Text]) VALUES " +
				"(@segmentID, @tokenID, @type, @location, @text)";

			DbConnection connection = this.CreateConnection();
			// Tag locations are brought up to date before they are written.
			segment.UpdateLocationsAfterSplit();
			try
			{
				foreach (TagToken tag in segment.Tags)
				{
					using (DbCommand command = CreateCommand(sql, connection))
					{
						AddWithValue(command, "segmentID", segmentID);
						AddWithValue(command, "tokenID", tag.ID);
						AddWithValue(command, "type", tag.Type);
						AddWithValue(command, "location", tag.Location);
						AddWithValue(command, "text", tag.Content);

						int lines = command.ExecuteNonQuery();
						if (lines < 0)
						{
							// A negative affected count stops the loop with an exception, leaving
							// the tags already written in place.
							throw new ApplicationException();
						}
					}
				}
			}
			finally
			{
				if (connection != this.Connection)
				{
					connection.Dispose();
				}
			}
		}

		/// <summary>
		/// Removes every Markup row of the segment; DeleteSegment and StoreMarkup call it first.
		/// </summary>
		private void DeleteMarkup(int segmentID)
		{
			string sql = "DELETE FROM [Markup] WHERE [segment_id] = @segmentID";

			DbConnection connection = this.CreateConnection();
			try
			{
				using (DbCommand command = CreateCommand(sql, connection))
				{
					AddWithValue(command, "segmentID", segmentID);

					command.ExecuteNonQuery();
				}
			}
			finally
			{
				if (connection != this.Connection)
				{
					connection.Dispose();
				}
			}
		}
		#endregion Load Additional Data Helper methods

		#region Interface Methods
		/// <summary>
		/// The interface members forward to the base wrapper without adding behavior.
		/// </summary>
		DbConnection ILingoTranslationMemoryDatabaseWrapper.Connection
		{
			get
			{
				return base.Connection;
			}
		}

		bool ILingoTranslationMemoryDatabaseWrapper.Pooling
		{
			get
			{
				return base.Pooling;
			}
			set
			{
				base.Pooling = value;
			}
		}
		bool ILingoTranslationMemoryDatabaseWrapper.TryConnect()
		{
			return base.TryConnect();
		}
		bool ILingoTranslationMemoryDatabaseWrapper.ConnectIfNeeded()
		{
			return base.ConnectIfNeeded();
		}
		#endregion Interface Methods
		#endregion Private/Protected Methods
		
		#region BulkInsert Methods && Variables

		/// <summary>
		/// Returns a data table that contains the layout for bulk inserting Segments
		/// </summary>

		private DataTable BulkInsertSegments
		{
			// Built on first use, and rebuilt whenever the field is null or has lost its columns,
			// as after RollBackTransaction sets it to null. The column names must match the keys
			// written in BulkSegmentInsert and read in DoBulkInserts.
			get
			{
				if (this.mBulkInsertSegments == null || this.mBulkInsertSegments.Columns.Count == 0)
				{
					this.mBulkInsertSegments = new DataTable("Segments");
					this.mBulkInsertSegments.Columns.Add("id", typeof(int));
					this.mBulkInsertSegments.Columns.Add("language_id", typeof(int));
					this.mBulkInsertSegments.Columns.Add("SegmentText");
					this.mBulkInsertSegments.Columns.Add("RawText");
					this.mBulkInsertSegments.Columns.Add("Hash", typeof(int));
					this.mBulkInsertSegments.Columns.Add("Length", typeof(int));
					this.mBulkInsertSegments.Columns.Add("Context");
					this.mBulkInsertSegments.Columns.Add("CreatedOn", typeof(DateTime));
					this.mBulkInsertSegments.Columns.Add("ModifiedOn", typeof(DateTime));
					this.mBulkInsertSegments.Columns.Add("Document");
					this.mBulkInsertSegments.Columns.Add("Project");
					this.mBulkInsertSegments.Columns.Add("Creator");
					this.mBulkInsertSegments.Columns.Add("Domain");
					this.mBulkInsertSegments.Columns.Add("Client");
					this.mBulkInsertSegments.Columns.Add("LastModifier");
				}
				return mBulkInsertSegments;
			}
			set
			{
				mBulkInsertSegments = value;
			}
			
		}

		/// <summary>
		/// Returns a data table that contains the layout for bulk inserting Translations
		/// </summary>
		private DataTable BulkInsertTranslations
		{
			// Same lazy layout for queued translations; the column names must match
			// BulkTranslationInsert and DoBulkInserts.
			get
			{
				if (this.mBulkInsertTranslations == null || this.mBulkInsertTranslations.Columns.Count == 0)
				{
					this.mBulkInsertTranslations = new DataTable("Segments");
					this.mBulkInsertTranslations.Columns.Add("id", typeof(int));
					this.mBulkInsertTranslations.Columns.Add("sourceSegment_id", typeof(int));
					this.mBulkInsertTranslations.Columns.Add("targetSegment_id", typeof(int));
					this.mBulkInsertTranslations.Columns.Add("createdOn", typeof(DateTime));
					this.mBulkInsertTranslations.Columns.Add("creator");
				}
				return mBulkInsertTranslations;
			}
			set
			{
				mBulkInsertTranslations = value;
			}
		}
		/// <summary>
		/// Returns a data table that contains the layout for bulk inserting Markup
		/// </summary>
		private DataTable BulkInsertMarkup
		{
			// Same lazy layout for queued tags; BulkStoreMarkup and DoBulkInserts access these
			// columns by name.
			get
			{
				if (this.mBulkInsertMarkup == null || this.mBulkInsertMarkup.Columns.Count == 0)
				{
					this.mBulkInsertMarkup = new DataTable("Markup");
					this.mBulkInsertMarkup.Columns.Add("segmentID", typeof(int));
					this.mBulkInsertMarkup.Columns.Add("TokenID", typeof(int));
					this.mBulkInsertMarkup.Columns.Add("Type", typeof(int));
					this.mBulkInsertMarkup.Columns.Add("Location", typeof(int));
					this.mBulkInsertMarkup.Columns.Add("Text", typeof(string));
				}
				return mBulkInsertMarkup;
			}
			set
			{
				mBulkInsertMarkup = value;
			}
		}

		private int NewSegmentId
		{
			// A value of 0 means unseeded, so the getter reads MAX(id) from Segments; the bulk
			// insert sets it to 0 whenever the queue is empty so the seed stays current.
			get
			{
				if (this.mNewSegmentId == 0)
				{
					this.mNewSegmentId = this.GetMaxIdForTable("Segments");
				}
				return this.mNewSegmentId;
			}
			set
			{
				this.mNewSegmentId = value;
			}
		}

		private int NewTranslationId
		{
			// Seeded the same way from MAX(id) of Translations.
			get
			{
				if (this.mNewTranslationId == 0)
				{
					this.mNewTranslationId = this.GetMaxIdForTable("Translations");
				}
				return this.mNewTranslationId;
			}
			set
			{
				this.mNewTranslationId = value;
			}
		}
		#endregion BulkInsert Methods && Variables
		#region ComplexReferenceData
		/// <summary>
		/// Language code to Languages id, filled by FindLanguage and kept for the instance's
		/// lifetime.
		/// </summary>
		private Dictionary<string, int> CachedLanguages { get; set; }
		private List<string> BulkInsertSegmentsHashAndLanguage { get; set; }
		#endregion ComplexReferenceData    
	}
}
