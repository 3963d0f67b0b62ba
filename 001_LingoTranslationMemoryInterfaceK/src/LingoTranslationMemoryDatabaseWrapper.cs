using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

using System.Windows.Forms;
using System.Data.Linq;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// Holds the shared connection and transaction through its DatabaseWrapper base and adds
	/// per-instance state: a language-id cache, a lazily read schema version, id counters and the
	/// three staging tables for bulk import.
	/// </summary>
	public class LingoTranslationMemoryDatabaseWrapper : DatabaseWrapper, ILingoTranslationMemoryDatabaseWrapper
	{
		/// <summary>
		/// Counts every row in the Translations table on each read; nothing is cached.
		/// </summary>
		public int TranslationCount
		{
			get
			{
				return GetRowCount("Translations");
			}
		}
		
		/// <summary>
		/// Counts every row in the Segments table on each read; nothing is cached.
		/// </summary>
		public int SegmentCount
		{
			get
			{
				return GetRowCount("Segments");
			}
		}
		
		/// <summary>
		/// Counts the distinct languages that segments actually use, which can be fewer than the
		/// rows in Languages, since language rows are added on first use and are not removed here.
		/// </summary>
		public int UsedLanguageCount
		{
			get
			{
				// The query always yields one row, so the zero at the end is reached only if the
				// reader reports nothing or a NULL.
				string sql = "SELECT COUNT(DISTINCT [language_id]) FROM [Segments]";
				DbConnection dbConnection = this.CreateConnection();
				
				try
				{
					using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
					{
						using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
						{
							if (dbDataReader.Read() && !dbDataReader.IsDBNull(0))
							{
								return dbDataReader.GetInt32(0);
							}
						}
					}
				}
				finally
				{
					// The shared Connection stays open for later calls; only a connection opened
					// just for this query is disposed here.
					if (this.Connection != dbConnection)
					{
						dbConnection.Dispose();
					}
				}
				// Reached only when the reader yields no row or a NULL count.
				return 0;
			}
		}
		
		/// <summary>
		/// Shared by TranslationCount and SegmentCount. The table name goes into the SQL text
		/// inside brackets rather than as a parameter, so callers pass fixed table names only.
		/// </summary>
		private int GetRowCount(string tableName)
		{
			// For "Segments" this becomes SELECT COUNT(*) FROM [Segments].
			string sql = string.Format("SELECT COUNT(*) FROM [{0}]", tableName);
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						if (dbDataReader.Read() && !dbDataReader.IsDBNull(0))
						{
							return dbDataReader.GetInt32(0);
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			return 0;
		}
		
		/// <summary>
		/// Rebuilds a segment's tagged form from its plain SegmentText and its rows in the Markup
		/// table. GetExactTranslations, GetRelevantTranslations, GetSubsegmentMatches,
		/// FindExactSegmentPairs and FindMatchesBySegmentID all call it once per segment, so each
		/// call runs its own query.
		/// </summary>
		private ITokenizedString BuildSegmentWithMarkup(int segmentID, string segmentText)
		{
			// Databases older than schema 2 have no markup to read, so the text comes back without
			// tags.
			if (this.SchemaVersion < 2)
			{
				return new TokenizedString(segmentText);
			}
			// Rows come back in order of position, so the tag list is built left to right.
			string sql = "SELECT [TokenId], [Type], [Location], [Text] FROM [Markup] WHERE [segment_id] = @segmentID ORDER BY [Location] ASC";		
			IList<ITagToken> tags = new List<ITagToken>();
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, "segmentID", segmentID);
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						while (dbDataReader.Read())
						{
							int tokenID = dbDataReader.GetInt32(0);
							// Type is read as a 16-bit value and cast straight to TagType;
							// whatever the column holds becomes the enum value.
							TagType type = (TagType)dbDataReader.GetInt16(1);
							int location = dbDataReader.GetInt32(2);
							string content = dbDataReader.GetString(3);
							TagToken tagToken = new TagToken(location, content, type, tokenID);
							// A tag must sit on a character matching the first character of its
							// marker. When the stored location is past the end, or points at some
							// other character, the tag is moved to the last character. For
							// example, with text of length 10 and a stored location of 12, the tag
							// ends up at 9. A negative location is left as it is.
							if (location >= segmentText.Length || (location >= 0 && segmentText[location] != tagToken.Marker[0]))
							{
								// Both the token and the local variable get the new position. For
								// empty text this gives -1.
								tagToken.Location = (location = (segmentText.Length - 1));
							}
							tags.Add(tagToken);
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			return new TokenizedString(segmentText, tags);
		}
		
		/// <summary>
		/// Stages one Markup row per tag of a bulk-inserted segment. Nothing reaches the database
		/// until DoBulkInserts copies BulkInsertMarkup.
		/// </summary>
		private void BulkStoreMarkup(int segmentID, TokenizedString segment)
		{
			foreach (TagToken tagToken in segment.Tags)
			{
				// Rows go into the table returned by the BulkInsertMarkup getter, which builds a
				// fresh, empty table whenever the old one has been cleared.
				DataRow dataRow = this.BulkInsertMarkup.NewRow();
				dataRow["segmentID"] = segmentID;
				dataRow["tokenID"] = tagToken.ID;
				dataRow["type"] = tagToken.Type;
				dataRow["location"] = tagToken.Location;
				dataRow["text"] = tagToken.Content;
				this.BulkInsertMarkup.Rows.Add(dataRow);
			}
		}
		
		/// <summary>
		/// Batch form of BuildSegmentWithMarkup used by MetadataSearch. It takes a map of segment
		/// id to segment text and returns, for each id that has markup, its tags in order of
		/// position. Ids without markup get no entry at all.
		/// </summary>
		private Dictionary<int, IList<ITagToken>> GetSegmentsMarkup(Dictionary<int, string> segments)
		{
			Dictionary<int, IList<ITagToken>> result = new Dictionary<int, IList<ITagToken>>();
			// An empty request returns an empty map without touching the database.
			if (segments.Count > 0)
			{
				// The whole Markup table is read, ordered by segment and then by position, and
				// rows for segments that were not asked for are skipped on the client. This costs
				// one query in place of one per segment.
				string sql = "SELECT [Segment_id], [TokenId], [Type], [Location], [Text] FROM [Markup] ORDER BY [segment_ID], [Location] ASC";		
				DbConnection dbConnection = this.CreateConnection();
				
				try
				{
					using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
					{
						using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
						{
							while (dbDataReader.Read())
							{
								// Only segments named in the request are kept.
								if (segments.ContainsKey(dbDataReader.GetInt32(0)))
								{
									// Reuses the list already started for this segment, or starts
									// a new one on its first row.
									List<ITagToken> tags = result.ContainsKey(dbDataReader.GetInt32(0)) ? (result[dbDataReader.GetInt32(0)] as List<ITagToken>) : new List<ITagToken>();
									string segmentText = segments[dbDataReader.GetInt32(0)];
									int tokenID = dbDataReader.GetInt32(1);
									TagType type = (TagType)dbDataReader.GetInt16(2);
									int location = dbDataReader.GetInt32(3);
									string content = dbDataReader.GetString(4);
									TagToken tagToken = new TagToken(location, content, type, tokenID);
									// Same relocation rule as in BuildSegmentWithMarkup: a tag
									// that lies past the end of the text, or not on its marker
									// character, is moved to the last character.
									if (location >= segmentText.Length || (location >= 0 && segmentText[location] != tagToken.Marker[0]))
									{
										tagToken.Location = (location = segmentText.Length - 1);
									}
									tags.Add(tagToken);
									// Writes the list back even when it already existed, which is
									// harmless because it is the same list object.
									result[dbDataReader.GetInt32(0)] = tags;
								}
							}
						}
					}
				}
				finally
				{
					if (this.Connection != dbConnection)
					{
						dbConnection.Dispose();
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Replaces every markup row of one segment with the tags of the given string. Callers pass
		/// the result of an 'as TokenizedString' cast, so any other ITokenizedString arrives as
		/// null.
		/// </summary>
		private void StoreMarkup(int segmentID, TokenizedString segment)
		{
			// A null segment leaves existing markup untouched.
			if (segment == null)
			{
				return;
			}
			// Old rows are deleted first so that storing again replaces the markup instead of
			// piling up duplicates.
			this.DeleteMarkup(segmentID);
			string sql = "INSERT INTO [Markup] ([segment_id], [TokenId], [Type], [Location], [Text]) VALUES (@segmentID, @tokenID, @type, @location, @text)";
			DbConnection dbConnection = this.CreateConnection();
			// Tag locations are brought up to date before they are written, so the stored
			// positions match the text as it stands now.
			segment.UpdateLocationsAfterSplit();
			try
			{
				DbCommand dbCommand;
				foreach (TagToken tagToken in segment.Tags)
				{
					// One INSERT command per tag, each disposed in the inner finally before the
					// next one is built.
					dbCommand = this.CreateCommand(sql, dbConnection);
					try
					{
						AddWithValue(dbCommand, "segmentID", segmentID);
						AddWithValue(dbCommand, "tokenID", tagToken.ID);
						AddWithValue(dbCommand, "type", tagToken.Type);
						AddWithValue(dbCommand, "location", tagToken.Location);
						AddWithValue(dbCommand, "text", tagToken.Content);
						// ExecuteNonQuery can return -1 for statements that report no row count; a
						// negative result is treated as a failed insert.
						if (dbCommand.ExecuteNonQuery() < 0)
						{
							throw new ApplicationException();
						}
					}
					finally
					{
						if (dbCommand != null)
						{
							dbCommand.Dispose();
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Removes all markup rows of one segment. StoreMarkup calls it before rewriting the
		/// markup, and DeleteSegment calls it before removing the segment row.
		/// </summary>
		private void DeleteMarkup(int segmentID)
		{
			string sql = "DELETE FROM [Markup] WHERE [segment_id] = @segmentID";
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, "segmentID", segmentID);
					dbCommand.ExecuteNonQuery();
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
		}
		
		/// <summary>
		/// Maps a language string, exactly as callers passed it, to its row id in Languages, so
		/// FindLanguage queries the database once per spelling. It is created by both constructors
		/// and is never cleared in this class.
		/// </summary>
		private Dictionary<string, int> CachedLanguages
		{
			get;
			set;
		}

		/// <summary>
		/// Null until SchemaVersion first reads it; after that it serves every later read.
		/// </summary>
		private int? mSchemaVersion;
		/// <summary>
		/// Last id handed out to a staged segment; zero means it must be read again from MAX(id) on
		/// the next access.
		/// </summary>
		private int mNewSegmentId;
		/// <summary>
		/// Last id handed out to a staged translation; zero means it must be read again from
		/// MAX(id) on the next access.
		/// </summary>
		private int mNewTranslationId;
		/// <summary>
		/// Staging tables for bulk import, built on demand by their properties and set back to null
		/// after DoBulkInserts or a rollback.
		/// </summary>
		private DataTable mBulkInsertTranslations;
		private DataTable mBulkInsertSegments;
		private DataTable mBulkInsertMarkup;
		
		/// <summary>
		/// The Type object of this class is a single shared instance, so locking on it would
		/// serialize work across every wrapper instance rather than just this one.
		/// </summary>
		protected object GlobalLock
		{
			get
			{
				return typeof(LingoTranslationMemoryDatabaseWrapper);
			}
		}
		
		/// <summary>
		/// Both constructors pass their connection details to the base class and set up an empty
		/// language cache.
		/// </summary>
		public LingoTranslationMemoryDatabaseWrapper(string server, IUrl url) : base(server, url)
		{
			this.CachedLanguages = new Dictionary<string, int>();
		}

		public LingoTranslationMemoryDatabaseWrapper(string sname, string dbname, string username, string password) : base(sname, dbname, username, password)
		{
			this.CachedLanguages = new Dictionary<string, int>();
		}

		/// <summary>
		/// Commits before closing, so pending transactional work is not dropped along with the
		/// connection.
		/// </summary>
		public void DisconnectWrapper()
		{
			CommitTransaction();
			Close();
		}
		
		/// <summary>
		/// Plain text search with no language filter and no paging; a rowsPerPage of 0 returns
		/// every match as one XmlDocument.
		/// </summary>
		public override XmlDocument Search(string filter)
		{
			return Search(filter, null, null, 0, 0).Document;
		}

		/// <summary>
		/// Text filter plus language pair with paging; all metadata filters are left off.
		/// </summary>
		public virtual TMXFile Search(string filter, string sourceLanguage, string targetLanguage, int offset, int rowsPerPage)
		{
			return MetadataSearch(null, null, null, null, null, null, null, null, null, null, null, filter, sourceLanguage, targetLanguage, offset, rowsPerPage);
		}
		
		/// <summary>
		/// Same search without a progress dialog.
		/// </summary>
		public virtual TMXFile MetadataSearch(string creator, string project, string domain, string client, string document, string lastModifier, string dateCreatedStart, string dateCreatedEnd, string dateModifiedStart, string dateModifiedEnd, string sortSelection, string filter, string sourceLanguage, string targetLanguage, int offset, int rowsPerPage)
		{
			return MetadataSearch(null, creator, project, domain, client, document, lastModifier, dateCreatedStart, dateCreatedEnd, dateModifiedStart, dateModifiedEnd, sortSelection, filter, sourceLanguage, targetLanguage, offset, rowsPerPage);
		}
		
		/// <summary>
		/// Runs a filtered and paged search over translation pairs and returns them as a TMX file.
		/// It builds one core query, counts its rows through GetCount, fetches a page, reads the
		/// rows through GetTranslationsFromReader, sorts, pages in memory when needed, then
		/// attaches markup to every variant. An empty or null criterion turns that filter off.
		/// </summary>
		public virtual TMXFile MetadataSearch(SearchStatusDialog dlg, string creator, string project, string domain, string client, string document, string lastModifier, string dateCreatedStart, string dateCreatedEnd, string dateModifiedStart, string dateModifiedEnd, string sortSelection, string filter, string sourceLanguage, string targetLanguage, int offset, int rowsPerPage)
		{
			// When a dialog is passed, its progress and status lines are updated at each stage.
			if (dlg != null)
			{
				dlg.SetProgress(0, 1);
				dlg.SetStatus("Processing search queries...");
				dlg.SetProgress2(0, 4);
				dlg.SetStatus2("");
			}
			
			bool searchOnCreator = !string.IsNullOrEmpty(creator);
			bool searchOnProject = !string.IsNullOrEmpty(project);
			bool searchOnDomain = !string.IsNullOrEmpty(domain);
			bool searchOnClient = !string.IsNullOrEmpty(client);
			bool searchOnDocument = !string.IsNullOrEmpty(document);
			bool searchOnLastModifier = !string.IsNullOrEmpty(lastModifier);
			bool searchOnDateCreated = !string.IsNullOrEmpty(dateCreatedStart) || !string.IsNullOrEmpty(dateCreatedEnd);
			bool searchOnDateModified = !string.IsNullOrEmpty(dateModifiedStart) || !string.IsNullOrEmpty(dateModifiedEnd);
			bool searchOnSourceLanguage = !string.IsNullOrEmpty(sourceLanguage);
			bool searchOnTargetLanguage = !string.IsNullOrEmpty(targetLanguage);
			// Sorting and the date range apply to the whole result, so such a search takes its page after them.
			bool pageAfterSorting = !string.IsNullOrEmpty(sortSelection) || searchOnDateCreated || searchOnDateModified;
			// A null filter becomes "*", which MakeFriendlyFilter hands to
			// SqlHelpers.WildcardToSqlLike.
			if (filter == null)
			{
				filter = "*";
			}
			// A filter without '*' becomes a contains match: "cat" turns into "%cat%".
			string friendlyFilter = MakeFriendlyFilter(filter);
			// The default window for both date filters runs from year 1 to one year after now, so
			// an open-ended range still covers every stored date.
			DateTime createdStart = new DateTime(1, 1, 1);
			DateTime createdEnd = DateTime.Now.AddYears(1), modifiedStart = new DateTime(1, 1, 1), modifiedEnd = DateTime.Now.AddYears(1);
			UserAssistent userAssistent = new UserAssistent();
			// A bad date shows a message and the search goes on. When TryParse fails it leaves the
			// out value at DateTime.MinValue.
			if (!string.IsNullOrEmpty(dateCreatedStart) && !DateTime.TryParse(dateCreatedStart, out createdStart))
			{
				userAssistent.ConfirmOK("The 'Created On' start date was entered incorrectly.");
			}
			if (!string.IsNullOrEmpty(dateCreatedEnd) && !DateTime.TryParse(dateCreatedEnd, out createdEnd))
			{
				userAssistent.ConfirmOK("The 'Created On' end date was entered incorrectly.");
			}
			if (!string.IsNullOrEmpty(dateModifiedStart) && !DateTime.TryParse(dateModifiedStart, out modifiedStart))
			{
				userAssistent.ConfirmOK("The 'Modified On' start date was entered incorrectly.");
			}
			if (!string.IsNullOrEmpty(dateModifiedEnd) && !DateTime.TryParse(dateModifiedEnd, out modifiedEnd))
			{
				userAssistent.ConfirmOK("The 'Modified On' end date was entered incorrectly.");
			}
			if (dlg != null)
			{
				dlg.SetProgress(0, 3);
				dlg.SetProgress2(1, 4);
				dlg.SetStatus("Building TM query...");
				dlg.SetStatus2("Querying database...");
			}
			// The TMX file is started from its template; the translation units are put into it at
			// the end.
			TMXFile tmxfile = new TMXFile();
			tmxfile.LoadTemplate();
			StringBuilder sbCommand = new StringBuilder();
			// TOP n is added only when the server does the paging. With rowsPerPage 10 and no sort
			// or date filter this gives "SELECT TOP 10 sub.SuggestionID, ...".
			sbCommand.AppendFormat("SELECT {0}sub.SuggestionID, sub.SuggestionCreatedOn, sub.SuggestionCreator, ", (rowsPerPage > 0 && !pageAfterSorting) ? string.Format("TOP {0} ", rowsPerPage) : "");
			sbCommand.AppendLine("sub.SourceSegment, sub.SourceID, sub.SourceCreated, sub.SourceModified, sub.SourceLastModifier, ");
			sbCommand.AppendLine("sub.SourceDocument, sub.SourceProject, sub.SourceDomain, sub.SourceClient, sub.SourceCreator, sub.SourceLanguage, ");
			sbCommand.AppendLine("sub.TargetSegment, sub.TargetID, sub.TargetCreated, sub.TargetModified, sub.TargetLastModifier, ");
			sbCommand.AppendLine("sub.TargetDocument, sub.TargetProject, sub.TargetDomain, sub.TargetClient, sub.TargetCreator, sub.TargetLanguage FROM (");
			StringBuilder coreQuery = new StringBuilder();
			coreQuery.AppendLine("SELECT trans.id as 'SuggestionID', trans.CreatedOn as 'SuggestionCreatedOn', trans.Creator as 'SuggestionCreator', ");
			coreQuery.AppendLine("s1.SegmentText as 'SourceSegment', s1.id as 'SourceID', s1.CreatedOn as 'SourceCreated', s1.ModifiedOn as 'SourceModified', s1.LastModifier as 'SourceLastModifier', ");
			coreQuery.AppendLine("s1.Document as 'SourceDocument', s1.Project as 'SourceProject', s1.Domain as 'SourceDomain', s1.Client as 'SourceClient', s1.Creator as 'SourceCreator', sLang.Code as 'SourceLanguage', ");
			coreQuery.AppendLine("s2.SegmentText as 'TargetSegment', s2.id as 'TargetID', s2.CreatedOn as 'TargetCreated', s2.ModifiedOn as 'TargetModified', s2.LastModifier as 'TargetLastModifier', ");
			coreQuery.AppendLine("s2.Document as 'TargetDocument', s2.Project as 'TargetProject', s2.Domain as 'TargetDomain', s2.Client as 'TargetClient', s2.Creator as 'TargetCreator', tLang.Code as 'TargetLanguage' ");
			// ROW_NUMBER numbers the rows by source text, and the outer query's BETWEEN clause
			// uses that number to cut out the page.
			if (rowsPerPage > 0)
			{
				coreQuery.AppendLine(", ROW_NUMBER() OVER (ORDER BY s1.SegmentText) rownum ");
			}
			coreQuery.AppendLine("FROM Translations trans ");
			coreQuery.AppendLine("INNER JOIN Segments s1 ON s1.id = trans.sourceSegment_id ");
			coreQuery.AppendLine("INNER JOIN Segments s2 ON s2.id = trans.targetSegment_id ");
			coreQuery.AppendLine("INNER JOIN Languages sLang ON s1.language_id = sLang.id ");
			coreQuery.AppendLine("INNER JOIN Languages tLang ON s2.language_id = tLang.id ");
			// The text filter matches either side of the pair, source or target.
			coreQuery.AppendLine("WHERE (s1.SegmentText LIKE @filter OR s2.SegmentText LIKE @filter) ");
			// Each clause added here needs a parameter of the same name, both below and in
			// GetCount; the three lists must stay in step.
			if (searchOnSourceLanguage)
			{
				coreQuery.AppendLine("AND sLang.Code = @sourceLanguage ");
			}
			if (searchOnTargetLanguage)
			{
				coreQuery.AppendLine("AND tLang.Code = @targetLanguage ");
			}
			if (searchOnCreator)
			{
				coreQuery.AppendLine("AND (trans.Creator LIKE @creator OR s1.Creator LIKE @creator OR s2.Creator LIKE @creator) ");
			}
			if (searchOnProject)
			{
				coreQuery.AppendLine("AND (s1.Project LIKE @project OR s2.Project LIKE @project) ");
			}
			if (searchOnDomain)
			{
				coreQuery.AppendLine("AND (s1.Domain LIKE @domain OR s2.Domain LIKE @domain) ");
			}
			if (searchOnClient)
			{
				coreQuery.AppendLine("AND (s1.Client LIKE @client OR s2.Client LIKE @client) ");
			}
			if (searchOnDocument)
			{
				coreQuery.AppendLine("AND (s1.Document LIKE @document OR S2.Document LIKE @document) ");
			}
			if (searchOnLastModifier)
			{
				coreQuery.AppendLine("AND (s1.LastModifier LIKE @lastModifier OR s2.LastModifier LIKE @lastModifier) ");
			}
			if (dlg != null)
			{
				dlg.IncProgress(1);
				dlg.SetStatus("Counting queried fields...");
			}
			// The total count comes from the same core query before any paging. Date filtering
			// happens later on the client, so with date filters this count is replaced once the
			// rows are read.
			base.LastFullCount = GetCount(coreQuery.ToString(), friendlyFilter, creator, project, domain, client, document, lastModifier, sourceLanguage, targetLanguage);
			if (dlg != null)
			{
				dlg.IncProgress(1);
				dlg.SetStatus("Finalizing TM query...");
			}
			// The core query becomes a derived table named sub, so the outer query can filter on
			// its rownum alias.
			sbCommand.Append(coreQuery);
			sbCommand.AppendLine(") AS sub ");
			if (rowsPerPage > 0 && !pageAfterSorting)
			{
				// Paging in SQL: with offset 20 and rowsPerPage 10 this gives rownum BETWEEN 21
				// AND 30.
				sbCommand.AppendFormat("WHERE sub.rownum BETWEEN {0} AND {1} ", offset + 1, rowsPerPage + offset);
			}
			if (dlg != null)
			{
				dlg.SetProgress(0, 4);
				dlg.SetStatus("Connecting to TM...");
				dlg.SetProgress2(2, 4);
				dlg.SetStatus2("Communicating with TM...");
			}
			List<TranslationUnit> translations = new List<TranslationUnit>();
			DbConnection dbConnection = this.CreateConnection();
			string sql = sbCommand.ToString();
			// Collects segment id to text for every variant on the final page, so
			// GetSegmentsMarkup can load their tags in one pass.
			Dictionary<int, string> dataOfInterest = new Dictionary<int, string>();

			if (dlg != null)
			{
				dlg.IncProgress(1);
				dlg.SetStatus("Applying search terms...");
			}
			// This command uses the same core query, so it needs the same parameters that GetCount
			// adds.
			using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
			{
				AddWithValue(dbCommand, "filter", friendlyFilter);
				if (searchOnSourceLanguage)
				{
					AddWithValue(dbCommand, "sourceLanguage", sourceLanguage);
				}
				if (searchOnTargetLanguage)
				{
					AddWithValue(dbCommand, "targetLanguage", targetLanguage);
				}
				if (searchOnCreator)
				{
					AddWithValue(dbCommand, "creator", this.MakeFriendlyFilter(creator));
				}
				if (searchOnProject)
				{
					AddWithValue(dbCommand, "project", this.MakeFriendlyFilter(project));
				}
				if (searchOnDomain)
				{
					AddWithValue(dbCommand, "domain", this.MakeFriendlyFilter(domain));
				}
				if (searchOnClient)
				{
					AddWithValue(dbCommand, "client", this.MakeFriendlyFilter(client));
				}
				if (searchOnDocument)
				{
					AddWithValue(dbCommand, "document", this.MakeFriendlyFilter(document));
				}
				if (searchOnLastModifier)
				{
					AddWithValue(dbCommand, "lastModifier", this.MakeFriendlyFilter(lastModifier));
				}
				if (dlg != null)
				{
					dlg.IncProgress(1);
					dlg.SetStatus("Retrieving results...");
				}
				using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
				{
					if (dlg != null)
					{
						dlg.IncProgress(1);
						dlg.SetStatus("Importing results to Lingo...");
					}
					// Rows outside the date windows are dropped here while the reader is walked,
					// not in SQL.
					GetTranslationsFromReader(dbDataReader, translations, searchOnDateCreated, searchOnDateModified, createdStart, createdEnd, modifiedStart, modifiedEnd);
				}
			}
			// Disposes the connection unless it is the shared one; this method has no try/finally
			// around the query.
			if (base.Connection != dbConnection)
			{
				dbConnection.Dispose();
			}
			if (dlg != null)
			{
				dlg.SetProgress(0, 2);
				dlg.SetStatus("Sorting Translations...");
				dlg.SetProgress2(3, 4);
				dlg.SetStatus2("Finalizing results...");
			}

			// Sorting happens in memory on the full set that was fetched, which is why a sorted
			// search skips server paging.
			SortSearchedData(translations, sortSelection);
			// With a date filter, the real total is what survived the client-side filter, not the
			// SQL count.
			if (searchOnDateCreated || searchOnDateModified)
			{
				base.LastFullCount = translations.Count;
			}
			if (rowsPerPage > 0 && pageAfterSorting)
			{
				// Paging in memory: with offset 20 and rowsPerPage 10 this keeps items 21 to 30 of
				// the sorted list.
				translations = translations.Skip(offset).Take(rowsPerPage).ToList();
			}
			// Indexes are 1-based and count from the start of the whole result, so with offset 20
			// the first unit on the page gets 21.
			int i = 1;
			foreach (TranslationUnit translationUnit in translations)
			{
				translationUnit.Index = i++ + offset;
				foreach (TranslationUnitVariant translationUnitVariant in translationUnit)
				{
					// A segment used by more than one unit is requested only once.
					if (!dataOfInterest.ContainsKey(translationUnitVariant.ID))
					{
						dataOfInterest.Add(translationUnitVariant.ID, translationUnitVariant.SegmentText);
					}
				}
			}

			if (dlg != null)
			{
				dlg.IncProgress(1);
				dlg.SetStatus(string.Format("Tagging... (0 of {0})", translations.Count));
			}
			
			// One pass over Markup for the whole page, instead of one query per segment.
			Dictionary<int, IList<ITagToken>> segmentsMarkup = GetSegmentsMarkup(dataOfInterest);

			foreach (TranslationUnit translationUnit in translations)
			{
				if (dlg != null)
				{
					dlg.SetStatus(string.Format("Tagging... ({0} of {1})", translationUnit.Index, translations.Count));
				}
				
				foreach (TranslationUnitVariant translationUnitVariant in translationUnit)
				{
					// Variants whose segment has no markup rows get a plain tokenized string.
					if (segmentsMarkup.ContainsKey(translationUnitVariant.ID))
					{
						// The tags are joined to the variant's text, and the result is sent
						// through its TMX form and parsed back with CreateFromTmx, so the variant
						// holds the same shape a TMX import would give.
						translationUnitVariant.TokenizedString = new TokenizedString(translationUnitVariant.Root.InnerText, segmentsMarkup[translationUnitVariant.ID]);
						translationUnitVariant.TokenizedString = TokenizedString.CreateFromTmx(translationUnitVariant.TokenizedString.TmxString);
					}
					else
					{
						translationUnitVariant.TokenizedString = new TokenizedString(translationUnitVariant.Root.InnerText);
					}
					translationUnitVariant.IsUpToDate = true;
					// The database id is cleared after use, so the returned units no longer carry
					// segment ids.
					translationUnitVariant.ID = -1;
				}
			}

			tmxfile.TranslationUnits = translations;
			return tmxfile;
		}
		
		/// <summary>
		/// Counts the rows of MetadataSearch's core query by wrapping it as a derived table. The
		/// parameters it adds must match the placeholders the core query contains: the same names,
		/// under the same conditions.
		/// </summary>
		private int GetCount(string coreQuery, string filter, string creator, string project, string domain, string client, string document, string lastModifier, string sourceLanguage, string targetLanguage)			
		{
			// The core query has no paging, so this is the full match count.
			string sql = string.Format("SELECT COUNT(*) FROM ({0}) AS sub", coreQuery);
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, "filter", filter);
					if (!string.IsNullOrEmpty(sourceLanguage))
					{
						AddWithValue(dbCommand, "sourceLanguage", sourceLanguage);
					}
					if (!string.IsNullOrEmpty(targetLanguage))
					{
						AddWithValue(dbCommand, "targetLanguage", targetLanguage);
					}
					if (!string.IsNullOrEmpty(creator))
					{
						AddWithValue(dbCommand, "creator", this.MakeFriendlyFilter(creator));
					}
					if (!string.IsNullOrEmpty(project))
					{
						AddWithValue(dbCommand, "project", this.MakeFriendlyFilter(project));
					}
					if (!string.IsNullOrEmpty(domain))
					{
						AddWithValue(dbCommand, "domain", this.MakeFriendlyFilter(domain));
					}
					if (!string.IsNullOrEmpty(client))
					{
						AddWithValue(dbCommand, "client", this.MakeFriendlyFilter(client));
					}
					if (!string.IsNullOrEmpty(document))
					{
						AddWithValue(dbCommand, "document", this.MakeFriendlyFilter(document));
					}
					if (!string.IsNullOrEmpty(lastModifier))
					{
						AddWithValue(dbCommand, "lastModifier", this.MakeFriendlyFilter(lastModifier));
					}
					// A COUNT query gives one row; zero comes back only if the reader has no row
					// at all.
					DbDataReader dbDataReader = dbCommand.ExecuteReader();
					if (dbDataReader.Read())
					{
						return dbDataReader.GetInt32(0);
					}
					return 0;
				}
			}
			finally
			{
				if (base.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
		}
		
		/// <summary>
		/// Turns each row of the search query into a translation unit with a source and a target
		/// variant. It reads columns by position, so it depends on the exact column order of the
		/// SELECT in MetadataSearch: 0 to 2 for the translation, 3 to 13 for the source, 14 to 24
		/// for the target. Rows outside the requested date windows are not added.
		/// </summary>
		private void GetTranslationsFromReader(DbDataReader reader, List<TranslationUnit> data, bool dateCreatedQueried, bool dateModifiedQueried, DateTime createdStart, DateTime createdEnd, DateTime modifiedStart, DateTime modifiedEnd)
		{
			while (reader.Read())
			{
				// pos walks the columns in SELECT order; each block below advances it one column
				// at a time.
				int pos = 0;
				TranslationUnit translationUnit = new TranslationUnit();
				translationUnit.ID = reader.GetInt32(pos);
				pos++;
				// A NULL date falls back to DateTime.Now, which then goes through the same
				// UTC-to-local conversion as a stored value.
				DateTime created = DateTime.Now;
				string creationId = null;
				if (!reader.IsDBNull(pos))
				{
					created = reader.GetDateTime(pos);
				}
				// Dates are stored as UTC; they are marked as UTC and shown in local time.
				created = DateTime.SpecifyKind(created, DateTimeKind.Utc).ToLocalTime();
				translationUnit.CreationDate = new DateTime?(created);
				pos++;
				if (!reader.IsDBNull(pos))
				{
					creationId = reader.GetString(pos);
				}
				translationUnit.CreationId = creationId;
				pos++;
				// Segment text and id are read without a NULL check, so these columns must never
				// be NULL.
				string segmentText = reader.GetString(pos++);
				int id = reader.GetInt32(pos++);
				// The source block reuses created and resets every metadata field, so nothing
				// carries over from the translation columns.
				created = DateTime.Now;
				DateTime sourceModified = DateTime.Now;
				string creator = null;
				string project = null;
				string domain = null;
				string client = null;
				string modifier = null;
				string document = null;
				if (!reader.IsDBNull(pos))
				{
					created = reader.GetDateTime(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					sourceModified = reader.GetDateTime(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					modifier = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					document = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					project = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					domain = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					client = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					creator = reader.GetString(pos);
				}
				pos++;
				// The language code comes from the Languages join.
				string language = reader.GetString(pos++);
				// The variant starts without a tokenized string; MetadataSearch adds one after the
				// markup is loaded.
				TranslationUnitVariant tuvSource = new TranslationUnitVariant(language, (ITokenizedString)null);
				tuvSource.ID = id;
				tuvSource.SegmentText = segmentText;
				created = DateTime.SpecifyKind(created, DateTimeKind.Utc).ToLocalTime();
				tuvSource.CreationDate = new DateTime?(created);
				sourceModified = DateTime.SpecifyKind(sourceModified, DateTimeKind.Utc).ToLocalTime();
				tuvSource.ChangeDate = new DateTime?(sourceModified);
				tuvSource.LastModifier = modifier;
				tuvSource.Document = document;
				tuvSource.Project = project;
				tuvSource.Domain = domain;
				tuvSource.Client = client;
				tuvSource.Creator = creator;
				tuvSource.IsUpToDate = true;
				translationUnit.Add(tuvSource);
				// The source variant's language becomes the unit's source language.
				translationUnit.SourceLanguage = language;
				// The target block, columns 14 to 24, repeats the source block's layout exactly.
				segmentText = reader.GetString(pos++);
				id = reader.GetInt32(pos++);
				created = DateTime.Now;
				DateTime targetModified = DateTime.Now;
				creator = null;
				project = null;
				domain = null;
				client = null;
				modifier = null;
				document = null;
				if (!reader.IsDBNull(pos))
				{
					created = reader.GetDateTime(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					targetModified = reader.GetDateTime(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					modifier = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					document = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					project = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					domain = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					client = reader.GetString(pos);
				}
				pos++;
				if (!reader.IsDBNull(pos))
				{
					creator = reader.GetString(pos);
				}
				pos++;
				language = reader.GetString(pos++);
				TranslationUnitVariant tuvTarget = new TranslationUnitVariant(language, (ITokenizedString)null);
				tuvTarget.ID = id;
				tuvTarget.SegmentText = segmentText;
				created = DateTime.SpecifyKind(created, DateTimeKind.Utc).ToLocalTime();
				tuvTarget.CreationDate = new DateTime?(created);
				targetModified = DateTime.SpecifyKind(targetModified, DateTimeKind.Utc).ToLocalTime();
				tuvTarget.ChangeDate = new DateTime?(targetModified);
				tuvTarget.LastModifier = modifier;
				tuvTarget.Document = document;
				tuvTarget.Project = project;
				tuvTarget.Domain = domain;
				tuvTarget.Client = client;
				tuvTarget.Creator = creator;
				tuvTarget.IsUpToDate = true;
				translationUnit.Add(tuvTarget);
				// The unit's change date is the later of the two variants' modification dates.
				if (DateTime.Compare(sourceModified, targetModified) > 0)
				{
					translationUnit.ChangeDate = new DateTime?(sourceModified);
				}
				else
				{
					translationUnit.ChangeDate = new DateTime?(targetModified);
				}
				// A unit is kept unless all three of its dates fall on the same wrong side of a
				// window. For example, with a created window of 2020 to 2021, a unit created in
				// 2019 whose source segment was created in 2020 is still kept, because not all
				// three dates are before the start.
				bool isAdding = true;
				if (dateCreatedQueried && (DateTime.Compare(translationUnit.CreationDate.Value, createdStart) < 0 && DateTime.Compare(tuvSource.CreationDate.Value, createdStart) < 0 && DateTime.Compare(tuvTarget.CreationDate.Value, createdStart) < 0 || DateTime.Compare(translationUnit.CreationDate.Value, createdEnd) > 0 && DateTime.Compare(tuvSource.CreationDate.Value, createdEnd) > 0 && DateTime.Compare(tuvTarget.CreationDate.Value, createdEnd) > 0))
				{
					isAdding = false;
				}
				// The same rule applies to modification dates, using the unit's change date and
				// both variants' change dates.
				if (dateModifiedQueried && (DateTime.Compare(translationUnit.ChangeDate.Value, modifiedStart) < 0 && DateTime.Compare(tuvSource.ChangeDate.Value, modifiedStart) < 0 && DateTime.Compare(tuvTarget.ChangeDate.Value, modifiedStart) < 0 || DateTime.Compare(translationUnit.ChangeDate.Value, modifiedEnd) > 0 && DateTime.Compare(tuvSource.ChangeDate.Value, modifiedEnd) > 0 && DateTime.Compare(tuvTarget.ChangeDate.Value, modifiedEnd) > 0))
				{
					isAdding = false;
				}
				if (isAdding)
				{
					data.Add(translationUnit);
				}
			}
		}
		
		/// <summary>
		/// Sorts the fetched units in place by the chosen field. A "...Decreasing" choice sorts
		/// ascending and then reverses the list. Any other value, null included, keeps the order
		/// the query returned.
		/// </summary>
		private void SortSearchedData(List<TranslationUnit> data, string sortSelection)
		{
			// The accepted keys pair a field name with Increasing or Decreasing; the comparisons
			// come from TranslationUnit's static Compare methods.
			switch (sortSelection)
			{
				case "creatorDecreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByCreator));
					data.Reverse();
					return;
				case "creatorIncreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByCreator));
					return;
				case "projectDecreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByProject));
					data.Reverse();
					return;
				case "projectIncreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByProject));
					return;
				case "domainDecreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByDomain));
					data.Reverse();
					return;
				case "domainIncreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByDomain));
					return;
				case "clientDecreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByClient));
					data.Reverse();
					return;
				case "clientIncreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByClient));
					return;
				case "documentDecreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByDocument));
					data.Reverse();
					return;
				case "documentIncreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByDocument));
					return;
				case "lastModifierDecreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByLastModifier));
					data.Reverse();
					return;
				case "lastModifierIncreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByLastModifier));
					return;
				case "dateCreatedDecreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByDateCreated));
					data.Reverse();
					return;
				case "dateCreatedIncreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByDateCreated));
					return;
				case "dateModifiedDecreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByDateModified));
					data.Reverse();
					return;
				case "dateModifiedIncreasing":
					data.Sort(new Comparison<TranslationUnit>(TranslationUnit.CompareByDateModified));
					return;
				// An unknown or empty selection leaves the list in query order.
				default:
					return;
			}
		}
		
		/// <summary>
		/// Drops a whole database through a raw server wrapper that is opened and disposed here; no
		/// instance state is touched.
		/// </summary>
		public static void Drop(string connect, string name)
		{
			using (ServerRawSqlWrapper serverRawSqlWrapper = new ServerRawSqlWrapper(connect))
			{
				serverRawSqlWrapper.Connect();
				serverRawSqlWrapper.DropDatabase(name);
			}
		}
		
		/// <summary>
		/// Turns a user filter into a LIKE pattern. A filter without '*' becomes a contains match,
		/// so "cat" gives "%cat%"; a filter with '*' is converted by SqlHelpers.WildcardToSqlLike.
		/// A null filter throws on IndexOf, so callers check for null or empty first.
		/// </summary>
		private string MakeFriendlyFilter(string filter)
		{
			if (filter.IndexOf('*') == -1)
			{
				return string.Format("%{0}%", filter);
			}
			return SqlHelpers.WildcardToSqlLike(filter);
		}

		/// <summary>
		/// Pending bulk rows belong to the transaction being undone, so they are thrown away before
		/// the base rollback; otherwise a later DoBulkInserts would still copy them.
		/// </summary>
		public override void RollBackTransaction()
		{
			this.BulkInsertSegments = null;
			this.BulkInsertTranslations = null;
			this.BulkInsertMarkup = null;
			base.RollBackTransaction();
		}
		
		/// <summary>
		/// The explicit interface members below only forward to the base class members of the same
		/// name.
		/// </summary>
		DbConnection ILingoTranslationMemoryDatabaseWrapper.Connection
		{
			get
			{
				return Connection;
			}
		}

		bool ILingoTranslationMemoryDatabaseWrapper.Pooling
		{
			get
			{
				return Pooling;
			}
			set
			{
				Pooling = value;
			}
		}
		
		bool ILingoTranslationMemoryDatabaseWrapper.TryConnect()
		{
			return TryConnect();
		}
		
		bool ILingoTranslationMemoryDatabaseWrapper.ConnectIfNeeded()
		{
			return ConnectIfNeeded();
		}

		/// <summary>
		/// Read once, on first access, and kept in mSchemaVersion: a database without an Admin
		/// table counts as version 1, and otherwise the Admin table's value is used. The internal
		/// setter lets other code in the assembly set the stored value directly.
		/// </summary>
		public int SchemaVersion
		{
			get
			{
				// lockTaken tells the finally block whether Monitor.Enter really acquired the
				// lock, so Exit is called only for a lock this thread holds.
				bool lockTaken = false;
				DbConnection dbConnection = null;
				if (!mSchemaVersion.HasValue)
				{
					try
					{
						// Locks on the shared Connection object while the version is looked up,
						// and remembers that object so the same one is released.
						System.Threading.Monitor.Enter(dbConnection = Connection, ref lockTaken);
						if (!CheckTableExists("Admin"))
						{
							mSchemaVersion = 1;
						}
						else
						{
							// LookupSchemaVersion also returns 1 when the Admin table exists but
							// yields no value.
							mSchemaVersion = LookupSchemaVersion();
						}
					}
					finally
					{
						if (lockTaken)
							System.Threading.Monitor.Exit(dbConnection);
					}
				}
				return mSchemaVersion.Value;
			}
			internal set
			{
				mSchemaVersion = value;
			}
		}

		/// <summary>
		/// True while the stored schema is older than GlobalVariables.TranslationMemoryVersion; a
		/// schema at or above that version needs nothing.
		/// </summary>
		public bool NeedsSchemaUpdate
		{
			get
			{
				if (SchemaVersion >= GlobalVariables.TranslationMemoryVersion)
				{
					return false;
				}
				return true;
			}
		}
		
		/// <summary>
		/// Looks for a segment with the same text and language that is already staged for bulk
		/// insert in this import, and returns its staged id, or 0 if there is none. Only the
		/// staging table is searched; rows already in the database are not.
		/// </summary>
		public int BulkTargetCheckReps(string language, ITokenizedString segment)
		{
			// With nothing staged there is nothing to match, and the language lookup is skipped as
			// well.
			if (this.BulkInsertSegments.Rows.Count > 0)
			{
				int langID = FindLanguage(language);
				ITokenizedString trimmedSegment = segment.Trim();
				// The match is made on GetHashCode of the trimmed segment, which is the same value
				// BulkSegmentInsert stores in Hash. Both numbers are put straight into a DataTable
				// filter expression.
				var foundSegs = BulkInsertSegments.Select("Hash = " + trimmedSegment.GetHashCode() + " AND Language_ID = " + langID);
				if (foundSegs.Length > 0)
				{
					return (int)foundSegs[0]["id"];
				}
			}
			// 0 means "not staged"; real ids start above the table's MAX(id), so they are never 0.
			return 0;
		}
		
		/// <summary>
		/// Staging table for bulk segment rows, built on first use or after being cleared. Its
		/// column names must match the column mappings in DoBulkInserts.
		/// </summary>
		private DataTable BulkInsertSegments
		{
			get
			{
				// Rebuilt when it has been set to null, or when it has no columns.
				if (mBulkInsertSegments == null || mBulkInsertSegments.Columns.Count == 0)
				{
					mBulkInsertSegments = new DataTable("Segments");
					mBulkInsertSegments.Columns.Add("id", typeof(int));
					mBulkInsertSegments.Columns.Add("language_id", typeof(int));
					mBulkInsertSegments.Columns.Add("SegmentText");
					mBulkInsertSegments.Columns.Add("RawText");
					mBulkInsertSegments.Columns.Add("Hash", typeof(int));
					mBulkInsertSegments.Columns.Add("Length", typeof(int));
					mBulkInsertSegments.Columns.Add("Context");
					mBulkInsertSegments.Columns.Add("CreatedOn", typeof(DateTime));
					mBulkInsertSegments.Columns.Add("ModifiedOn", typeof(DateTime));
					mBulkInsertSegments.Columns.Add("Document");
					mBulkInsertSegments.Columns.Add("Project");
					mBulkInsertSegments.Columns.Add("Creator");
					mBulkInsertSegments.Columns.Add("Domain");
					mBulkInsertSegments.Columns.Add("Client");
					mBulkInsertSegments.Columns.Add("LastModifier");
				}
				return mBulkInsertSegments;
			}
			set
			{
				mBulkInsertSegments = value;
			}
		}
		
		/// <summary>
		/// Staging table for bulk translation rows; its id column carries ids handed out from
		/// NewTranslationId.
		/// </summary>
		private DataTable BulkInsertTranslations
		{
			get
			{
				if (mBulkInsertTranslations == null || mBulkInsertTranslations.Columns.Count == 0)
				{
					// The DataTable's own name decides nothing about where rows go; DoBulkInserts
					// sets the destination table itself.
					mBulkInsertTranslations = new DataTable("Segments");
					mBulkInsertTranslations.Columns.Add("id", typeof(int));
					mBulkInsertTranslations.Columns.Add("sourceSegment_id", typeof(int));
					mBulkInsertTranslations.Columns.Add("targetSegment_id", typeof(int));
					mBulkInsertTranslations.Columns.Add("createdOn", typeof(DateTime));
					mBulkInsertTranslations.Columns.Add("creator");
				}
				return mBulkInsertTranslations;
			}
			set
			{
				mBulkInsertTranslations = value;
			}
		}
		
		/// <summary>
		/// Staging table for markup rows of bulk-inserted segments, filled by BulkStoreMarkup.
		/// </summary>
		private DataTable BulkInsertMarkup
		{
			get
			{
				if (mBulkInsertMarkup == null || mBulkInsertMarkup.Columns.Count == 0)
				{
					mBulkInsertMarkup = new DataTable("Markup");
					mBulkInsertMarkup.Columns.Add("segmentID", typeof(int));
					mBulkInsertMarkup.Columns.Add("TokenID", typeof(int));
					mBulkInsertMarkup.Columns.Add("Type", typeof(int));
					mBulkInsertMarkup.Columns.Add("Location", typeof(int));
					mBulkInsertMarkup.Columns.Add("Text", typeof(string));
				}
				return mBulkInsertMarkup;
			}
			set
			{
				mBulkInsertMarkup = value;
			}
		}
		
		/// <summary>
		/// Next-id counter for staged segments. A zero field is first filled with MAX(id) of
		/// Segments, so the first increment gives one past the highest stored id. For example, with
		/// MAX(id) 41 the first staged segment gets 42.
		/// </summary>
		private int NewSegmentId
		{
			get
			{
				// GetMaxIdForTable returns 1 for an empty table, so the first staged id in an
				// empty database is 2.
				if (mNewSegmentId == 0)
				{
					mNewSegmentId = GetMaxIdForTable("Segments");
				}
				return mNewSegmentId;
			}
			set
			{
				mNewSegmentId = value;
			}
		}
		
		/// <summary>
		/// Same counting scheme as NewSegmentId, based on MAX(id) of Translations.
		/// </summary>
		private int NewTranslationId
		{
			get
			{
				if (mNewTranslationId == 0)
				{
					mNewTranslationId = GetMaxIdForTable("Translations");
				}
				return mNewTranslationId;
			}
			set
			{
				mNewTranslationId = value;
			}
		}
		
		/// <summary>
		/// Stages one segment row for bulk copy and returns the id it will keep in the database,
		/// since DoBulkInserts copies with KeepIdentity. Its markup is staged as well. When a date
		/// is missing, the current time is stored and written back to the variant.
		/// </summary>
		public int BulkSegmentInsert(TranslationUnitVariant segment, TranslationUnit trans, bool importingExternalTMX)
		{
			string language = segment.Language;
			ITokenizedString tokenizedSegment = segment.TokenizedString;
			string context = trans.Context;
			int langID = FindLanguage(language);
			ITokenizedString trimmedSegment = tokenizedSegment.Trim();
			// The first row of a new batch resets the counter, so the next access reads MAX(id)
			// again and picks up rows written since the last batch.
			if (this.BulkInsertSegments.Rows.Count == 0)
			{
				NewSegmentId = 0;
			}
			
			DataRow row = BulkInsertSegments.NewRow();
			// Incrementing through the property first reads MAX(id) if the counter is zero, then
			// adds one.
			NewSegmentId += 1;
			int resultId = NewSegmentId;
			row["id"] = resultId;
			// Stored SegmentText has atomic markers replaced by placeholder markers.
			// GetExactTranslations, when a segment has tags, also looks for this replaced form.
			row["SegmentText"] = trimmedSegment.ComparisonString.Replace(TagHelpers.AtomicMarker, TagHelpers.PlaceholderMarker);
			// Hash is the value FindSegmentID, FindSegmentIDS and BulkTargetCheckReps compare
			// against, so it must come from the trimmed segment just as theirs do.
			row["Hash"] = trimmedSegment.GetHashCode();
			row["RawText"] = trimmedSegment.TaggedString;
			row["language_id"] = langID;
			row["Length"] = trimmedSegment.Length;
			row["Context"] = context;		
			// A date given on the variant is stored as it is; a missing one becomes UtcNow.
			row["CreatedOn"] = ((!segment.CreationDate.HasValue) ? DateTime.UtcNow : segment.CreationDate.Value);
			if (!segment.CreationDate.HasValue)
			{
				// The variant gets the same instant back, in local time.
				segment.CreationDate = new DateTime?(((DateTime)row["CreatedOn"]).ToLocalTime());
			}
			row["ModifiedOn"] = ((!segment.ChangeDate.HasValue) ? DateTime.UtcNow : segment.ChangeDate.Value);
			if (!segment.ChangeDate.HasValue)
			{
				segment.ChangeDate = new DateTime?(((DateTime)row["ModifiedOn"]).ToLocalTime());
			}
			row["Document"] = segment.Document;
			row["Project"] = segment.Project;
			row["Creator"] = segment.Creator;
			row["Domain"] = segment.Domain;
			row["Client"] = segment.Client;
			row["LastModifier"] = segment.LastModifier;
			BulkInsertSegments.Rows.Add(row);
			// Markup is staged under the same id as the segment row. The 'as' cast yields null for
			// any other ITokenizedString.
			BulkStoreMarkup(NewSegmentId, trimmedSegment as TELTATRO.TextUtilitiesKit.TokenizedString);
			return resultId;
		}
		
		/// <summary>
		/// Inserts one segment row right away and returns its new id, or a negative row count if
		/// the insert reports one. Markup is written after the id is known. The other properties
		/// argument is not read here.
		/// </summary>
		public int InsertSegment(string language, ITokenizedString segment, string preContext, string postContext, string document, string project, string domain, string client, string creator, string modifier, DateTime created, DateTime modified, string[] otherProps)
		{
			int langID = FindLanguage(language);
			SegmentContext context;
			// Both context parts given: they are lowercased into a before/after pair. Only the
			// preceding part given: it is passed to the single-string constructor as it is.
			// Neither given: the context is empty.
			if (preContext != null)
			{
				if (postContext != null)
				{
					context = new SegmentContext(preContext.ToLowerInvariant(), postContext.ToLowerInvariant());
				}
				else
				{
					context = new SegmentContext(preContext);
				}
			}
			else
			{
				context = new SegmentContext();
			}
			
			// The context is stored in the string form that SegmentContext produces; FindSegmentID
			// and the suggestion methods parse that form again when they read it back.
			string dbString = context.GetDbString();
			string sql = "INSERT INTO [Segments]([SegmentText], [Hash], [RawText], [language_id], [Length], [Context], [CreatedOn], [ModifiedOn], [Document], [Project], [Domain], [Client], [LastModifier], [Creator]) VALUES (@segmentText, @hash, @raw, @lang, @length, @context, @createdOn, @modifiedOn, @document, @project, @domain, @client, @lastModifier, @creator)";
			// The trimmed segment supplies text, hash, raw text and length, matching what
			// BulkSegmentInsert stores.
			ITokenizedString trimmedSegment = segment.Trim();
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, "segmentText", trimmedSegment.ComparisonString.Replace(TagHelpers.AtomicMarker, TagHelpers.PlaceholderMarker));
					AddWithValue(dbCommand, "hash", trimmedSegment.GetHashCode());
					AddWithValue(dbCommand, "raw", trimmedSegment.TaggedString);
					AddWithValue(dbCommand, "lang", langID);
					AddWithValue(dbCommand, "length", trimmedSegment.Length);
					AddWithValue(dbCommand, "context", dbString);
					// Callers pass local times; they are stored as UTC, the same way they are
					// converted back on reading.
					AddWithValue(dbCommand, "createdOn", created.ToUniversalTime());
					AddWithValue(dbCommand, "modifiedOn", modified.ToUniversalTime());
					AddWithValue(dbCommand, "document", document);
					AddWithValue(dbCommand, "project", project);
					AddWithValue(dbCommand, "domain", domain);
					AddWithValue(dbCommand, "client", client);
					AddWithValue(dbCommand, "lastModifier", modifier);
					AddWithValue(dbCommand, "creator", creator);
					// A negative count comes back to the caller in place of an id.
					int lines = dbCommand.ExecuteNonQuery();
					if (lines < 0)
					{
						return lines;
					}
				}
				// @@IDENTITY is read on the same connection straight after the insert. It returns
				// the last identity value made on that connection, which the insert just set.
				sql = "SELECT @@IDENTITY";
				int id;
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					// A result that cannot be read as an integer becomes -1.
					id = SqlHelpers.GetValueInt(dbCommand.ExecuteScalar(), -1);
				}
				// Markup is stored under the new id, replacing any rows that id had before.
				StoreMarkup(id, trimmedSegment as TELTATRO.TextUtilitiesKit.TokenizedString);
				return id;
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
		}
		
		/// <summary>
		/// Repoints an existing translation to a new source and target, and restamps it with the
		/// current Windows user name and the current UTC time as creator and creation date.
		/// </summary>
		public void UpdateTranslation(int translationID, int sourceID, int targetID)
		{
			string commandText = "UPDATE [Translations] SET [sourceSegment_id] = @sourceID, [targetSegment_id] = @targetID, [Creator] = @creator, [CreatedOn] = @createdOn WHERE [id] = @id";
			DbConnection prepCon = this.CreateConnection();
			using (DbCommand prepCmd = this.CreateCommand(commandText, prepCon))
			{
				AddWithValue(prepCmd, "sourceID", sourceID);
				AddWithValue(prepCmd, "targetID", targetID);
				AddWithValue(prepCmd, "id", translationID);
				AddWithValue(prepCmd, "creator", Environment.UserName);
				AddWithValue(prepCmd, "createdOn", DateTime.UtcNow);
				prepCmd.ExecuteNonQuery();
			}
			if (prepCon != this.Connection)
			{
				prepCon.Dispose();
			}
		}
		
		/// <summary>
		/// Stages one translation row for bulk copy and returns the id it will keep. The row points
		/// at segment ids, which may themselves be staged ids from BulkSegmentInsert in the same
		/// batch.
		/// </summary>
		public int BulkTranslationInsert(int sourceID, int targetID, DateTime? creationTime, string creator, bool importingExternalTMX)
		{
			// The first row of a batch resets the counter, so it is read again from MAX(id) of
			// Translations.
			if (this.BulkInsertTranslations.Rows.Count == 0)
			{
				NewTranslationId = 0;
			}
			
			DataRow row = this.BulkInsertTranslations.NewRow();
			NewTranslationId += 1;
			int resultId = NewTranslationId;
			row["id"] = resultId;
			row["sourceSegment_id"] = sourceID;
			row["targetSegment_id"] = targetID;
			// A missing creation time becomes UtcNow; a given one is stored as it is.
			row["createdOn"] = ((!creationTime.HasValue) ? DateTime.UtcNow : creationTime.Value);
			row["creator"] = creator;
			BulkInsertTranslations.Rows.Add(row);
			return resultId;
		}
		
		/// <summary>
		/// Copies the three staging tables to the server: segments first, then translations that
		/// point at them, then markup keyed by segment id. KeepIdentity keeps the ids handed out
		/// while staging. Whether or not the copy succeeds, the staging tables are disposed and
		/// cleared afterwards, so the next batch starts empty.
		/// </summary>
		public void DoBulkInserts(ExecContext context)
		{
			// The cast requires a SQL Server connection; only its connection string is used from
			// here on.
			SqlConnection sqlConnection = (SqlConnection)CreateConnection();
			sqlConnection.Close();
			
			try
			{
				// Once a SqlConnection has been opened, its ConnectionString can come back without
				// the password, so the wrapper's stored password is put back for the bulk copies.
				SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder(sqlConnection.ConnectionString);
				if (!string.IsNullOrEmpty(base.Password))
				{
					sqlConnectionStringBuilder.Password = base.Password;
				}
				context.SetStatus2("Committing segments to TM...");
				context.SetProgress2(0, 3);
				// Each SqlBulkCopy built from a connection string opens its own connection, so
				// these copies do not run inside the wrapper's transaction.
				using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(sqlConnectionStringBuilder.ToString(), SqlBulkCopyOptions.KeepIdentity))
				{
					// Segments get a 120 second timeout; the other two copies keep the default.
					sqlBulkCopy.BulkCopyTimeout = 120;
					sqlBulkCopy.DestinationTableName = "Segments";
					sqlBulkCopy.ColumnMappings.Add("id", "id");
					sqlBulkCopy.ColumnMappings.Add("language_id", "language_id");
					sqlBulkCopy.ColumnMappings.Add("SegmentText", "SegmentText");
					sqlBulkCopy.ColumnMappings.Add("RawText", "RawText");
					sqlBulkCopy.ColumnMappings.Add("Hash", "Hash");
					sqlBulkCopy.ColumnMappings.Add("Length", "Length");
					sqlBulkCopy.ColumnMappings.Add("Context", "Context");
					sqlBulkCopy.ColumnMappings.Add("CreatedOn", "CreatedOn");
					sqlBulkCopy.ColumnMappings.Add("ModifiedOn", "ModifiedOn");
					sqlBulkCopy.ColumnMappings.Add("Document", "Document");
					sqlBulkCopy.ColumnMappings.Add("Project", "Project");
					sqlBulkCopy.ColumnMappings.Add("Domain", "Domain");
					sqlBulkCopy.ColumnMappings.Add("Client", "Client");
					sqlBulkCopy.ColumnMappings.Add("Creator", "Creator");
					sqlBulkCopy.ColumnMappings.Add("LastModifier", "LastModifier");
					sqlBulkCopy.WriteToServer(this.BulkInsertSegments);
				}
				context.SetStatus2("Committing segment details to TM...");
				context.SetProgress2(1, 3);
				// Translations are copied after segments so that both of their segment ids already
				// exist on the server.
				using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(sqlConnectionStringBuilder.ToString(), SqlBulkCopyOptions.KeepIdentity))
				{
					sqlBulkCopy.DestinationTableName = "Translations";
					sqlBulkCopy.ColumnMappings.Add("id", "id");
					sqlBulkCopy.ColumnMappings.Add("sourceSegment_id", "sourceSegment_id");
					sqlBulkCopy.ColumnMappings.Add("targetSegment_id", "targetSegment_id");
					sqlBulkCopy.ColumnMappings.Add("createdOn", "CreatedOn");
					sqlBulkCopy.ColumnMappings.Add("creator", "Creator");
					sqlBulkCopy.WriteToServer(this.BulkInsertTranslations);
				}
				context.SetStatus2("Finalizing segment upload...");
				context.SetProgress2(2, 3);
				using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(sqlConnectionStringBuilder.ToString(), SqlBulkCopyOptions.KeepIdentity))
				{
					sqlBulkCopy.DestinationTableName = "Markup";
					sqlBulkCopy.ColumnMappings.Add("segmentID", "segment_id");
					sqlBulkCopy.ColumnMappings.Add("TokenID", "TokenId");
					sqlBulkCopy.ColumnMappings.Add("Type", "Type");
					sqlBulkCopy.ColumnMappings.Add("Location", "Location");
					sqlBulkCopy.ColumnMappings.Add("Text", "Text");
					sqlBulkCopy.WriteToServer(this.BulkInsertMarkup);
				}
				context.SetProgress2(3, 3);
				context.SetStatus2("");
				context.SetProgress2(0, 3);
			}
			finally
			{
				// The clean-up runs even when a copy throws, so staged rows are not copied a
				// second time.
				BulkInsertMarkup.Dispose();
				BulkInsertSegments.Dispose();
				BulkInsertTranslations.Dispose();
				// Setting the fields to null makes the getters build fresh, empty tables on the
				// next access.
				BulkInsertTranslations = null;
				BulkInsertSegments = null;
				BulkInsertMarkup = null;
				
				if (sqlConnection != this.Connection)
				{
					sqlConnection.Dispose();
				}
			}
		}
		
		/// <summary>
		/// Inserts one translation row right away and returns its new id, or a count below 1 if the
		/// insert fails. Schema 1 databases use the older column layout handled by the private
		/// overload.
		/// </summary>
		public int InsertTranslation(int sourceID, int targetID, DateTime creationTime, string creator)
		{
			// The older layout takes no creator, so the private overload is called with nulls for
			// its optional fields.
			if (this.SchemaVersion < 2)
			{
				return this.InsertTranslation(sourceID, targetID, null, null, creationTime, null, null, null);
			}
			
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("INSERT INTO [Translations] (");
			stringBuilder.Append("[sourceSegment_id], [targetSegment_id], [CreatedOn], [Creator]");
			stringBuilder.Append(") VALUES (");
			stringBuilder.Append("@source, @target, @createdOn, @creator");
			stringBuilder.Append(")");
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(stringBuilder.ToString(), dbConnection))
				{
					AddWithValue(dbCommand, "source", sourceID);
					AddWithValue(dbCommand, "target", targetID);
					AddWithValue(dbCommand, "createdOn", creationTime.ToUniversalTime());
					AddWithValue(dbCommand, "creator", creator);
					// Unlike InsertSegment, a count of 0 already counts as a failure here and is
					// returned as it is.
					int lines = dbCommand.ExecuteNonQuery();
					if (lines < 1)
					{
						return lines;
					}
				}
				// Read on the same connection as the insert, as in InsertSegment.
				string sql = "SELECT @@IDENTITY";
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					return SqlHelpers.GetValueInt(dbCommand.ExecuteScalar(), -1);
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Stamps the variant as changed now by the current Windows user and marks it up to date,
		/// then writes its text, language and markup under the given segment id.
		/// </summary>
		public int ChangeSegmentText(int segmentID, TranslationUnitVariant tuv)
		{
			tuv.ChangeDate = new DateTime?(DateTime.Now);
			tuv.LastModifier = Environment.UserName;
			tuv.IsUpToDate = true;
			return ChangeSegmentText(segmentID, tuv.TokenizedString, tuv.Language, DateTime.UtcNow);
		}

		/// <summary>
		/// Writes new text with the current UTC time as the modification date.
		/// </summary>
		public int ChangeSegmentText(int segmentID, ITokenizedString newSegment, string lang)
		{
			return ChangeSegmentText(segmentID, newSegment, lang, DateTime.UtcNow);
		}

		/// <summary>
		/// Overwrites a segment's text, hash and raw text, optionally its language, and its
		/// modification stamp; the markup is rewritten only if a row was updated. Returns the
		/// number of rows updated, so 0 means no segment had that id.
		/// </summary>
		public int ChangeSegmentText(int segmentID, ITokenizedString newSegment, string lang, DateTime modified)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("UPDATE [Segments] SET [Hash] = @hash, ");
			stringBuilder.Append("[SegmentText] = @segtext, [RawText] = @rawtext, ");
			// A null language leaves language_id as it is, which PerformCleanupFindReplace relies
			// on.
			if (lang != null)
			{
				stringBuilder.Append("[language_id] = @lang, ");
			}
			stringBuilder.Append("[ModifiedOn] = @modifiedOn, ");
			stringBuilder.Append("[LastModifier] = @lastModifier ");
			stringBuilder.Append("WHERE [id] = @id");
			string sql = stringBuilder.ToString();
			int lines = -1;
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
			{
				// The command is moved onto the shared Connection, whatever connection
				// CreateConnection returned.
				dbCommand.Connection = this.Connection;
				AddWithValue(dbCommand, "hash", newSegment.GetHashCode());
				AddWithValue(dbCommand, "rawtext", newSegment.TaggedString);
				AddWithValue(dbCommand, "segtext", newSegment.ComparisonString);
				if (lang != null)
				{
					AddWithValue(dbCommand, "lang", FindLanguage(lang));
				}
				AddWithValue(dbCommand, "id", segmentID);
				AddWithValue(dbCommand, "modifiedOn", modified);
				AddWithValue(dbCommand, "lastModifier", Environment.UserName);
				lines = dbCommand.ExecuteNonQuery();
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			// Markup is touched only after an update that hit a row; StoreMarkup deletes the old
			// tags and writes the new ones.
			if (lines > 0)
			{
				StoreMarkup(segmentID, newSegment as TELTATRO.TextUtilitiesKit.TokenizedString);
			}
			return lines;
		}
		
		/// <summary>
		/// Replaces a segment's stored context and stamps it modified now, in UTC. The command runs
		/// on the shared Connection.
		/// </summary>
		public void UpdateContext( int sourceID, SegmentContext context)
		{
			string dmlSql = "UPDATE [Segments] SET [Context] = @context, [ModifiedOn] = @modifiedOn WHERE [id] = @id";
			DbConnection myConn = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(dmlSql, myConn))
			{
				dbCommand.Connection = this.Connection;
				
				AddWithValue(dbCommand, "context", context.GetDbString());
				AddWithValue(dbCommand, "modifiedOn", DateTime.UtcNow);
				AddWithValue(dbCommand, "id", sourceID);
				dbCommand.ExecuteNonQuery();
			}
			if (myConn != this.Connection)
			{
				myConn.Dispose();
			}
		}

		/// <summary>
		/// Insert for schema 1 databases, whose Translations table has CreationTime,
		/// ModificationTime and Approved columns. Category, state and qualifier columns are added
		/// only when a value is given, and each one is resolved to its id first.
		/// </summary>
		private int InsertTranslation(int sourceID, int targetID, string category, string creatorName, DateTime creationTime, string dataType, string state, string stateQualifier)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("INSERT INTO [Translations] (");
			stringBuilder.Append("[sourceSegment_id], [targetSegment_id], [CreationTime], [Creator], [ModificationTime], [Approved]");
			// Each optional column is appended to the column list and to the values list under the
			// same condition, so the two lists stay in the same order.
			if (!string.IsNullOrEmpty(category))
			{
				stringBuilder.Append(", [category_id]");
			}
			if (!string.IsNullOrEmpty(state))
			{
				stringBuilder.Append(", [state_id]");
			}
			if (!string.IsNullOrEmpty(stateQualifier))
			{
				stringBuilder.Append(", [stateQualifier_id]");
			}
			stringBuilder.Append(") VALUES (");
			stringBuilder.Append("@source, @target, @creationtime, @creator, @modtime, @approved");
			if (!string.IsNullOrEmpty(category))
			{
				stringBuilder.Append(", @category");
			}
			if (!string.IsNullOrEmpty(state))
			{
				stringBuilder.Append(", @state");
			}
			if (!string.IsNullOrEmpty(stateQualifier))
			{
				stringBuilder.Append(", @statequalifier");
			}
			stringBuilder.Append(")");
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(stringBuilder.ToString(), dbConnection))
				{
					AddWithValue(dbCommand, "source", sourceID);
					AddWithValue(dbCommand, "target", targetID);
					AddWithValue(dbCommand, "creationtime", creationTime);
					// The creator is always the current Windows user name.
					AddWithValue(dbCommand, "creator", Environment.UserName);
					AddWithValue(dbCommand, "modtime", creationTime);
					AddWithValue(dbCommand, "approved", false);
					if (!string.IsNullOrEmpty(category))
					{
						AddWithValue(dbCommand, "category", FindCategory(category));
					}
					if (!string.IsNullOrEmpty(state))
					{
						AddWithValue(dbCommand, "state", FindState(state));
					}
					if (!string.IsNullOrEmpty(stateQualifier))
					{
						AddWithValue(dbCommand, "statequalifier", FindStateQualifier(stateQualifier));
					}
					int lines = dbCommand.ExecuteNonQuery();
					if (lines < 1)
					{
						return lines;
					}
				}
				string sql = "SELECT @@IDENTITY";
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					return SqlHelpers.GetValueInt(dbCommand.ExecuteScalar(), -1);
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
		}
		
		/// <summary>
		/// Maps a language code to its id in Languages, adding the language when it is missing.
		/// Results are cached under the string as passed, while the database is searched with the
		/// lowercased code, so "EN" and "en" each cost at most one lookup.
		/// </summary>
		private int FindLanguage(string language)
		{
			// The database lookup uses the lowercased code; the cache key keeps the caller's
			// spelling.
			string languageCode = language.ToLower();

			int langId;
			if (this.CachedLanguages.TryGetValue(language, out langId))
			{
				return langId;
			}
			
			// FindID throws ArgumentOutOfRangeException for an empty code, so an empty language
			// never gets as far as an insert.
			langId = FindID("Languages", "Code", languageCode);
			// -1 is FindID's "not found" value.
			if (langId < 0)
			{
				langId = InsertLanguageForCode(languageCode);
			}

			this.CachedLanguages[language] = langId;
			return langId;
		}
		
		/// <summary>
		/// Adds a Languages row for a code, with both names taken from XmlLanguageManager's full
		/// name, and returns the new row's id through FindLanguage. Returns -1 for an empty code or
		/// when no row is inserted.
		/// </summary>
		private int InsertLanguageForCode(string languageCode)
		{
			if (string.IsNullOrEmpty(languageCode))
			{
				return -1;
			}
			string fullName = XmlLanguageManager.Shared.GetFullName(languageCode);
			string nativeName = fullName;
			string sql = "INSERT INTO [Languages] ([Code], [EnglishName], [NativeName]) VALUES (@code, @englishName, @nativeName)";
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, "code", languageCode);
					AddWithValue(dbCommand, "englishName", fullName);
					AddWithValue(dbCommand, "nativeName", nativeName);
					if (dbCommand.ExecuteNonQuery() < 1)
					{
						return -1;
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			// Looking the code up again caches it under the lowercased key, as well as returning
			// its id.
			return FindLanguage(languageCode);
		}
		
		/// <summary>
		/// Reads the version from the first row of Admin. When ExecuteScalar returns null because
		/// there are no rows, the version counts as 1.
		/// </summary>
		private int LookupSchemaVersion()
		{
			string sql = "SELECT TOP(1) [SchemaVersion] FROM [Admin]";
			int? result = null;
			DbConnection dbConnection = this.CreateConnection();
			
			using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
			{
				result = (int?)dbCommand.ExecuteScalar();
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			if (result.HasValue)
			{
				return result.Value;
			}
			return 1;
		}
		
		/// <summary>
		/// Categories and users use Guid keys, so these lookups go through FindGuid; states and
		/// qualifiers use integer ids.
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
		
		private int FindState(string state)
		{
			return FindID("States", "Code", state);
		}
		
		/// <summary>
		/// Returns the highest id in a table, or 1 when the table is empty or MAX gives NULL. The
		/// NewSegmentId and NewTranslationId counters start from this value.
		/// </summary>
		private int GetMaxIdForTable(string tableName)
		{
			if (string.IsNullOrEmpty(tableName))
			{
				throw new ArgumentOutOfRangeException();
			}
			string sql = string.Format("SELECT MAX(id) FROM [{0}]", tableName);
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						if (dbDataReader.Read() && !dbDataReader.IsDBNull(0))
						{
							return dbDataReader.GetInt32(0);
						}
						// An empty table gives MAX(id) = NULL and lands here.
						return 1;
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
		}
		
		/// <summary>
		/// Returns the integer id of the first row whose column equals the value, or -1 if none
		/// does. The column name serves both as the bracketed column and as the parameter name.
		/// </summary>
		private int FindID(string table, string column, string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				throw new ArgumentOutOfRangeException();
			}
			// For ("Languages", "Code", "en") this builds SELECT [id] FROM [Languages] WHERE
			// [Code] = @Code.
			string sql = string.Format("SELECT [id] FROM [{0}] WHERE [{1}] = @{1}", table, column);
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, column, value);
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						if (dbDataReader.Read() && !dbDataReader.IsDBNull(0))
						{
							return dbDataReader.GetInt32(0);
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Same query shape as FindID for tables keyed by Guid. Returns Guid.Empty when no row
		/// matches.
		/// </summary>
		private Guid FindGuid(string table, string column, string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				throw new ArgumentOutOfRangeException();
			}
			string sql = string.Format("SELECT [id] FROM [{0}] WHERE [{1}] = @{1}", table, column);
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, column, value);
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						// The loop returns on its first row, so only the first match is used.
						while (dbDataReader.Read())
						{
							return dbDataReader.GetGuid(0);
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			return Guid.Empty;
		}
		
		/// <summary>
		/// Returns the id of the translation joining these two segments, looking first among the
		/// rows staged for bulk insert and then in the database, or -1 if neither has one.
		/// </summary>
		public int FindTranslationID(int sourceID, int targetID)
		{
			DataRow[] clashes;
			// Staged rows are checked first, because they are not yet in the database.
			if (this.BulkInsertTranslations.Rows.Count > 0)
			{
				clashes = this.BulkInsertTranslations.Select("sourceSegment_id = " + sourceID + " AND targetSegment_id = " + targetID);
				if (clashes.Length > 0)
				{
					return (int)clashes[0]["id"];
				}
			}
			
			string sql = "SELECT [id] FROM [Translations] WHERE [sourceSegment_id] = @source AND [targetSegment_id] = @target";
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, "source", sourceID);
					AddWithValue(dbCommand, "target", targetID);
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						if (dbDataReader.Read() && !dbDataReader.IsDBNull(0)) {
							return dbDataReader.GetInt32(0);
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Returns the source and target segment ids of one translation, in that order, or an empty
		/// array if no translation has the id.
		/// </summary>
		public int[] FindSegmentIDsForTranslationID(int translationId)
		{
			string sql = "SELECT [sourcesegment_id], [targetsegment_id] FROM [Translations] WHERE [id] = @id";
			List<int> ids = new List<int>();
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, "id", translationId);
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						// The id is the primary key, so at most one pair is added.
						while (dbDataReader.Read() && !dbDataReader.IsDBNull(0))
						{
							ids.Add(dbDataReader.GetInt32(0));
							ids.Add(dbDataReader.GetInt32(1));
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			return ids.ToArray();
		}

		/// <summary>
		/// Finds a stored segment with the same trimmed text and language, by comparing hashes, and
		/// returns its id or -1. The caller's context is checked against the found segment's
		/// context: foundContext reports whether it is already there, and when it is not, the
		/// stored contexts are merged into the caller's context object so the caller can write the
		/// combination back.
		/// </summary>
		public int FindSegmentID(string language, ITokenizedString segment, bool checkInternalReps, ref SegmentContext context, out bool foundContext)
		{
			foundContext = false;
			// An empty segment or a missing language never matches.
			if (segment.IsEmpty || string.IsNullOrEmpty(language))
			{
				return -1;
			}
			ITokenizedString trimmedSegment = segment.Trim();
			// Staged segments are searched only when the caller asks for repeats within the
			// import.
			if (this.BulkInsertSegments.Rows.Count > 0)
			{
				if (checkInternalReps)
				{
					var foundSegs = this.BulkInsertSegments.Select("Hash = " + trimmedSegment.GetHashCode() + " AND Language_ID = " + this.FindLanguage(language));
					if (foundSegs.Length > 0)
					{
						SegmentContext ctx = new SegmentContext(foundSegs[0]["Context"].ToString());
						// ContainsSegmentContext decides whether the caller's context is already
						// stored for this segment.
						foundContext = ctx.ContainsSegmentContext(context);
						if (!foundContext)
						{
							// The stored contexts are added to the caller's ref context; the
							// stored row itself is not changed here.
							context.AddContexts(ctx.GetDbString());
						}
						return (int)foundSegs[0]["id"];
					}
				}
			}
			// The language is matched through a join on the lowercased code, so no language row is
			// created by this lookup, unlike the staged path, which calls FindLanguage.
			string sql = "SELECT s.[id], s.[Context] FROM [Segments] AS s INNER JOIN [Languages] AS l ON (s.[language_id] = l.[id]) WHERE (l.[Code] = @lang) AND (s.[Hash] = @hash)";
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					AddWithValue(dbCommand, "lang", language.ToLowerInvariant());
					AddWithValue(dbCommand, "hash", trimmedSegment.GetHashCode());
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						if (dbDataReader.Read() && !dbDataReader.IsDBNull(0))
						{
							// A NULL context column is read as an empty context.
							SegmentContext ctx = new SegmentContext(dbDataReader.IsDBNull(1) ? string.Empty : dbDataReader.GetString(1));
							foundContext = ctx.ContainsSegmentContext(context);
							if (!foundContext)
							{
								context.AddContexts(ctx.GetDbString());
							}
							return dbDataReader.GetInt32(0);
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			// -1 when no stored segment has this hash in this language.
			return -1;
		}

		/// <summary>
		/// Batch version of FindSegmentID: the result has one id per input segment, at the same
		/// index, with 0 for segments not found. The languages array runs parallel to segments.
		/// </summary>
		public int[] FindSegmentIDS(string[] languages, ITokenizedString[] segments, bool checkInternalReps)
		{
			// A new int array starts at all zeros, which is the "not found" value here.
			int[] segmentIDs = new int[segments.Length];
			// Empty input returns the zero-filled array, or an empty one, without any lookup.
			if (segments.Length == 0 || languages.Length == 0)
			{
				return segmentIDs;
			}
			// When checkInternalReps is set and every segment is already staged, the staged ids
			// are returned and the database is not queried.
			if (this.BulkInsertSegments.Rows.Count > 0)
			{
				if (checkInternalReps)
				{
					bool foundAll = true;
					for (int i = 0; i < segments.Length; i++)
					{
						// A null segment counts as not found, which forces the database query
						// below.
						var foundSegs = (segments[i] == null) ? new DataRow[0] : this.BulkInsertSegments.Select("Hash = " + segments[i].Trim().GetHashCode() + " AND Language_ID = " + this.FindLanguage(languages[i]));
						if (foundSegs.Length > 0)
						{
							segmentIDs[i] = (int)foundSegs[0]["id"];
						}
						else
						{
							foundAll = false;
						}
					}
					// Ids already found among the staged rows stay in the array, and the database
					// query below fills only the slots still at 0.
					if (foundAll)
					{
						return segmentIDs;
					}
				}
			}
			// The two IN lists are grown one parameter at a time by replacing the marker with
			// "@hashN,marker". The leftover markers are then removed.
			StringBuilder stringBuilder = new StringBuilder("SELECT s.[id], s.[Hash], l.[Code] FROM [Segments] AS s INNER JOIN [Languages] AS l ON (s.[language_id] = l.[id]) WHERE (l.[Code] in (@langReplace)) AND (s.[Hash] in (@hashReplace))");
			// For two non-null segments with two languages this yields "IN (@lang0,@lang1)" and
			// "IN (@hash0,@hash1)".
			for (int i = 0; i < segments.Length; i++)
			{
				if (segments[i] != null)
				{
					stringBuilder.Replace("@hashReplace", "@hash" + i + ",@hashReplace");
				}
				if (languages.Length > i && !string.IsNullOrEmpty(languages[i]))
				{
					stringBuilder.Replace("@langReplace", "@lang" + i + ",@langReplace");
				}
			}
			// Removes ",@langReplace" first and then a bare "@langReplace", so a list that got no
			// entries ends up with nothing between its parentheses.
			stringBuilder = stringBuilder.Replace(",@langReplace", "");
			stringBuilder = stringBuilder.Replace("@langReplace", "");
			stringBuilder = stringBuilder.Replace(",@hashReplace", "");
			stringBuilder = stringBuilder.Replace("@hashReplace", "");
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(stringBuilder.ToString(), dbConnection))
				{
					// Parameters are added under exactly the same conditions that put their names
					// into the SQL.
					for (int j = 0; j < segments.Length; j++)
					{
						if (segments[j] != null)
						{
							AddWithValue(dbCommand, "hash" + j, segments[j].Trim().GetHashCode());
						}
						if (languages.Length > j && !string.IsNullOrEmpty(languages[j]))
						{
							AddWithValue(dbCommand, "lang" + j, languages[j].ToLowerInvariant());
						}
					}
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						// A row can match any hash paired with any language in the lists, so each
						// row is checked against every input to find which slot it belongs to.
						while (dbDataReader.Read() && !dbDataReader.IsDBNull(0))
						{
							int found = -1;
							// If several inputs have the same hash and language, the last index
							// wins.
							for (int k = 0; k < segments.Length; k++)
							{
								if (segments[k] != null && segments[k].Trim().GetHashCode() == dbDataReader.GetInt32(1) && languages[k].ToLowerInvariant() == dbDataReader.GetString(2))
								{
									found = k;
								}
							}
							// The first id found for a slot is kept; later rows for that slot are
							// ignored.
							if (found != -1 && segmentIDs[found] == 0)
							{
								segmentIDs[found] = dbDataReader.GetInt32(0);
							}
						}
					}
				}
			}
			finally
			{
				if (this.Connection != dbConnection)
				{
					dbConnection.Dispose();
				}
			}
			return segmentIDs;
		}

		/// <summary>
		/// Finds translations whose stored source text equals the segment, keyed by translation id.
		/// Each candidate is rescored with the fuzzy matcher, and only scores of exactly 100 are
		/// kept. A kept match gets confirmation level 101 instead of 100 when both its source and
		/// its target context contain the current context.
		/// </summary>
		private IDictionary<int, ITranslationSuggestion> GetExactTranslations(string sourceLanguage, ITokenizedString segment, string targetLanguage, string preContextSource, string postContextSource, FuzzyMatcher matcher)
		{
			IDictionary<int, ITranslationSuggestion> result = new Dictionary<int, ITranslationSuggestion>();
			// Column positions in this SELECT are fixed: the reader below uses 0 to 24 by index,
			// with the target context last at 24. Language codes are compared with LIKE.
			string sqlQuery = "SELECT trans.id as 'TransId', trans.CreatedOn as 'TransCreated', trans.Creator as 'TransCreator', s1.Context as 'Context', s1.SegmentText as 'SourceText', s1.id as 'SourceID', s1.CreatedOn as 'SourceCreated', s1.ModifiedOn as 'SourceModified', s1.LastModifier as 'SourceLastModifier', s1.Document as 'SourceDocument', s1.Project as 'SourceProject', s1.Domain as 'SourceDomain', s1.Client as 'SourceClient', s1.Creator as 'SourceCreator', s2.SegmentText as 'TargetText', s2.id as 'TargetID', s2.CreatedOn as 'TargetCreated', s2.ModifiedOn as 'TargetModified', s2.LastModifier as 'TargetLastModifier', s2.Document as 'TargetDocument', s2.Project as 'TargetProject', s2.Domain as 'TargetDomain', s2.Client as 'TargetClient', s2.Creator as 'TargetCreator', s2.Context as 'TargetContext' FROM Translations trans, Segments s1, Segments s2 WHERE s1.id = trans.sourceSegment_id AND s2.id = trans.targetSegment_id AND s2.language_id in (SELECT id from Languages WHERE Code LIKE @targetLanguage) AND s1.language_id in (SELECT id from Languages WHERE Code LIKE @sourceLanguage) ";
			// Without tags only the exact comparison text is searched for; rows come back in
			// translation id order.
			string lastPart = "AND s1.SegmentText = @sourceText ORDER BY trans.id ASC";
			Dictionary<int, KeyValuePair<int, string>> sourceTranslations = new Dictionary<int, KeyValuePair<int, string>>();
			Dictionary<int, KeyValuePair<int, string>> targetTranslations = new Dictionary<int, KeyValuePair<int, string>>();
			Dictionary<int, KeyValuePair<int, SegmentContext>> sourceContexts = new Dictionary<int, KeyValuePair<int, SegmentContext>>();
			Dictionary<int, KeyValuePair<int, SegmentContext>> targetContexts = new Dictionary<int, KeyValuePair<int, SegmentContext>>();
			List<Dictionary<string, string>> strings = new List<Dictionary<string, string>>();
			List<Dictionary<string, DateTime?>> dates = new List<Dictionary<string, DateTime?>>();
			DbConnection dbConnection = this.CreateConnection();
			ITokenizedString trimmedSegment = segment.Trim();
			// Stored SegmentText has atomic markers replaced by placeholder markers, so a tagged
			// segment is also searched for in its swapped form.
			bool foundNonCoreTag = trimmedSegment.ComparisonString.Contains(TagHelpers.AtomicMarker);
			bool foundCoreTag = trimmedSegment.ComparisonString.Contains(TagHelpers.PlaceholderMarker);
			string replacedPlaceholderSource = string.Empty;
			bool doesContainTags = foundNonCoreTag || foundCoreTag;
			if (doesContainTags)
			{
				// With tags present, both spellings are accepted: the text as given, and the text
				// with its markers swapped.
				lastPart = "AND (s1.SegmentText IN (@sourceText, @replacedSourceText)) ORDER BY trans.id ASC";
				if (foundNonCoreTag)
				{
					replacedPlaceholderSource = trimmedSegment.ComparisonString.Replace(TagHelpers.AtomicMarker, TagHelpers.PlaceholderMarker);
				}
				else
				{
					if (foundCoreTag)
					{
						replacedPlaceholderSource = trimmedSegment.ComparisonString.Replace(TagHelpers.PlaceholderMarker, TagHelpers.AtomicMarker);
					}
				}
			}
			sqlQuery += lastPart;
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sqlQuery, dbConnection))
				{
					AddWithValue(dbCommand, "sourceLanguage", sourceLanguage);
					AddWithValue(dbCommand, "targetLanguage", targetLanguage);
					AddWithValue(dbCommand, "sourceText", trimmedSegment.ComparisonString);
					if (doesContainTags)
					{
						AddWithValue(dbCommand, "replacedSourceText", replacedPlaceholderSource);
					}
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						while (dbDataReader.Read())
						{
							// A result set narrower than five columns yields an empty result.
							if (dbDataReader.FieldCount < 5)
							{
								return result;
							}
							int transId = dbDataReader.GetInt32(0);
							int sourceID = dbDataReader.GetInt32(5);
							string realsourceText = dbDataReader.GetString(4).Trim();
							// The score compares the untrimmed segment against the stored text, so
							// only a full 100 counts as exact.
							int sourceFuzzyScore = matcher.MatchSegmentToString(segment, realsourceText);
							// The four maps are keyed by translation id, so a repeated id would
							// overwrite its entry.
							if (sourceFuzzyScore == 100)
							{
								string sourceContext = (dbDataReader.IsDBNull(3)) ? "" : dbDataReader.GetString(3);
								string targetContext = dbDataReader.IsDBNull(24) ? "" : dbDataReader.GetString(24);
								int targetID = dbDataReader.GetInt32(15);
								string targetText = dbDataReader.GetString(14).Trim();
								sourceTranslations[transId] = new KeyValuePair<int, string>(sourceID, realsourceText);
								targetTranslations[transId] = new KeyValuePair<int, string>(targetID, targetText);
								sourceContexts[transId] = new KeyValuePair<int, SegmentContext>(sourceID, new SegmentContext(sourceContext));
								targetContexts[transId] = new KeyValuePair<int, SegmentContext>(targetID, new SegmentContext(targetContext));
							}
							// Metadata is collected for every row, but it is kept only for full
							// matches below, so its order matches the order in which matches were
							// added.
							Dictionary<string, string> tempStrings = new Dictionary<string, string>
							{
								{
									"transCreator",
									(dbDataReader.IsDBNull(2)) ? "" : dbDataReader.GetString(2)
								},
								{
									"sourceModifier",
									(dbDataReader.IsDBNull(8)) ? "" : dbDataReader.GetString(8)
								},
								{
									"sourceDocument",
									(dbDataReader.IsDBNull(9)) ? "" : dbDataReader.GetString(9)
								},
								{
									"sourceProject",
									(dbDataReader.IsDBNull(10)) ? "" : dbDataReader.GetString(10)
								},
								{
									"sourceDomain",
									(dbDataReader.IsDBNull(11)) ? "" : dbDataReader.GetString(11)
								},
								{
									"sourceClient",
									(dbDataReader.IsDBNull(12)) ? "" : dbDataReader.GetString(12)
								},
								{
									"sourceCreator",
									(dbDataReader.IsDBNull(13)) ? "" : dbDataReader.GetString(13)
								},
								{
									"targetModifier",
									(dbDataReader.IsDBNull(18)) ? "" : dbDataReader.GetString(18)
								},
								{
									"targetDocument",
									(dbDataReader.IsDBNull(19)) ? "" : dbDataReader.GetString(19)
								},
								{
									"targetProject",
									(dbDataReader.IsDBNull(20)) ? "" : dbDataReader.GetString(20)
								},
								{
									"targetDomain",
									(dbDataReader.IsDBNull(21)) ? "" : dbDataReader.GetString(21)
								},
								{
									"targetClient",
									(dbDataReader.IsDBNull(22)) ? "" : dbDataReader.GetString(22)
								},
								{
									"targetCreator",
									(dbDataReader.IsDBNull(23)) ? "" : dbDataReader.GetString(23)
								}
							};
							// A NULL date falls back to UtcNow and later goes through the same
							// UTC-to-local conversion as stored dates.
							Dictionary<string, DateTime?> tempDates = new Dictionary<string, DateTime?>
							{
								{
									"transCreated",
									new DateTime?((dbDataReader.IsDBNull(1)) ? DateTime.UtcNow : dbDataReader.GetDateTime(1) )
								},
								{
									"sourceCreated",
									new DateTime?((dbDataReader.IsDBNull(6)) ? DateTime.UtcNow : dbDataReader.GetDateTime(6) )
								},
								{
									"sourceModified",
									new DateTime?((dbDataReader.IsDBNull(7)) ? DateTime.UtcNow : dbDataReader.GetDateTime(7) )
								},
								{
									"targetCreated",
									new DateTime?((dbDataReader.IsDBNull(16)) ? DateTime.UtcNow : dbDataReader.GetDateTime(16) )
								},
								{
									"targetModified",
									new DateTime?((dbDataReader.IsDBNull(17)) ? DateTime.UtcNow : dbDataReader.GetDateTime(17) )
								}
							};
							// strings and dates grow only for 100 scores, in the same order in
							// which sourceTranslations gained its keys.
							if (sourceFuzzyScore == 100)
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
				if (dbConnection != this.Connection)
				{
					dbConnection.Dispose();
				}
			}
			// matchIndex pairs each key with the strings and dates entries of the same row; this
			// holds as long as the keys come out in the order they were added.
			int matchIndex = 0;
			// Markup is loaded per segment after the reader is closed, since
			// BuildSegmentWithMarkup runs its own query.
			foreach (int key in sourceTranslations.Keys)
			{
				int realSourceID = sourceTranslations[key].Key;
				string realsourceText = sourceTranslations[key].Value;
				int targetID = targetTranslations[key].Key;
				string targetText = targetTranslations[key].Value;
				ITokenizedString realSource = BuildSegmentWithMarkup(realSourceID, realsourceText);
				ITokenizedString target = BuildSegmentWithMarkup(targetID, targetText);
				int confirmationLevel = 100;
				// Confirmation 101 needs a stored source context, and both stored contexts must
				// contain the current context built from the lowercased surrounding text.
				if (sourceContexts[key].Value.GetDbString() != "")
				{
					SegmentContext context = new SegmentContext(preContextSource.ToLowerInvariant(), postContextSource.ToLowerInvariant());
					if (sourceContexts[key].Value.ContainsSegmentContext(context))
					{
						if (targetContexts[key].Value.ContainsSegmentContext(context))
						{
							// Level 101 marks an exact match whose context also agrees; the other
							// exact matches stay at 100.
							confirmationLevel = 101;
						}
					}
				}
				Dictionary<string, string> tempStrings = strings[matchIndex];
				string tIDCreator = tempStrings["transCreator"];
				string tSrcPrj = tempStrings["sourceProject"];
				string tSrcDom = tempStrings["sourceDomain"];
				string tSrcClt = tempStrings["sourceClient"];
				string tSrcDoc = tempStrings["sourceDocument"];
				string tSrcMod = tempStrings["sourceModifier"];
				string tSrcCreator = tempStrings["sourceCreator"];
				string tTarPrj = tempStrings["targetProject"];
				string tTarDom = tempStrings["targetDomain"];
				string tTarClt = tempStrings["targetClient"];
				string tTarDoc = tempStrings["targetDocument"];
				string tTarMod = tempStrings["targetModifier"];
				string tTarCreator = tempStrings["targetCreator"];
				Dictionary<string, DateTime?> tempDates = dates[matchIndex];
				// Stored UTC times are marked as UTC and converted to local time for display.
				DateTime? tIDCreated = new DateTime?(DateTime.SpecifyKind(tempDates["transCreated"].Value, DateTimeKind.Utc).ToLocalTime());
				DateTime? tSrcCreated = new DateTime?(DateTime.SpecifyKind(tempDates["sourceCreated"].Value, DateTimeKind.Utc).ToLocalTime());
				DateTime? tSrcModified = new DateTime?(DateTime.SpecifyKind(tempDates["sourceModified"].Value, DateTimeKind.Utc).ToLocalTime());
				DateTime? tTarCreated = new DateTime?(DateTime.SpecifyKind(tempDates["targetCreated"].Value, DateTimeKind.Utc).ToLocalTime());
				DateTime? tTarModified = new DateTime?(DateTime.SpecifyKind(tempDates["targetModified"].Value, DateTimeKind.Utc).ToLocalTime());
				// The Url names this memory as lingo:server/database, with backslashes in the
				// server name turned into slashes.
				ITranslationSuggestion translationSuggestion = new TranslationSuggestion(realSource, target, preContextSource, postContextSource, 0, confirmationLevel, new Url("lingo:" + base.ServerName.Replace("\\", "/") + "/" + base.Name), tIDCreated, tIDCreator, tSrcCreated, tSrcModified, tSrcPrj, tSrcDom, tSrcClt, tSrcDoc, tSrcMod, tSrcCreator, tTarCreated, tTarModified, tTarPrj, tTarDom, tTarClt, tTarDoc, tTarMod, tTarCreator);
				result[key] = translationSuggestion;
				matchIndex++;
			}
			return result;
		}

		/// <summary>
		/// Returns the exact matches if there are any, or returns them even when empty if the
		/// threshold is 100. Otherwise it runs a fuzzy search: a length window and LIKE filters on
		/// chunks of the segment narrow the candidates, the matcher scores each one, and hits are
		/// kept in order of closeness in length. A hit gets one extra point when its stored source
		/// context contains the current context.
		/// </summary>
		public IList<ITranslationSuggestion> GetRelevantTranslations(int threshold, string sourceLanguage, ITokenizedString segment, string targetLanguage, string preContextSource, string postContextSource, FuzzyMatcher matcher)
		{
			IDictionary<int, ITranslationSuggestion> exact = GetExactTranslations(sourceLanguage, segment, targetLanguage, preContextSource, postContextSource, matcher);
			IList<ITranslationSuggestion> result = new List<ITranslationSuggestion>(exact.Values);
			// A threshold of 100 can only be met by exact matches, so the fuzzy query is skipped.
			if (result.Count > 0 || threshold == 100)
			{
				return result;
			}
			ITokenizedString trimmedSegment = segment.Trim();
			// The length window is symmetric around the segment's length: with length 40 and
			// threshold 75, minLength is 30 and maxLength is 80 - 30 = 50.
			int minLength = (int)((float)threshold / 100.0 * (float)trimmedSegment.Length);
			int maxLength = trimmedSegment.Length * 2 - minLength;
			// Chunk size is threshold × 0.4 % of the display length, with at least 2 characters:
			// 40 characters at threshold 75 gives 40 × 0.3 = 12.
			int charsToUse = ((int)((float)trimmedSegment.DisplayString.Length * (0.004 * (double) threshold)) > 2)? (int)((float)trimmedSegment.DisplayString.Length * (0.004 * (double) threshold)) : 2;
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("SELECT trans.id, trans.CreatedOn, trans.Creator, ");
			stringBuilder.Append("s1.Context, s1.SegmentText, s1.id, s1.CreatedOn, s1.ModifiedOn, s1.LastModifier, s1.Document, s1.Project, s1.Domain, s1.Client, s1.Creator, ");
			stringBuilder.Append("s2.SegmentText, s2.id, s2.CreatedOn, s2.ModifiedOn, s2.LastModifier, s2.Document, s2.Project, s2.Domain, s2.Client, s2.Creator ");
			stringBuilder.Append("FROM Translations trans, Segments s1, Segments s2 ");
			stringBuilder.Append("WHERE s1.id = trans.sourceSegment_id ");
			stringBuilder.Append("AND s2.id = trans.targetSegment_id ");
			// Only sources whose stored length lies in the window are considered.
			stringBuilder.Append("AND s1.Length BETWEEN @minLength AND @maxLength ");
			stringBuilder.Append("AND s1.language_id in (SELECT id from Languages WHERE Code = @sourceLanguage) ");
			stringBuilder.Append("AND s2.language_id in (SELECT id from Languages WHERE Code = @targetLanguage) ");
            int prepStart = 0;
            int prepInd = 0;
			stringBuilder.Append("AND (");
			// One LIKE clause per full chunk, plus the final clause after the loop. With 40
			// characters in chunks of 12, the loop adds clauses 0 to 2 and the last clause is
			// number 3.
			while (prepStart + charsToUse < trimmedSegment.DisplayString.Length)
			{
				stringBuilder.Append("s1.RawText LIKE @preparedRawText" + prepInd + " OR ");
                prepInd++;
				prepStart += charsToUse;
			}
            // The clause list closes with the last chunk, so at least one LIKE clause is always
            // present.
            stringBuilder.Append("s1.RawText LIKE @preparedRawText" + prepInd + ") ");
			// Candidates come back in order of how far their length is from the segment's own
			// length.
			stringBuilder.Append("ORDER BY ABS(s1.Length - @segmentLength) ");
			List<KeyValuePair<int, string>> sourceAndTargetSegments = new List<KeyValuePair<int, string>>();
			List<KeyValuePair<int, SegmentContext>> sourceContexts = new List<KeyValuePair<int, SegmentContext>>();
			List<int> scores = new List<int>();
			List<Dictionary<string, string>> tempStringDics = new List<Dictionary<string, string>>();
			List<Dictionary<string, DateTime?>> tempDateDics = new List<Dictionary<string, DateTime?>>();
			// The bar starts at the threshold and rises to each accepted score, so a row is kept
			// only if it scores at least as high as the last one kept.
			int sortedScore = threshold;
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(stringBuilder.ToString(), dbConnection))
			{
				AddWithValue(dbCommand, "sourceLanguage", sourceLanguage);
				AddWithValue(dbCommand, "targetLanguage", targetLanguage);
				AddWithValue(dbCommand, "minLength", minLength);
				AddWithValue(dbCommand, "maxLength", maxLength);
				AddWithValue(dbCommand, "segmentLength", segment.Length);
                prepInd = 0;
                prepStart = 0;
				// This loop must step exactly as the SQL loop above did, so that every
				// @preparedRawTextN it adds appears in the query.
				while (prepStart + charsToUse < trimmedSegment.DisplayString.Length)
				{
					AddWithValue(dbCommand, "preparedRawText" + prepInd, "%" + trimmedSegment.DisplayString.Substring(prepStart, charsToUse) + "%");
					prepStart += charsToUse;
                    prepInd++;
				}
                // The last chunk is moved back so that it is a full chunk long. With 40 characters
                // and chunks of 12, the loop stops at 36, the shift is 12 - 4 = 8, and the final
                // pattern is the last 12 characters, starting at 28.
                int terminalLengthFix = charsToUse < trimmedSegment.DisplayString.Length
                    ? charsToUse - (trimmedSegment.DisplayString.Length - prepStart)
                    : 0;
				// When the segment is no longer than one chunk, the shift is 0 and the whole
				// display string becomes the only pattern.
				AddWithValue(dbCommand, "preparedRawText" + prepInd, "%" + trimmedSegment.DisplayString.Substring(prepStart - terminalLengthFix) + "%");
				using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
				{
					int foundSegments = 0;
					while (dbDataReader.Read())
					{
						int sourceID = dbDataReader.GetInt32(5);
						string sourceText = dbDataReader.GetString(4).Trim();
						int sourceFuzzyScore = matcher.MatchSegmentToString(trimmedSegment, sourceText);
						Dictionary<string, string> tempStrings = new Dictionary<string, string>
						{
							{
								"transCreator",
								(dbDataReader.IsDBNull(2)) ? "" : dbDataReader.GetString(2)
							},
							{
								"sourceModifier",
								(dbDataReader.IsDBNull(8)) ? "" : dbDataReader.GetString(8)
							},
							{
								"sourceDocument",
								(dbDataReader.IsDBNull(9)) ? "" : dbDataReader.GetString(9)
							},
							{
								"sourceProject",
								(dbDataReader.IsDBNull(10)) ? "" : dbDataReader.GetString(10)
							},
							{
								"sourceDomain",
								(dbDataReader.IsDBNull(11)) ? "" : dbDataReader.GetString(11)
							},
							{
								"sourceClient",
								(dbDataReader.IsDBNull(12)) ? "" : dbDataReader.GetString(12)
							},
							{
								"sourceCreator",
								(dbDataReader.IsDBNull(13)) ? "" : dbDataReader.GetString(13)
							},
							{
								"targetModifier",
								(dbDataReader.IsDBNull(18)) ? "" : dbDataReader.GetString(18)
							},
							{
								"targetDocument",
								(dbDataReader.IsDBNull(19)) ? "" : dbDataReader.GetString(19)
							},
							{
								"targetProject",
								(dbDataReader.IsDBNull(20)) ? "" : dbDataReader.GetString(20)
							},
							{
								"targetDomain",
								(dbDataReader.IsDBNull(21)) ? "" : dbDataReader.GetString(21)
							},
							{
								"targetClient",
								(dbDataReader.IsDBNull(22)) ? "" : dbDataReader.GetString(22)
							},
							{
								"targetCreator",
								(dbDataReader.IsDBNull(23)) ? "" : dbDataReader.GetString(23)
							}
						};
						Dictionary<string, DateTime?> tempDates = new Dictionary<string, DateTime?>
						{
							{
								"transCreated",
								new DateTime?((dbDataReader.IsDBNull(1)) ? DateTime.UtcNow : dbDataReader.GetDateTime(1))
							},
							{
								"sourceCreated",
								new DateTime?((dbDataReader.IsDBNull(6)) ? DateTime.UtcNow : dbDataReader.GetDateTime(6))
							},
							{
								"sourceModified",
								new DateTime?((dbDataReader.IsDBNull(7)) ? DateTime.UtcNow : dbDataReader.GetDateTime(7))
							},
							{
								"targetCreated",
								new DateTime?((dbDataReader.IsDBNull(16)) ? DateTime.UtcNow : dbDataReader.GetDateTime(16))
							},
							{
								"targetModified",
								new DateTime?((dbDataReader.IsDBNull(17)) ? DateTime.UtcNow : dbDataReader.GetDateTime(17))
							}
						};
						foundSegments++;
						// For example, with threshold 70 and rows scoring 75, 72 and 80 in that
						// order, 75 is kept and raises the bar to 75, 72 is dropped, and 80 is
						// kept.
						if (sourceFuzzyScore >= sortedScore)
						{
							tempStringDics.Add(tempStrings);
							tempDateDics.Add(tempDates);
							int targetID = dbDataReader.GetInt32(15);
							string targetText = dbDataReader.GetString(14).Trim();
							// Two entries per hit: the source at an even index and its target
							// right after it. The other lists hold one entry per hit, at index i /
							// 2.
							sourceAndTargetSegments.Add(new KeyValuePair<int, string>(sourceID, sourceText));
							sourceAndTargetSegments.Add(new KeyValuePair<int, string>(targetID, targetText));
							sourceContexts.Add(new KeyValuePair<int, SegmentContext>(sourceID, (dbDataReader.IsDBNull(3)) ? new SegmentContext() : new SegmentContext(dbDataReader.GetString(3))));
							scores.Add(sourceFuzzyScore);
							// The bar moves up to the score just accepted.
							sortedScore = sourceFuzzyScore;
						}
					}
				}
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			// Steps two at a time through the source and target pairs built above.
			for (int i = 0; i < sourceAndTargetSegments.Count; i += 2)
			{
				int offset = i + 1;
				int sourceID = sourceAndTargetSegments[i].Key;
				string sourceText = sourceAndTargetSegments[i].Value;
				int targetID = sourceAndTargetSegments[offset].Key;
				string targetText = sourceAndTargetSegments[offset].Value;
				// i / 2 is the hit number shared by scores, contexts and the metadata lists.
				int score = scores[i / 2];
				Dictionary<string, string> tempStrings = tempStringDics[i / 2];
				string tIDCreator = tempStrings["transCreator"];
				string tSrcPrj = tempStrings["sourceProject"];
				string tSrcDom = tempStrings["sourceDomain"];
				string tSrcClt = tempStrings["sourceClient"];
				string tSrcDoc = tempStrings["sourceDocument"];
				string tSrcMod = tempStrings["sourceModifier"];
				string tSrcCreator = tempStrings["sourceCreator"];
				string tTarPrj = tempStrings["targetProject"];
				string tTarDom = tempStrings["targetDomain"];
				string tTarClt = tempStrings["targetClient"];
				string tTarDoc = tempStrings["targetDocument"];
				string tTarMod = tempStrings["targetModifier"];
				string tTarCreator = tempStrings["targetCreator"];
				Dictionary<string, DateTime?> tempDates = tempDateDics[i / 2];
				DateTime? tIDCreated = new DateTime?(DateTime.SpecifyKind(tempDates["transCreated"].Value, DateTimeKind.Utc).ToLocalTime());
				DateTime? tSrcCreated = new DateTime?(DateTime.SpecifyKind(tempDates["sourceCreated"].Value, DateTimeKind.Utc).ToLocalTime());
				DateTime? tSrcModified = new DateTime?(DateTime.SpecifyKind(tempDates["sourceModified"].Value, DateTimeKind.Utc).ToLocalTime());
				DateTime? tTarCreated = new DateTime?(DateTime.SpecifyKind(tempDates["targetCreated"].Value, DateTimeKind.Utc).ToLocalTime());
				DateTime? tTarModified = new DateTime?(DateTime.SpecifyKind(tempDates["targetModified"].Value, DateTimeKind.Utc).ToLocalTime());
				ITokenizedString realSource = BuildSegmentWithMarkup(sourceID, sourceText);
				ITokenizedString target = BuildSegmentWithMarkup(targetID, targetText);
				// A matching stored source context adds one point, so a 100 can become 101.
				if (!string.IsNullOrEmpty(sourceContexts[i / 2].Value.GetDbString()))
				{
					SegmentContext context = new SegmentContext(preContextSource.ToLowerInvariant(), postContextSource.ToLowerInvariant());
					if (sourceContexts[i / 2].Value.ContainsSegmentContext(context))
					{
						score++;
					}
				}
				ITranslationSuggestion translationSuggestion = new TranslationSuggestion(realSource, target, preContextSource, postContextSource, 0, score, new Url("lingo:" + base.ServerName.Replace("\\", "/") + "/" + base.Name), tIDCreated, tIDCreator, tSrcCreated, tSrcModified, tSrcPrj, tSrcDom, tSrcClt, tSrcDoc, tSrcMod, tSrcCreator, tTarCreated, tTarModified, tTarPrj, tTarDom, tTarClt, tTarDoc, tTarMod, tTarCreator);
				result.Add(translationSuggestion);
			}
			return result;
		}

		/// <summary>
		/// Finds up to 100 translations whose source or target text contains, or does not contain,
		/// the given text. It returns them as suggestions without scores and without metadata.
		/// </summary>
		public IList<ITranslationSuggestion> GetSubsegmentMatches(string sourceLanguage, string subsegment, string targetLanguage, string preContextSource, string postContextSource, bool searchTarget, bool contains)
		{
			IList<ITranslationSuggestion> result = new List<ITranslationSuggestion>();
			StringBuilder stringBuilder = new StringBuilder();
			// The server stops at 100 rows, and the reader loop below stops at the same limit.
			stringBuilder.Append("SELECT TOP 100 trans.id as 'SuggestionID', s1.SegmentText as 'SourceSegment', s2.SegmentText as 'TargetSegment', s1.id as 'SourceID', s2.id as 'TargetID', s1.Context ");
			stringBuilder.Append("FROM Translations trans, Segments s1, Segments s2 ");
			stringBuilder.Append("WHERE s1.id = trans.sourceSegment_id ");
			stringBuilder.Append("AND s2.id = trans.targetSegment_id ");
			if (!string.IsNullOrEmpty(sourceLanguage))
			{
				stringBuilder.Append("AND s1.language_id in (SELECT id from Languages WHERE Code = @sourceLanguage) ");
			}
			if (!string.IsNullOrEmpty(targetLanguage))
			{
				stringBuilder.Append("AND s2.language_id in (SELECT id from Languages WHERE Code = @targetLanguage) ");
			}
			// searchTarget chooses which side is tested; contains chooses between LIKE and NOT
			// LIKE.
			if (!searchTarget)
			{
				if (contains)
				{
					stringBuilder.Append("AND (s1.SegmentText LIKE @preparedRawText) ");
				}
				else
				{
					stringBuilder.Append("AND (s1.SegmentText NOT LIKE @preparedRawText) ");
				}
			}
			else
			{
				if (contains)
				{
					stringBuilder.Append("AND (s2.SegmentText LIKE @preparedRawText) ");
				}
				else
				{
					stringBuilder.Append("AND (s2.SegmentText NOT LIKE @preparedRawText) ");
				}
			}
			// Rows are ordered by source length.
			stringBuilder.Append("ORDER BY ABS(s1.Length) ");
			List<KeyValuePair<int, string>> sourceAndTargetSegments = new List<KeyValuePair<int, string>>();
			List<KeyValuePair<int, SegmentContext>> sourceContexts = new List<KeyValuePair<int, SegmentContext>>();
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(stringBuilder.ToString(), dbConnection))
			{
				AddWithValue(dbCommand, "sourceLanguage", sourceLanguage);
				AddWithValue(dbCommand, "targetLanguage", targetLanguage);
				// The text is wrapped in % on both sides without any other escaping, so % or _
				// inside it keep their LIKE meaning.
				AddWithValue(dbCommand, "preparedRawText", "%" + subsegment + "%");
				using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
				{
					int foundSegments = 0;
					while (dbDataReader.Read() && foundSegments < 100)
					{
						int sourceID = dbDataReader.GetInt32(3);
						string sourceText = dbDataReader.GetString(1).Trim();
						foundSegments++;
						int targetID = dbDataReader.GetInt32(4);
						string targetText = dbDataReader.GetString(2).Trim();
						string sourceContext = (dbDataReader.IsDBNull(5)) ? "" : dbDataReader.GetString(5).Trim();
						sourceAndTargetSegments.Add(new KeyValuePair<int, string>(sourceID, sourceText));
						sourceAndTargetSegments.Add(new KeyValuePair<int, string>(targetID, targetText));
						sourceContexts.Add(new KeyValuePair<int, SegmentContext>(sourceID, new SegmentContext(sourceContext)));
					}
				}
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			// Same pair layout as in GetRelevantTranslations: the source at index i, the target at
			// i + 1.
			for (int i = 0; i < sourceAndTargetSegments.Count; i += 2)
			{
				int offset = i + 1;
				int sourceID = sourceAndTargetSegments[i].Key;
				string sourceText = sourceAndTargetSegments[i].Value;
				int targetID = sourceAndTargetSegments[offset].Key;
				string targetText = sourceAndTargetSegments[offset].Value;
				ITokenizedString realSource = BuildSegmentWithMarkup(sourceID, sourceText);
				ITokenizedString target = BuildSegmentWithMarkup(targetID, targetText);
				if (!string.IsNullOrEmpty(sourceContexts[i / 2].Value.GetDbString()))
				{
					SegmentContext context = new SegmentContext(preContextSource.ToLowerInvariant(), postContextSource.ToLowerInvariant());
					sourceContexts[i / 2].Value.ContainsSegmentContext(context);
				}
				// This suggestion overload takes no score and no metadata.
				ITranslationSuggestion translationSuggestion = new TranslationSuggestion(realSource, target, preContextSource, postContextSource, 0, new Url("lingo:" + base.ServerName.Replace("\\", "/") + "/" + base.Name));
				result.Add(translationSuggestion);
			}
			return result;
		}

		/// <summary>
		/// Loads every translation pair for one language pair, with all metadata, as translation
		/// units ready for export. Both language codes are required.
		/// </summary>
		public IList<TranslationUnit> FindExactSegmentPairs(string sourceLanguage, string targetLanguage, bool isDBUpdate)
		{
			// A missing language code throws instead of returning everything.
			if (string.IsNullOrEmpty(sourceLanguage) || string.IsNullOrEmpty(targetLanguage))
			{
				throw new ArgumentOutOfRangeException();
			}
			IList<TranslationUnit> result = new List<TranslationUnit>();
			StringBuilder stringBuilder = new StringBuilder();
			// The reader below uses these columns by index, 0 to 23; their order must not change.
			stringBuilder.Append("SELECT trans.id as 'SuggestionID', s1.SegmentText as 'SourceSegment', s2.SegmentText as 'TargetSegment', s1.id as 'SourceID', s2.id as 'TargetID', s1.Context as 'Context', ");
			stringBuilder.Append("trans.Creator as 'TransCreator', trans.CreatedOn as 'TransDateCreated', s2.Creator as 'TargetCreator', s2.Project as 'TargetProject', s2.Domain as 'TargetDomain', s2.Client as 'TargetClient', s2.Document as 'TargetDocument', s2.LastModifier as 'TargetLastModifier', s2.CreatedOn as 'TargetCreatedOn', s2.ModifiedOn as 'TargetDateModified', ");
			stringBuilder.Append("s1.Creator as 'SourceCreator', s1.Project as 'SourceProject', s1.Domain as 'SourceDomain', s1.Client as 'SourceClient', s1.Document as 'SourceDocument', s1.LastModifier as 'SourceLastModifier', s1.CreatedOn as 'SourceCreatedOn', s1.ModifiedOn as 'SourceDateModified' ");
			stringBuilder.Append("FROM Translations trans, Segments s1, Segments s2 ");
			stringBuilder.Append("WHERE s1.id = trans.sourceSegment_id ");
			stringBuilder.Append("AND s2.id = trans.targetSegment_id ");
			stringBuilder.Append("AND s1.language_id in (SELECT id from Languages WHERE Code = @sourceLanguage) ");
			stringBuilder.Append("AND s2.language_id in (SELECT id from Languages WHERE Code = @targetLanguage) ");
			List<KeyValuePair<int, string>> sourceAndTargetSegments = new List<KeyValuePair<int, string>>();
			List<KeyValuePair<int, SegmentContext>> contexts = new List<KeyValuePair<int, SegmentContext>>();
			List<Dictionary<string, string>> preTmxStrings = new List<Dictionary<string, string>>();
			List<Dictionary<string, DateTime?>> preTmxDates = new List<Dictionary<string, DateTime?>>();
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(stringBuilder.ToString(), dbConnection))
			{
				AddWithValue(dbCommand, "sourceLanguage", sourceLanguage);
				AddWithValue(dbCommand, "targetLanguage", targetLanguage);
				using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
				{
					int foundSegments = 0;
					while (dbDataReader.Read())
					{
						int sourceID = dbDataReader.GetInt32(3);
						string sourceText = dbDataReader.GetString(1).Trim();
						Dictionary<string, string> tempStrings = new Dictionary<string, string>
						{
							{
								"transCreator",
								(dbDataReader.IsDBNull(6)) ? "" : dbDataReader.GetString(6)
							},
							{
								"targetCreator",
								(dbDataReader.IsDBNull(8)) ? "" : dbDataReader.GetString(8)
							},
							{
								"targetProject",
								(dbDataReader.IsDBNull(9)) ? "" : dbDataReader.GetString(9)
							},
							{
								"targetDomain",
								(dbDataReader.IsDBNull(10)) ? "" : dbDataReader.GetString(10)
							},
							{
								"targetClient",
								(dbDataReader.IsDBNull(11)) ? "" : dbDataReader.GetString(11)
							},
							{
								"targetDocument",
								(dbDataReader.IsDBNull(12)) ? "" : dbDataReader.GetString(12)
							},
							{
								"targetLastModifier",
								(dbDataReader.IsDBNull(13)) ? "" : dbDataReader.GetString(13)
							},
							{
								"sourceCreator",
								(dbDataReader.IsDBNull(16)) ? "" : dbDataReader.GetString(16)
							},
							{
								"sourceProject",
								(dbDataReader.IsDBNull(17)) ? "" : dbDataReader.GetString(17)
							},
							{
								"sourceDomain",
								(dbDataReader.IsDBNull(18)) ? "" : dbDataReader.GetString(18)
							},
							{
								"sourceClient",
								(dbDataReader.IsDBNull(19)) ? "" : dbDataReader.GetString(19)
							},
							{
								"sourceDocument",
								(dbDataReader.IsDBNull(20)) ? "" : dbDataReader.GetString(20)
							},
							{
								"sourceLastModifier",
								(dbDataReader.IsDBNull(21)) ? "" : dbDataReader.GetString(21)
							}
						};
						// These dates are read without a NULL check and without conversion to
						// local time, unlike the search methods.
						Dictionary<string, DateTime?> tempDates = new Dictionary<string, DateTime?>
						{
							{
								"transCreated",
								new DateTime?(dbDataReader.GetDateTime(7))
							},
							{
								"targetCreatedOn",
								new DateTime?(dbDataReader.GetDateTime(14))
							},
							{
								"targetDateModified",
								new DateTime?(dbDataReader.GetDateTime(15))
							},
							{
								"sourceCreatedOn",
								new DateTime?(dbDataReader.GetDateTime(22))
							},
							{
								"sourceDateModified",
								new DateTime?(dbDataReader.GetDateTime(23))
							}
						};
						preTmxDates.Add(tempDates);
						preTmxStrings.Add(tempStrings);
						foundSegments++;
						int targetID = dbDataReader.GetInt32(4);
						string targetText = dbDataReader.GetString(2).Trim();
						// Same pair layout as the other methods: the source at i, the target at i
						// + 1, and metadata at i / 2.
						sourceAndTargetSegments.Add(new KeyValuePair<int, string>(sourceID, sourceText));
						sourceAndTargetSegments.Add(new KeyValuePair<int, string>(targetID, targetText));
						contexts.Add(new KeyValuePair<int, SegmentContext>(sourceID, (dbDataReader.IsDBNull(5)) ? new SegmentContext() : new SegmentContext(dbDataReader.GetString(5))));
					}
				}
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			// Markup is loaded per segment after the reader has closed.
			for (int i = 0; i < sourceAndTargetSegments.Count; i += 2)
			{
				int offset = i + 1;
				int sourceID = sourceAndTargetSegments[i].Key;
				string sourceText = sourceAndTargetSegments[i].Value;
				int targetID = sourceAndTargetSegments[offset].Key;
				string targetText = sourceAndTargetSegments[offset].Value;
				ITokenizedString realSource = BuildSegmentWithMarkup(sourceID, sourceText);
				ITokenizedString target = BuildSegmentWithMarkup(targetID, targetText);
				TranslationUnit translationUnit = new TranslationUnit();
				Dictionary<string, string> preString = preTmxStrings[i / 2];
				Dictionary<string, DateTime?> preDate = preTmxDates[i / 2];
				translationUnit.CreationId = preString["transCreator"];
				// These dates are stored on the units as they were read, in UTC.
				translationUnit.CreationDate = preDate["transCreated"];
				TranslationUnitVariant tuvTarget = new TranslationUnitVariant();
				TranslationUnitVariant tuvSource = new TranslationUnitVariant();
				tuvTarget.Language = targetLanguage;
				tuvSource.Language = sourceLanguage;
				tuvTarget.ID = targetID;
				tuvSource.ID = sourceID;
				tuvTarget.TokenizedString = target;
				tuvSource.TokenizedString = realSource;
				tuvTarget.ChangeDate = preDate["targetDateModified"];
				tuvSource.ChangeDate = preDate["sourceDateModified"];
				tuvTarget.Client = preString["targetClient"];
				tuvSource.Client = preString["sourceClient"];
				tuvTarget.CreationDate = preDate["targetCreatedOn"];
				tuvSource.CreationDate = preDate["sourceCreatedOn"];
				tuvTarget.Creator = preString["targetCreator"];
				tuvSource.Creator = preString["sourceCreator"];
				tuvTarget.Document = preString["targetDocument"];
				tuvSource.Document = preString["sourceDocument"];
				tuvTarget.Domain = preString["targetDomain"];
				tuvSource.Domain = preString["sourceDomain"];
				tuvTarget.LastModifier = preString["targetLastModifier"];
				tuvSource.LastModifier = preString["sourceLastModifier"];
				tuvTarget.Project = preString["targetProject"];
				tuvSource.Project = preString["sourceProject"];
				// The unit's context is set only when the source has a stored context.
				if (!string.IsNullOrEmpty(contexts[i / 2].Value.GetDbString()))
				{
					translationUnit.Context = contexts[i / 2].Value.GetDbString();
				}
				translationUnit.Add(tuvSource);
				translationUnit.Add(tuvTarget);
				result.Add(translationUnit);
			}
			return result;
		}
		
		/// <summary>
		/// A reduced form of FindExactSegmentPairs: each unit carries only the segment ids,
		/// languages and tagged text, with no metadata or context.
		/// </summary>
		public IList<TranslationUnit> FindExactSegmentPairsOld(string sourceLanguage, string targetLanguage, bool isDBUpdate)
		{
			if (string.IsNullOrEmpty(sourceLanguage) || string.IsNullOrEmpty(targetLanguage))
			{
				throw new ArgumentOutOfRangeException();
			}
			IList<TranslationUnit> result = new List<TranslationUnit>();
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("SELECT trans.id as 'SuggestionID', s1.SegmentText as 'SourceSegment', s2.SegmentText as 'TargetSegment', s1.id as 'SourceID', s2.id as 'TargetID' ");
			stringBuilder.Append("FROM Translations trans, Segments s1, Segments s2 ");
			stringBuilder.Append("WHERE s1.id = trans.sourceSegment_id ");
			stringBuilder.Append("AND s2.id = trans.targetSegment_id ");
			stringBuilder.Append("AND s1.language_id in (SELECT id from Languages WHERE Code = @sourceLanguage) ");
			stringBuilder.Append("AND s2.language_id in (SELECT id from Languages WHERE Code = @targetLanguage) ");
			List<KeyValuePair<int, string>> sourceAndTargetSegments = new List<KeyValuePair<int, string>>();
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(stringBuilder.ToString(), dbConnection))
			{
				AddWithValue(dbCommand, "sourceLanguage", sourceLanguage);
				AddWithValue(dbCommand, "targetLanguage", targetLanguage);
				using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
				{
					int foundSegments = 0;
					while (dbDataReader.Read())
					{
						int sourceID = dbDataReader.GetInt32(3);
						string sourceText = dbDataReader.GetString(1).Trim();
						foundSegments++;
						int targetID = dbDataReader.GetInt32(4);
						string targetText = dbDataReader.GetString(2).Trim();
						sourceAndTargetSegments.Add(new KeyValuePair<int, string>(sourceID, sourceText));
						sourceAndTargetSegments.Add(new KeyValuePair<int, string>(targetID, targetText));
					}
				}
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			for (int i = 0; i < sourceAndTargetSegments.Count; i += 2)
			{
				int offset = i + 1;
				int sourceID = sourceAndTargetSegments[i].Key;
				string sourceText = sourceAndTargetSegments[i].Value;
				int targetID = sourceAndTargetSegments[offset].Key;
				string targetText = sourceAndTargetSegments[offset].Value;
				ITokenizedString realSource = BuildSegmentWithMarkup(sourceID, sourceText);
				ITokenizedString target = BuildSegmentWithMarkup(targetID, targetText);
				TranslationUnit translationUnit = new TranslationUnit();
				TranslationUnitVariant tuvTarget = new TranslationUnitVariant();
				TranslationUnitVariant tuvSource = new TranslationUnitVariant();
				tuvTarget.Language = targetLanguage;
				tuvSource.Language = sourceLanguage;
				tuvTarget.ID = targetID;
				tuvSource.ID = sourceID;
				tuvTarget.TokenizedString = target;
				tuvSource.TokenizedString = realSource;
				translationUnit.Add(tuvSource);
				translationUnit.Add(tuvTarget);
				result.Add(translationUnit);
			}
			return result;
		}

		/// <summary>
		/// Lists every segment id that has at least one markup row.
		/// </summary>
		private List<int> GetAllMarkupIDs()
		{
			List<int> ids = new List<int>();
			string qryString = "SELECT DISTINCT segment_id FROM Markup";
			// base.CreateConnection is called here, not this class's override, so the query gets
			// its own connection outside any open transaction. The using block disposes it.
			using (DbConnection conn = base.CreateConnection())
			{
				conn.Open();
				using (DbCommand cmd = this.CreateCommand(qryString, conn))
				{
					using (DbDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							ids.Add(reader.GetInt32(0));
						}
					}
				}
			}
			return ids;
		}
		
		/// <summary>
		/// Counts the translations for one language pair with a single query. Both codes are
		/// required.
		/// </summary>
		public int FindExactSegmentPairsCount(string sourceLanguage, string targetLanguage)
		{
			if (string.IsNullOrEmpty(sourceLanguage) || string.IsNullOrEmpty(targetLanguage))
			{
				throw new ArgumentOutOfRangeException();
			}
			int result = -1;
			
			// The {0} and {1} placeholders are not filled in by string formatting:
			// DataContext.ExecuteQuery turns them into SQL parameters.
			string qString = "SELECT COUNT(1) FROM Translations trans INNER JOIN Segments s1 ON s1.id = trans.sourceSegment_id INNER JOIN Segments s2 ON s2.id = trans.targetSegment_id INNER JOIN Languages sLang ON s1.language_id = sLang.id INNER JOIN Languages tLang ON s2.language_id = tLang.id WHERE sLang.Code = {0} AND tLang.Code = {1}";
			DbConnection dbConnection = this.CreateConnection();
			// The DataContext wraps the connection that was passed in; the connection is disposed
			// separately below, unless it is the shared one.
			using (DataContext context = new DataContext(dbConnection))
			{
				// COUNT always yields one row, so First() has a value to take.
				result = context.ExecuteQuery<int>(qString, new object[] { sourceLanguage, targetLanguage }).First();
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Returns each language code that at least one segment uses, once.
		/// </summary>
		public ICollection<string> UsedLanguageCodes()
		{
			string sql = "SELECT DISTINCT l.[Code] FROM [Segments] s INNER JOIN [Languages] l ON l.[id] =  s.[language_id]";
			List<string> languageCodes = new List<string>();
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
			{
				using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
				{
					while (dbDataReader.Read())
					{
						languageCodes.Add(dbDataReader.GetString(0));
					}
				}
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			return languageCodes;
		}
		
		/// <summary>
		/// Returns the language pairs that translations connect. A pair found in both directions is
		/// listed once, in the direction seen first, and is marked bidirectional.
		/// </summary>
		public IEnumerable<LanguagePair> UsedLanguagePairs()
		{
			// The inner DISTINCT gives each source and target language combination once; the outer
			// query turns the ids into codes.
			string sql = "SELECT sl.[Code] AS 'Source', tl.[Code] AS 'Target' FROM [Languages] sl, [Languages] tl, (SELECT DISTINCT ss.[language_id] as 'SLang', ts.[language_id] as 'TLang' FROM [Segments] ss, [Segments] ts, [Translations] t WHERE ss.[id] = t.[sourceSegment_id] AND ts.[id] = t.[targetSegment_id]) AS [foo] WHERE sl.[id] = [foo].[SLang] AND tl.[id] = [foo].[TLang]";
			List<LanguagePair> languagePairs = new List<LanguagePair>();
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
			{
				using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
				{
					while (dbDataReader.Read())
					{
						string source = dbDataReader.GetString(0);
						string target = dbDataReader.GetString(1);
						LanguagePair pair = new LanguagePair(source, target);
						LanguagePair inversePair = new LanguagePair(target, source);
						// A pair whose inverse lacks either language is skipped.
						if (inversePair.SourceLanguage != null && inversePair.TargetLanguage != null)
						{
							// IndexOf relies on LanguagePair's own equality to recognise the
							// reverse of a pair already in the list.
							int inversePairIndex = languagePairs.IndexOf(inversePair);
							if (inversePairIndex < 0)
							{
								languagePairs.Add(pair);
							}
							else
							{
								// For example, after en→de has been added, a later de→en row only
								// marks en→de as bidirectional.
								languagePairs[inversePairIndex].IsBidirectional = true;
							}
						}
					}
				}
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			return languagePairs;
		}

		/// <summary>
		/// Points a translation at a new target segment and returns the number of rows updated. The
		/// update time and creator arguments are not written.
		/// </summary>
		public int ChangeTargetSegment(int translationID, int newTargetID, DateTime updateTime, string creator)
		{
			string commandText = "UPDATE [Translations] SET [targetSegment_id] = @newtarg WHERE [id] = @id";
			int lines = -1;
			DbConnection myConn = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(commandText, myConn))
			{
				AddWithValue(dbCommand, "newtarg", newTargetID);
				AddWithValue(dbCommand, "id", translationID);
				lines = dbCommand.ExecuteNonQuery();
			}
			if (myConn != this.Connection)
			{
				myConn.Dispose();
			}
			return lines;
		}

		/// <summary>
		/// Deletes one translation and returns its former source and target segment ids, so that
		/// callers can remove segments left without translations. Returns (-1, -1) when nothing was
		/// deleted. The segments themselves are left in place.
		/// </summary>
		public KeyValuePair<int, int> DeleteTranslation(int translationID)
		{
			// The segment ids are read before the delete, because afterwards the row is gone.
			string commandText = "SELECT [sourceSegment_id] AS 'SourceID', [targetSegment_id] AS 'TargetID' FROM [Translations] WHERE [id] = @id";
			int sourceID = -1;
			int targetID = -1;

			DbConnection myConn = this.CreateConnection();
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(commandText, myConn))
				{
					AddWithValue(dbCommand, "id", translationID);
					using (DbDataReader dbReader = dbCommand.ExecuteReader())
					{
						if (dbReader.Read())
						{
							sourceID = dbReader.GetInt32(0);
							targetID = dbReader.GetInt32(1);
						}
					}
				}
				commandText = "DELETE FROM [Translations] WHERE [id] = @id";
				using (DbCommand dbCommand = this.CreateCommand(commandText, myConn))
				{
					AddWithValue(dbCommand, "id", translationID);
					// No row deleted means the id did not exist; the ids read earlier are thrown
					// away.
					if (dbCommand.ExecuteNonQuery() == 0){
						return new KeyValuePair<int, int>(-1, -1);
					}
				}
			}
			finally
			{
				if (myConn != this.Connection)
				{
					myConn.Dispose();
				}
			}
			return new KeyValuePair<int, int>(sourceID, targetID);
		}
		
		/// <summary>
		/// Counts the translations that use a segment as either source or target.
		/// PerformCleanupDeletions deletes a segment only when this count is 0.
		/// </summary>
		public int GetTranslationCountForSegmentWithID(int segid)
		{
			// The count is always read, so the initial value of result is never returned.
			string sql = "SELECT COUNT(t.[id]) FROM [Segments] s, [Translations] t WHERE s.id = @id AND (s.id = t.[sourceSegment_id] or s.id = t.[targetSegment_id])";
			int result = -47;
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
			{
				AddWithValue(dbCommand, "id", segid);
				result = (int)dbCommand.ExecuteScalar();
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			return result;
		}
		
		/// <summary>
		/// Returns the ids of all translations that use the segment on either side. The command is
		/// moved onto the shared Connection.
		/// </summary>
		public List<int> GetAllTranslationIdForSegmentWithId(int segid)
		{
			List<int> result = new List<int>();
			string sqlQuery = "SELECT t.[id] FROM [Segments] s, [Translations] t WHERE s.id = @id AND (s.id = t.[sourceSegment_id] or s.id = t.[targetSegment_id])";
			DbConnection dbConnection = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(sqlQuery, dbConnection))
			{
				dbCommand.Connection = this.Connection;
				AddWithValue(dbCommand, "id", segid);
				using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
				{
					while (dbDataReader.Read())
					{
						result.Add(dbDataReader.GetInt32(0));
					}
				}
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Removes a segment's markup and then the segment row. Translations that still point at it
		/// are not touched, so callers remove or repoint them first.
		/// </summary>
		public void DeleteSegment(int segid)
		{
			DeleteMarkup(segid);
			string sql = "DELETE FROM [Segments] WHERE [id] = @id";
			DbConnection myConn = this.CreateConnection();
			using (DbCommand dbCommand = this.CreateCommand(sql, myConn))
			{
				AddWithValue(dbCommand, "id", segid);
				dbCommand.ExecuteNonQuery();
			}
			if (myConn != this.Connection)
			{
				myConn.Dispose();
			}
		}
		
		/// <summary>
		/// Yields one suggestion per target segment that the given source segment is translated
		/// into, in the given target language, carrying the translation id and the tagged target
		/// text. Because this is an iterator, the query runs when enumeration starts, not when the
		/// method is called.
		/// </summary>
		public IEnumerable<ITranslationSuggestion> FindMatchesBySegmentID(int sourceID, string targetLanguage)
		{
			// The target language is matched by exact code.
			string cmdtext = "SELECT t.id as 'ConflictID', s.id as 'SegmentID', s.SegmentText as 'MatchText' FROM Segments s INNER JOIN Translations t ON s.id = t.targetSegment_id INNER JOIN Languages g ON s.language_id = g.id WHERE g.Code = @languageCode AND t.sourceSegment_id = @sourceID";
			Dictionary<int, string> segmentinfo = new Dictionary<int, string>();
			Dictionary<int, int> conflictinfo = new Dictionary<int, int>();
			DbConnection conn = this.CreateConnection();

			using (DbCommand cmd = this.CreateCommand(cmdtext, conn))
			{
				AddWithValue(cmd, "sourceID", sourceID);
				AddWithValue(cmd, "languageCode", targetLanguage);
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						int segid = reader.GetInt32(1);
						string matchText = reader.GetString(2);
						// The maps are keyed by target segment, so two translations to the same
						// target keep the translation id of the last row.
						segmentinfo[segid] = matchText;
						conflictinfo[segid] = reader.GetInt32(0);
					}
				}
			}
			if (conn != this.Connection)
			{
				conn.Dispose();
			}
			// Markup is loaded for each target once the reader and connection are finished with.
			foreach (KeyValuePair<int, string> kvp in segmentinfo)
			{
				ITokenizedString segment = BuildSegmentWithMarkup(kvp.Key, kvp.Value);
				ITokenizedString markupsegment = segment;
				string preContext = "";
				string postContext = "";
				ITranslationSuggestion sug = new TranslationSuggestion(null, markupsegment, preContext, postContext, conflictinfo[kvp.Key], new Url("lingo:" + base.ServerName.Replace("\\", "/") + "/" + base.Name));
				yield return sug;
			}
			yield break;
		}

		/// <summary>
		/// Merges identical segments, meaning the same language, the same text and the same first
		/// 1000 characters of raw text, into the copy with the highest id. Translations are moved
		/// onto that copy; a moved translation that would repeat one the copy already has is
		/// deleted instead. Then the extra segments are deleted and a message reports the counts.
		/// </summary>
		public void PerformCleanupRemoveDuplicates()
		{
			string qString;
			List<int> translationsDeleted = new List<int>();
			List<int> segmentsDeleted = new List<int>();
			Dictionary<int, Tuple<int, string, string>> segmentInfo = new Dictionary<int, Tuple<int, string, string>>();
			StringBuilder mainQuery = new StringBuilder();
			// Selects every segment that is not the highest id of its group, which makes it a
			// duplicate to merge away.
			mainQuery.Append("SELECT id, language_id, SegmentText, RawText FROM Segments WHERE id NOT IN ");
			// RawText is compared only after casting to NVARCHAR(1000), so texts that differ only
			// beyond 1000 characters fall into the same group.
			mainQuery.Append("(SELECT MAX(id) FROM Segments GROUP BY language_id, SegmentText, CAST(RawText AS NVARCHAR(1000)))");
			DbConnection conn = this.CreateConnection();
			using (DbCommand cmd = this.CreateCommand(mainQuery.ToString(), conn))
			{
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						int id = reader.GetInt32(0);
						int languageId = reader.GetInt32(1);
						string segmentText = reader.GetString(2);
						string rawText = reader.GetString(3);
						segmentInfo.Add(id, new Tuple<int, string, string>(languageId, segmentText, rawText));
					}
				}
			}
			if (conn != this.Connection)
			{
				conn.Dispose();
			}

			// maxes maps each duplicate id to the id of the copy that survives, or to -1 if none
			// is found.
			Dictionary<int, int> maxes = new Dictionary<int, int>();
			foreach (int id in segmentInfo.Keys)
			{
				// Finds the survivor for one duplicate with the same grouping keys as the query
				// above.
				qString = "SELECT MAX(id) FROM Segments WHERE (language_id = @langID AND SegmentText = @segText AND CAST(RawText AS NVARCHAR(1000)) = @rawText)";
				conn = this.CreateConnection();
				using (DbCommand cmd = this.CreateCommand(qString, conn))
				{
					Tuple<int, string, string> info = segmentInfo[id];
					AddWithValue(cmd, "langID", info.Item1);
					AddWithValue(cmd, "segText", info.Item2);
					AddWithValue(cmd, "rawText", info.Item3);
					using (DbDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							int max = reader.IsDBNull(0) ? -1 : reader.GetInt32(0);
							maxes.Add(id, max);
						}
					}
				}
				if (conn != this.Connection)
				{
					conn.Dispose();
				}
			}

			// For each duplicate, the source side is handled first and then the target side. On
			// each side, translations that would become repeats are deleted, and the rest are
			// repointed to the survivor.
			foreach (int id in segmentInfo.Keys)
			{
				int oldId = id;
				int newId = maxes[id];
				// Duplicates without a survivor are left alone, and are not deleted further down.
				if (newId != -1)
				{
					List<int> translationTargets = new List<int>();
					// Targets that the survivor already translates into.
					qString = "SELECT targetSegment_id FROM Translations WHERE sourceSegment_id = @newID";
					conn = this.CreateConnection();
					using (DbCommand cmd = this.CreateCommand(qString, conn))
					{
						AddWithValue(cmd, "newID", newId);
						using (DbDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								int targetSegmentId = reader.GetInt32(0);
								translationTargets.Add(targetSegmentId);
							}
						}
					}
					if (conn != this.Connection)
					{
						conn.Dispose();
					}

					// For example, with duplicate 5 and survivor 9: if both 5→20 and 9→20 exist,
					// 5→20 is deleted, and a remaining 5→21 becomes 9→21 in the update below.
					if (translationTargets.Count != 0)
					{
						List<int> translationIDs = new List<int>();
						StringBuilder query = new StringBuilder();
						// The target ids are written into the IN list as quoted literals; only the
						// old id is a parameter.
						query.Append("SELECT id FROM Translations WHERE sourceSegment_id = @oldID AND targetSegment_id IN (");
						for (int i = 0; i < translationTargets.Count; i++)
						{
							int targetId = translationTargets[i];
							query.Append("'" + targetId + "'");
							if (i < translationTargets.Count - 1)
							{
								query.Append(",");
							}
						}
						query.Append(")");
						conn = this.CreateConnection();
						using (DbCommand cmd = this.CreateCommand(query.ToString(), conn))
						{
							AddWithValue(cmd, "oldID", oldId);
							using (DbDataReader reader = cmd.ExecuteReader())
							{
								while (reader.Read())
								{
									int translationId = reader.GetInt32(0);
									translationIDs.Add(translationId);
								}
							}
						}
						if (conn != this.Connection)
						{
							conn.Dispose();
						}
						// DeleteTranslation is called once per id, and the list of deleted ids
						// counts each id once.
						foreach (int translationId in translationIDs)
						{
							this.DeleteTranslation(translationId);
							if (!translationsDeleted.Contains(translationId))
							{
								translationsDeleted.Add(translationId);
							}
						}
					}
					// Whatever translations remain from the duplicate as source now start from the
					// survivor.
					qString = "UPDATE [Translations] SET [sourceSegment_id] = @newID WHERE [sourceSegment_id] = @oldID";
					conn = this.CreateConnection();
					using (DbCommand cmd = this.CreateCommand(qString, conn))
					{
						AddWithValue(cmd, "oldID", oldId);
						AddWithValue(cmd, "newID", newId);
						cmd.ExecuteNonQuery();
					}
					if (conn != this.Connection)
					{
						conn.Dispose();
					}

					// Same steps for the target side: sources that already translate into the
					// survivor.
					List<int> translationSources = new List<int>();
					qString = "SELECT sourceSegment_id FROM Translations WHERE targetSegment_id = @newID";
					conn = this.CreateConnection();
					using (DbCommand cmd = this.CreateCommand(qString, conn))
					{
						AddWithValue(cmd, "newID", newId);
						using (DbDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								int sourceSegmentId = reader.GetInt32(0);
								translationSources.Add(sourceSegmentId);
							}
						}
					}
					if (conn != this.Connection)
					{
						conn.Dispose();
					}

					// Translations from those sources into the duplicate would repeat existing
					// ones, so they are deleted.
					if (translationSources.Count != 0)
					{
						List<int> translationIDs = new List<int>();
						StringBuilder query = new StringBuilder();
						query.Append("SELECT id FROM Translations WHERE targetSegment_id = @oldID AND sourceSegment_id IN (");
						for (int i = 0; i < translationSources.Count; i++)
						{
							int sourceId = translationSources[i];
							query.Append("'" + sourceId + "'");
							if (i < translationSources.Count - 1)
							{
								query.Append(",");
							}
						}
						query.Append(")");
						conn = this.CreateConnection();
						using (DbCommand cmd = this.CreateCommand(query.ToString(), conn))
						{
							AddWithValue(cmd, "oldID", oldId);
							using (DbDataReader reader = cmd.ExecuteReader())
							{
								while (reader.Read())
								{
									int translationId = reader.GetInt32(0);
									translationIDs.Add(translationId);
								}
							}
						}
						if (conn != this.Connection)
						{
							conn.Dispose();
						}

						foreach (int translationId in translationIDs)
						{
							this.DeleteTranslation(translationId);
							if (!translationsDeleted.Contains(translationId))
							{
								translationsDeleted.Add(translationId);
							}
						}
					}

					// The remaining translations into the duplicate now point at the survivor.
					qString = "UPDATE [Translations] SET [targetSegment_id] = @newID WHERE [targetSegment_id] = @oldID";
					conn = this.CreateConnection();
					using (DbCommand cmd = this.CreateCommand(qString, conn))
					{
						AddWithValue(cmd, "oldID", oldId);
						AddWithValue(cmd, "newID", newId);
						cmd.ExecuteNonQuery();
					}
					if (conn != this.Connection)
					{
						conn.Dispose();
					}
				}
			}

			// Only after every translation has been moved are the duplicates deleted, along with
			// their markup.
			foreach (int id in segmentInfo.Keys)
			{
				if (maxes[id] != -1)
				{
					this.DeleteSegment(id);
					if (!segmentsDeleted.Contains(id))
					{
						segmentsDeleted.Add(id);
					}
				}
			}
			// The counts cover deleted translations and deleted segments; repointed translations
			// are not counted.
			var warn = new UserAssistent();
			warn.ConfirmOK(string.Format(
				"{0} duplicate translations and {1} linked identical segments were removed.",
				translationsDeleted.Count, segmentsDeleted.Count));
		}

		/// <summary>
		/// Deletes every segment matching the metadata filters, together with all translations that
		/// use it, and also the partner segments that are left with no translation. Nothing happens
		/// when the settings are null, when no filter is set, or when a date does not parse.
		/// </summary>
		public void PerformCleanupDeletions(Registry metadataSettings)
		{
			// Without settings there is nothing to filter by.
			if (metadataSettings == null)
			{
				return;
			}
			// A null result means there are no filters or a date failed to parse; in either case
			// nothing is deleted.
			Dictionary<int, string> segmentsToDelete = GetSegmentsWithMetadata(metadataSettings);
			if (segmentsToDelete == null)
			{
				return;
			}
			foreach (int segmentID in segmentsToDelete.Keys)
			{
				List<int> translationIDs = this.GetAllTranslationIdForSegmentWithId(segmentID);
				foreach (int id in translationIDs)
				{
					// The returned pair gives the translation's two segments, so the partner can
					// be checked after the link is gone.
					KeyValuePair<int, int> result = this.DeleteTranslation(id);
					// The filtered segment itself is handled after the loop; here only the other
					// side of each translation is checked.
					if (result.Key != segmentID)
					{
						if (this.GetTranslationCountForSegmentWithID(result.Key) == 0)
						{
							this.DeleteSegment(result.Key);
						}
					}
					if (result.Value != segmentID)
					{
						if (this.GetTranslationCountForSegmentWithID(result.Value) == 0)
						{
							this.DeleteSegment(result.Value);
						}
					}
				}
				// The segment is removed once no translation uses it any more.
				if (this.GetTranslationCountForSegmentWithID(segmentID) == 0)
				{
					this.DeleteSegment(segmentID);
				}
			}
		}

		/// <summary>
		/// Replaces text in every segment matching the metadata filters, working on the raw tagged
		/// text so that the tags are kept. Only segments whose tagged text actually changes are
		/// written back.
		/// </summary>
		public void PerformCleanupFindReplace(Registry metadataSettings)
		{
			if (metadataSettings == null)
			{
				return;
			}

			UserAssistent warn = new UserAssistent();
			string findText = metadataSettings.GetString("OldText", null);
			string replaceText = metadataSettings.GetString("NewText", null);
			// Both fields must hold visible text, or the user is told and nothing changes.
			if (string.IsNullOrWhiteSpace(findText) || string.IsNullOrWhiteSpace(replaceText))
			{
				warn.ConfirmOK("\"Text to replace\" and \"New text\" fields may not be left blank.");
				return;
			}

			// Segment ids map to their stored RawText, which is the tagged form.
			Dictionary<int, string> segmentStrings = GetSegmentsWithMetadata(metadataSettings);
			if (segmentStrings == null)
			{
				return;
			}
			Dictionary<int, ITokenizedString> edited = new Dictionary<int, ITokenizedString>();
			foreach (int id in segmentStrings.Keys)
			{
				string tagged = segmentStrings[id];
				// The tagged string is parsed back into tokens so that ReplaceText can work on the
				// text around the tags.
				ITokenizedString origTTS = TokenizedString.CreateFromTagged(tagged);
				ITokenizedString newTTS = origTTS.ReplaceText(findText, replaceText);
				// An unchanged result is skipped, so its modification date and modifier stay as
				// they were.
				if (!tagged.Equals(newTTS.TaggedString))
				{
					edited.Add(id, newTTS);
				}
			}
			foreach (int id in edited.Keys)
			{
				// A null language keeps each segment's language as it is.
				this.ChangeSegmentText(id, edited[id], null, DateTime.UtcNow);
			}
		}

		/// <summary>
		/// Returns the ids and raw tagged texts of the segments that match the filters stored in
		/// the settings. Returns null when no filter is set, or when a date fails to parse (after
		/// the user has been told). Text fields must match exactly. Dates are checked on the client
		/// with exclusive bounds, and a missing date fails an active date filter.
		/// </summary>
		private Dictionary<int, string> GetSegmentsWithMetadata(Registry metadataSettings)
		{
			Dictionary<int, string> segmentsToDelete = new Dictionary<int, string>();
			string langFilter = metadataSettings.GetString("Language", null);
			string creator = metadataSettings.GetString("Creator", null);
			string project = metadataSettings.GetString("Project", null);
			string domain = metadataSettings.GetString("Domain", null);
			string client = metadataSettings.GetString("Client", null);
			string document = metadataSettings.GetString("Document", null);
			string lastModifier = metadataSettings.GetString("LastModifier", null);
			string dateCreatedStart = metadataSettings.GetString("DateCreatedStart", null);
			string dateCreatedEnd = metadataSettings.GetString("DateCreatedEnd", null);
			string dateModifiedStart = metadataSettings.GetString("DateModifiedStart", null);
			string dateModifiedEnd = metadataSettings.GetString("DateModifiedEnd", null);

			// A filter counts as set when its setting exists at all, so an empty string still
			// filters, and matches only an empty column.
			bool filterLang = langFilter != null;
			bool filterCreator = creator != null;
			bool filterProject = project != null;
			bool filterDomain = domain != null;
			bool filterClient = client != null;
			bool filterDocument = document != null;
			bool filterLastMod = lastModifier != null;
			bool filterDateCreated = dateCreatedStart != null || dateCreatedEnd != null;
			bool filterDateModified = dateModifiedStart != null || dateModifiedEnd != null;

			// With nothing to filter by, null is returned rather than every segment.
			if (!filterLang && !filterCreator && !filterProject && !filterDomain
				&& !filterClient && !filterDocument && !filterLastMod && !filterDateCreated && !filterDateModified)
			{
				return null;
			}

			// The default bounds run from year 1 to one year from now, so a single given end
			// leaves the other side open.
			DateTime dateCreatedStartDT = new DateTime(1, 1, 1);
			DateTime dateCreatedEndDT = DateTime.Now.AddYears(1);
			DateTime dateModifiedStartDT = new DateTime(1, 1, 1);
			DateTime dateModifiedEndDT = DateTime.Now.AddYears(1);
			UserAssistent warn = new UserAssistent();

			// Unlike MetadataSearch, a bad date here stops the whole operation.
			if (!string.IsNullOrEmpty(dateCreatedStart) && !DateTime.TryParse(dateCreatedStart, out dateCreatedStartDT))
			{
				warn.ConfirmOK("The 'Created On' start date was entered incorrectly.");
				return null;
			}
			if (!string.IsNullOrEmpty(dateCreatedEnd) && !DateTime.TryParse(dateCreatedEnd, out dateCreatedEndDT))
			{
				warn.ConfirmOK("The 'Created On' end date was entered incorrectly.");
				return null;
			}
			if (!string.IsNullOrEmpty(dateModifiedStart) && !DateTime.TryParse(dateModifiedStart, out dateModifiedStartDT))
			{
				warn.ConfirmOK("The 'Modified On' start date was entered incorrectly.");
				return null;
			}
			if (!string.IsNullOrEmpty(dateModifiedEnd) && !DateTime.TryParse(dateModifiedEnd, out dateModifiedEndDT))
			{
				warn.ConfirmOK("The 'Modified On' end date was entered incorrectly.");
				return null;
			}

			StringBuilder query = new StringBuilder();
			query.AppendLine("SELECT sub.SegmentID, sub.Created, sub.Modified, sub.DisplayText, sub.RawText FROM (");
			StringBuilder psub = new StringBuilder();
			psub.AppendLine("SELECT segment.id as 'SegmentID', segment.CreatedOn as 'Created', segment.ModifiedOn as 'Modified', segment.SegmentText as 'DisplayText', segment.RawText as 'RawText' ");
			psub.AppendLine("FROM Segments segment ");
			// The language value "ALL" turns the language filter off, so neither the join nor the
			// condition is added.
			if (filterLang && langFilter != "ALL")
			{
				psub.AppendLine("INNER JOIN Languages language ON (segment.language_id = language.id) ");
			}
			// The condition is always true; it exists so that every filter below can begin with
			// AND.
			psub.AppendLine("WHERE segment.id = segment.id ");
			if (filterLang && langFilter != "ALL")
			{
				psub.AppendLine("AND language.Code = @langCode");
			}
			// Metadata filters use plain equality, not the wildcard patterns of the search.
			if (filterCreator)
			{
				psub.AppendLine("AND segment.Creator = @creator ");
			}
			if (filterProject)
			{
				psub.AppendLine("AND segment.Project = @project ");
			}
			if (filterDomain)
			{
				psub.AppendLine("AND segment.Domain = @domain ");
			}
			if (filterClient)
			{
				psub.AppendLine("AND segment.Client = @client ");
			}
			if (filterDocument)
			{
				psub.AppendLine("AND segment.Document = @document ");
			}
			if (filterLastMod)
			{
				psub.AppendLine("AND segment.LastModifier = @lastModifier");
			}
			query.Append(psub);
			query.AppendLine(") AS sub ");

			string queryString = query.ToString();
			DbConnection conn = this.CreateConnection();
			using (DbCommand cmd = this.CreateCommand(queryString, conn))
			{
				if (filterLang && langFilter != "ALL")
				{
					AddWithValue(cmd, "langCode", langFilter);
				}
				if (filterCreator)
				{
					AddWithValue(cmd, "creator", creator);
				}
				if (filterProject)
				{
					AddWithValue(cmd, "project", project);
				}
				if (filterDomain)
				{
					AddWithValue(cmd, "domain", domain);
				}
				if (filterClient)
				{
					AddWithValue(cmd, "client", client);
				}
				if (filterDocument)
				{
					AddWithValue(cmd, "document", document);
				}
				if (filterLastMod)
				{
					AddWithValue(cmd, "lastModifier", lastModifier);
				}

				using (DbDataReader reader = cmd.ExecuteReader())
				{
					// Date windows are applied here, row by row, instead of in SQL.
					while (reader.Read())
					{
						int id = reader.GetInt32(0);
						DateTime? createdDate = reader.GetValue(1) as DateTime?;
						DateTime? modifiedDate = reader.GetValue(2) as DateTime?;
						string displayString = reader.GetString(3);
						string rawTokenizedString = reader.GetString(4);
						// Both bounds are exclusive: a segment created exactly at the start time
						// does not pass.
						bool goodCreated = !filterDateCreated || (createdDate.HasValue
							&& DateTime.Compare(createdDate.Value, dateCreatedStartDT) > 0
							&& DateTime.Compare(createdDate.Value, dateCreatedEndDT) < 0);
						bool goodModified = !filterDateModified || (modifiedDate.HasValue
							&& DateTime.Compare(modifiedDate.Value, dateModifiedStartDT) > 0
							&& DateTime.Compare(modifiedDate.Value, dateModifiedEndDT) < 0);
						// A segment id is added once, even if the query returns it more than once.
						if (goodCreated)
						{
							if (goodModified && !segmentsToDelete.ContainsKey(id))
							{
								segmentsToDelete.Add(id, rawTokenizedString);
							}
						}
					}
				}
			}
			if (conn != this.Connection)
			{
				conn.Dispose();
			}
			return segmentsToDelete;
		}
		
		/// <summary>
		/// Lists the distinct source and target language pairs that translations use, with display
		/// names. A name starting with "Unknown" is replaced by its code. An exception while
		/// reading is swallowed, and the pairs gathered so far are returned.
		/// </summary>
		public List<LanguagePair> GetLanguagePairs()
		{
			List<LanguagePair> pairs = new List<LanguagePair>();
			// Both languages' English names come from Languages through the chain of segment
			// joins.
			string sql = "SELECT DISTINCT sl.[Code] as 'orig', sl.[EnglishName], tl.[Code] as 'trans', tl.[EnglishName] FROM [Translations] as t INNER JOIN [Segments] as ss ON t.[sourceSegment_id] = ss.id INNER JOIN [Segments] as ts ON t.[targetSegment_id] = ts.id INNER JOIN [Languages] as sl ON ss.[language_id] = sl.id INNER JOIN [Languages] as tl ON ts.[language_id] = tl.id ORDER BY 'orig', 'trans'";
			DbConnection dbConnection = this.CreateConnection();
			
			try
			{
				using (DbCommand dbCommand = this.CreateCommand(sql, dbConnection))
				{
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						while (dbDataReader.Read())
						{
							XmlLanguage source = new XmlLanguage();
							source.Code = dbDataReader.GetString(0);
							source.Language = dbDataReader.GetString(1);
							// For example, a code stored with the name "Unknown (xx)" is shown as
							// its code.
							if (source.Language.StartsWith("Unknown"))
							{
								source.Language = source.Code;
							}
							XmlLanguage target = new XmlLanguage();
							target.Code = dbDataReader.GetString(2);
							target.Language = dbDataReader.GetString(3);
							if (target.Language.StartsWith("Unknown"))
							{
								target.Language = target.Code;
							}
							pairs.Add(new LanguagePair(source, target));
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (dbConnection != this.Connection)
				{
					dbConnection.Dispose();
				}
			}
			return pairs;
		}

		/// <summary>
		/// Returns the distinct non-NULL values of one column of one table. Both names are put into
		/// the SQL text in brackets, with QuoteIdentifier doubling any closing bracket.
		/// </summary>
		public List<string> GetAllValues(string subfield, string container)
		{
			// For column "Project" of table "Segments" this builds SELECT DISTINCT c.[Project]
			// FROM [Segments] c.
			string cmdText = "SELECT DISTINCT c.[" + QuoteIdentifier(subfield) + "] FROM [" + QuoteIdentifier(container) + "] c";
			List<string> result = new List<string>();
			DbConnection dbConnection = this.CreateConnection();
			DbCommand dbCommand = this.CreateCommand(cmdText, dbConnection);
			try
			{
				DbDataReader dbDataReader = dbCommand.ExecuteReader();
				try
				{
					while (dbDataReader.Read())
					{
						if (!dbDataReader.IsDBNull(0))
						{
							result.Add(dbDataReader.GetString(0));
						}
					}
				}
				finally
				{
					if (dbDataReader != null)
					{
						dbDataReader.Dispose();
					}
				}
			}
			finally
			{
				if (dbCommand != null)
				{
					dbCommand.Dispose();
				}
			}
			if (dbConnection != this.Connection)
			{
				dbConnection.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Doubles each closing bracket so the name stays inside its brackets; "a]b" becomes
		/// "a]]b", and null becomes an empty string.
		/// </summary>
		private static string QuoteIdentifier(string name)
		{
			return (name ?? string.Empty).Replace("]", "]]");
		}
		
		/// <summary>
		/// Every query in this class that goes through this override joins the open transaction by
		/// sharing its connection; without a transaction it gets a new connection, already opened.
		/// Callers dispose what they get unless it is the wrapper's Connection.
		/// </summary>
		public override DbConnection CreateConnection()
		{
			// Inside a transaction, commands must run on the transaction's own connection.
			if (base.Transaction != null)
			{
				if (base.Transaction.Connection != null)
				{
					return base.Transaction.Connection;
				}
				// A transaction with no connection cannot be used, so the call fails at once.
				throw new Exception();
			}
			// Outside a transaction, a new connection from the base class is opened before it is
			// returned.
			DbConnection result = base.CreateConnection();
			result.Open();
			return result;
		}
	}
}
