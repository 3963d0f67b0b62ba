/*
 * Keeps an in-memory map from each file URL to its per-target-language metadata, loaded from the
 * project database's File, FileType and File_Xliff tables, and writes each change back through SQL
 * before or alongside updating the cached entries. The constructor fills the map through Cache,
 * and most queries afterwards read only the map. Database steps open a connection via
 * CreateConnection, mostly under a lock on SourceUrl, and dispose it unless it is the shared
 * Connection. GetMetadata resolves a URL and language to one entry by trying several URL forms.
 * The derived lists mRecentlyCompletedFiles and mTranslatableFiles are built lazily and patched or
 * cleared when files are added, removed or change status.
 */
namespace TELTATRO.LingoProjectKit
{
	#region Using Directives

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	using TELTATRO.CoreKit;
	using TELTATRO.SqlKit;
	using TELTATRO.XmlKit;

	#endregion

	/// <summary>
	/// Multi-language variant of the project property cache: one File row per document, with one
	/// File_Xliff row and one cached metadata entry per target language.
	/// </summary>
	public class MultiLingualProjectPropertyCache : ProjectPropertyCache
	{
		#region Private Fields

		/// <summary>
		/// Keyed by file URL; each list holds the entries for that file, one per target language as
		/// added by Cache and AddFile.
		/// </summary>
		Dictionary<IUrl, List<LingoFileMetadata>> mMultiLingualFiles;

		#endregion

		#region Public Properties

		public override bool CanMerge
		{
			get
			{
				// True as soon as any entry of any language carries a non-empty FlatName, the
				// value LookupUnbundledUrl matches on.
				return (from entries in mMultiLingualFiles.Values
						from md in entries
						where !String.IsNullOrEmpty(md.FlatName)
						select md
					).FirstOrDefault() != null;
			}
		}

		public override IEnumerable<IUrl> AllCompletedFiles
		{
			get
			{
				// An empty map triggers a reload, so a project with no files reruns the Cache
				// query on every access.
				if (mMultiLingualFiles.Count == 0)
				{
					this.Cache();
				}

				// A file counts if any of its language entries has the "completed" code; Distinct
				// collapses the languages to one URL.
				var completedFiles = (from entries in mMultiLingualFiles.Values
						  from md in entries
						  where md.TranslationStatus.Code == "completed"
						  select md.Url
						 );

				return completedFiles.Distinct();
			}
		}

		public override Int32 FileCount
		{
			get
			{
				// Counts distinct file URLs, not per-language entries; a file with three languages
				// counts once.
				return mMultiLingualFiles.Count;
			}
		}

		/// <summary>
		/// Gets the recently completed files.
		/// </summary>
		/// <value>The recently completed files.</value>
		public override IEnumerable<IUrl> RecentlyCompletedFiles
		{
			get
			{
				// Built once and then reused; SetTranslationStatus and RemoveFile patch the stored
				// list instead of rebuilding it.
				if (mRecentlyCompletedFiles != null)
				{
					return mRecentlyCompletedFiles;
				}

				mRecentlyCompletedFiles = new List<IUrl>();

				// COALESCE and the default below give the same fallback, so a missing Project row
				// or a null LastExported both compare against that fallback.
				const String sql = "SELECT COALESCE([LastExported], '2000-01-01') FROM [Project] LIMIT 1";
				var lastExport = new DateTime(2000, 01, 01, 0, 0, 0, DateTimeKind.Utc);
				lock (SourceUrl)
				{
					var connection = CreateConnection();
					using (var command = CreateCommand(sql, connection))
					using (var rdr = command.ExecuteReader())
					{
						if (rdr.Read() && !rdr.IsDBNull(0))
						{
							lastExport = rdr.GetDateTime(0);
						}
					}
					if (connection != Connection)
					{
						connection.Dispose();
					}
				}
				// CompareTo == 1 keeps only status changes strictly later than the last export; a
				// change stamped exactly at the export time is excluded.
				var recentlyCompletedFiles = (from entries in mMultiLingualFiles.Values
						  from md in entries
						  where md.TranslationStatus.Code == "completed" &&
								md.StatusChanged.CompareTo(lastExport) == 1
						  select md.Url
					);

				mRecentlyCompletedFiles.AddRange(recentlyCompletedFiles.Distinct());
				return mRecentlyCompletedFiles;
			}
		}

		#endregion

		/// <summary>
		/// For each URL picks the first entry whose TargetLanguage equals language, or the first
		/// entry of all when language is null; URLs with no match are dropped. With entries de and
		/// fr, "fr" yields the fr entry, while "es" omits that URL.
		/// </summary>
		internal override Dictionary<IUrl, LingoFileMetadata> GetLingoFileMetaData(String language = null)
		{
			return mMultiLingualFiles
							.Select(kvp => new KeyValuePair<IUrl, LingoFileMetadata>(kvp.Key, kvp.Value.Where(md => md.TargetLanguage == language || language == null).FirstOrDefault()))
							.Where(kvp => kvp.Value != null)
							.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);


		}
		/// <summary>
		/// Initializes a new instance of the <see cref="MultiLingualProjectPropertyCache"/> class.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <param name="sourceLanguage">The source language.</param>
		/// <param name="targetLanguages">The target languages.</param>
		public MultiLingualProjectPropertyCache(IUrl url, String sourceLanguage, StringList targetLanguages)
			: base(url, sourceLanguage, targetLanguages)
		{
			// Cache returns early while the map is null, so the map has to be created here before
			// Cache is called.
			mMultiLingualFiles = new Dictionary<IUrl, List<LingoFileMetadata>>();
			this.Cache();
		}

		public override void SetTranslationStatus(IUrl url, FileTranslationStatus status, String language)
		{

			// No write happens when no entry resolves or the status is unchanged.
			var md = this.GetMetadata(url, language);
			if (md == null ||
				 status.Equals(md.TranslationStatus))
			{
				return;
			}

			// The row is addressed by file id plus language, since File_Xliff holds one row per
			// language of a file.
			const String sql = "UPDATE [File_Xliff] SET [translation_status_id] = @translationStatus, [StatusChanged] = @now WHERE [file_id] = @id AND [TargetLanguage] = @language";
			lock (SourceUrl)
			{
				var connection = CreateConnection();
				using (var command = CreateCommand(sql, connection))
				{
					AddWithValue(command, "translationStatus", status.Id);
					AddWithValue(command, "id", md.Id);
					AddWithValue(command, "now", DateTime.UtcNow);
					AddWithValue(command, "language", md.TargetLanguage);
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}

			// Only patched when the list was already built; otherwise the next read of
			// RecentlyCompletedFiles computes it from the database.
			if (mRecentlyCompletedFiles != null &&
				 status.Code == "completed" &&
				 !mRecentlyCompletedFiles.Contains(url))
			{
				mRecentlyCompletedFiles.Add(url);
			}
			// The cached status is set only after the database update has run.
			md.TranslationStatus = status;
		}

		/// <summary>
		/// Skips the database when the count is unchanged; otherwise the cached count is set first,
		/// then the matching File_Xliff row is updated.
		/// </summary>
		protected override void SetSegmentCount(LingoFileMetadata info, Int32 segmentCount)
		{

			if (info.SegmentCount == segmentCount)
			{
				return;
			}

			info.SegmentCount = segmentCount;

			const String sql = "UPDATE [File_Xliff] SET [SegmentCount] = @segmentCount WHERE [file_id] = @id AND [TargetLanguage] = @language";
			lock (SourceUrl)
			{
				var connection = CreateConnection();
				using (var command = CreateCommand(sql, connection))
				{
					AddWithValue(command, "id", info.Id);
					AddWithValue(command, "segmentCount", segmentCount);
					AddWithValue(command, "language", info.TargetLanguage);
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}
		}

		protected override void Cache()
		{
			if (mMultiLingualFiles == null)
			{
				return;
			}
			// Each call rebuilds the whole map from the database.
			mMultiLingualFiles.Clear();

			// Returns one row per file and target language; the reader below relies on this exact
			// column order, indexes 0 through 13.
			const String sql = @"
				SELECT DISTINCT
					 f.[Path], x.[SegmentCount], x.[Created], x.[LastUpdated], x.[LastBundled], f.[FlatName], f.[Title], 
					 f.[Checksum], x.[StatusChanged], x.[translation_status_id], f.[diff_status_id], t.[DisplayName], 
					 f.[id], x.[TargetLanguage]
				FROM
					[File] f INNER JOIN [FileType] t ON t.[id] = f.[file_type_id] INNER JOIN [File_Xliff] x ON x.[file_id] = f.[id]"
				;

			lock (SourceUrl)
			{
				var connection = CreateConnection();
				using (var command = CreateCommand(sql, connection))
				using (var rdr = command.ExecuteReader())
				{
					while (rdr.Read())
					{
						// A null path ends the read loop entirely instead of skipping the row.
						if (rdr.IsDBNull(0))
						{
							break;
						}

						// Cached URLs are built under TargetFolder from the stored relative path.
						var url = new Url(this.TargetFolder, rdr.GetString(0));
						var md = new LingoFileMetadata(url);
						if (rdr.IsDBNull(1))
						{
							md.SegmentCount = 0;
						}
						else
						{
							md.SegmentCount = rdr.GetInt32(1);
						}
						if (!rdr.IsDBNull(2))
						{
							md.Created = rdr.GetDateTime(2);
						}

						if (!rdr.IsDBNull(3))
						{
							try
							{
								// LastUpdated is stored as text: the exact month-day-year pattern
								// is tried first, and any other text, such as the "u" format
								// written by SetLastUpdated and AddFile, falls back to a general
								// parse.
								md.LastUpdated = DateTime.ParseExact(rdr.GetString(3),
															"MM-dd-yyyy HH:mm:ss", null).ToUniversalTime();
							}
							catch
							{
								md.LastUpdated = DateTime.Parse(rdr.GetString(3)).ToUniversalTime();
							}
						}
						if (!rdr.IsDBNull(4))
						{
							md.LastBundled = rdr.GetDateTime(4);
						}
						if (!rdr.IsDBNull(5))
						{
							md.FlatName = rdr.GetString(5);
						}
						if (!rdr.IsDBNull(6))
						{
							md.Title = rdr.GetString(6);
						}
						if (!rdr.IsDBNull(7))
						{
							md.Checksum = rdr.GetString(7);
						}
						if (!rdr.IsDBNull(8))
						{
							md.StatusChanged = rdr.GetDateTime(8);
						}
						if (!rdr.IsDBNull(9))
						{
							// Matched by id; an id not in TranslationStatuses leaves the status
							// null.
							md.TranslationStatus = TranslationStatuses.Where(s => s.Id == rdr.GetInt32(9)).SingleOrDefault();
						}
						if (!rdr.IsDBNull(10))
						{
							// Passes the same connection while this reader is still open.
							md.DiffStatus = this.GetDiffStatusFromId(rdr.GetInt32(10), connection);
						}
						if (!rdr.IsDBNull(11))
						{
							md.FileType = rdr.GetString(11);
						}
						if (!rdr.IsDBNull(12))
						{
							md.Id = rdr.GetInt32(12);
						}
						if (!rdr.IsDBNull(13))
						{
							md.TargetLanguage = rdr.GetString(13);
						}
						// Rows for different languages of one file are grouped under one URL key.
						if (!mMultiLingualFiles.ContainsKey(url))
						{
							mMultiLingualFiles.Add(url, new List<LingoFileMetadata>());
						}
						mMultiLingualFiles[url].Add(md);
					}
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}

			// Files no longer on disk are pruned unless the source folder lies under the user temp
			// path.
			if (!Url.UserTempPath.IsPrefixOf(this.SourceFolder))
			{
				this.CleanupMissingFiles();
			}

			// Tags are loaded after the cleanup, so pruned files are not queried.
			foreach (var entries in mMultiLingualFiles.Values)
			{
				RetrieveTags(entries);
			}
		}

		/// <summary>
		/// Looks up the unbundled URL.
		/// </summary>
		/// <param name="flat">The flat.</param>
		/// <returns></returns>
		public override IUrl LookupUnbundledUrl(IUrl flat)
		{
			// Returns the first file whose FlatName equals the bundled file's name, or null when
			// none does.
			IUrl url = (from entries in mMultiLingualFiles.Values
						from md in entries
						where md.FlatName == flat.Name
						select md.Url
					).FirstOrDefault();
			return url;
		}

		/// <summary>
		/// Gets a collection of files that were updated.
		/// </summary>
		/// <returns>Collection of IUrl.</returns>
		public override IEnumerable<IUrl> GetUpdatedFiles()
		{
			// Any entry whose diff status is not Equal marks the file; its target URL is mapped
			// back to the source folder and languages are merged by Distinct.
			var updatedFiles = (from entries in mMultiLingualFiles.Values
					  from md in entries
					  where md.DiffStatus != XmlDiffStatus.Equal
					  select md.Url.ToReplacedPrefix(this.TargetFolder, this.SourceFolder)
				);
			return updatedFiles.Distinct();
		}

		/// <summary>
		/// Writes the time as "u" text, which Cache later reads back through its fallback parse;
		/// the cache keeps the DateTime as given.
		/// </summary>
		public override void SetLastUpdated(IUrl url, DateTime dt, String language)
		{
			var md = this.GetMetadata(url, language);
			if (md == null)
			{
				return;
			}

			const String sql = "UPDATE [File_Xliff] SET [LastUpdated] = @lastUpdated WHERE [file_id] = @id AND [TargetLanguage] = @language";
			lock (SourceUrl)
			{
				var connection = CreateConnection();
				using (var command = CreateCommand(sql, connection))
				{
					AddWithValue(command, "id", md.Id);
					AddWithValue(command, "language", md.TargetLanguage);
					AddWithValue(command, "lastUpdated", dt.ToString("u", CultureInfo.InvariantCulture));
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}

			md.LastUpdated = dt;
		}
		#region IProjectPropertyCache Members
		public override void AddFile(IUrl url, Int32 segmentCount, DateTime created, DateTime modified, StringList tags, String language, LingoProject oldProject)
		{
			List<LingoFileMetadata> entries = null;
			LingoFileMetadata md = null;

			// A new URL gets a fresh list holding one new entry; the list enters the map only at
			// the end, after the database writes.
			if (!mMultiLingualFiles.TryGetValue(url, out entries))
			{
				entries = new List<LingoFileMetadata>();
				md = new LingoFileMetadata(url);
				entries.Add(md);
			}
			else
			{
				foreach (var candidate in entries)
				{
					if (candidate.TargetLanguage == language)
					{
						md = candidate;
						break;
					}
				}
			}
			// An existing file without an entry for this language gets a new entry appended.
			if (md == null)
			{
				md = new LingoFileMetadata(url);
				entries.Add(md);
			}

			// A non-negative SegmentCount makes this an update of the count only; the insert path
			// below runs only when the entry's count is negative.
			if (md.SegmentCount >= 0)
			{
				if (md.SegmentCount == segmentCount)
				{
					return;
				}
				this.SetSegmentCount(md, segmentCount);
				return;
			}

			// New entries start as "untranslated" unless oldProject reports a status for the same
			// file name in its target folder.
			var defaultStatus = (from st in TranslationStatuses
								 where st.Code == "untranslated"
								 select st).FirstOrDefault();

			if (oldProject != null) //Change xml using basis project
			{
				var status = oldProject.GetTranslationStatus(oldProject.TargetFolder.AddFile(url.Name), language);
				if (status != null)
				{
					defaultStatus = status;
				}
			}
			md.TranslationStatus = defaultStatus;
			md.Title = this.DetermineTitle(url);
			md.Created = created;
			md.LastUpdated = modified;
			md.SegmentCount = segmentCount;
			md.TargetLanguage = language;

			const String sqlFile = @"INSERT INTO [File] ([Path], [file_type_id], [Title], [Created]) VALUES" +
											" (@path, @fileType, @title, @created)";
			lock (SourceUrl)
			{
				DbConnection connection = this.CreateConnection();

				// The File row is shared by all languages: an existing id is reused, and a new row
				// is inserted only when FindFileId returns 0, its id read back with
				// GetLastIdentity.
				var id = this.FindFileId(url, connection);
				var fileType = this.FindFileTypeId(url, connection);
				var newEntry = false;
				if (id == 0)
				{
					using (DbCommand fileCommand = this.CreateCommand(sqlFile, connection))
					{
						String relativePathName = this.GetRelativePath(url).ToString();
						AddWithValue(fileCommand, "path", relativePathName);
						AddWithValue(fileCommand, "fileType", fileType);
						AddWithValue(fileCommand, "title", md.Title);
						AddWithValue(fileCommand, "created", created);
						fileCommand.ExecuteNonQuery();
					}
					id = this.GetLastIdentity(connection);
					newEntry = true;
				}
				md.Id = id;

				// Tags reach the database only with a newly inserted File row; for an existing row
				// they are attached to the cached entry alone.
				if (newEntry && id > 0 && tags != null && tags.Count > 0)
				{
					AddFileTags(connection, md, tags);
				}
				else if (tags != null && tags.Count > 0)
				{
					md.AddFileTags(tags);
				}

				// get the file type
				const String sqlFileType = @"SELECT [DisplayName] FROM [FileType] WHERE [id] = @typeID";
				using (DbCommand command = this.CreateCommand(sqlFileType, connection))
				{
					AddWithValue(command, "typeID", fileType);
					using (IDataReader rdr = command.ExecuteReader())
					{
						if (rdr.Read() && !rdr.IsDBNull(0))
						{
							md.FileType = rdr.GetString(0);
						}
					}
				}

				// Each call that gets this far inserts a File_Xliff row for this language under
				// the shared file id.
				const String sqlXliff = "INSERT INTO [File_Xliff] ([file_id], [SegmentCount], [Created], " +
										"[LastUpdated], [translation_status_id], [TargetLanguage]) VALUES (@fileid, " +
										"@count, @created, @modified, @translationStatus, @language)";
				using (DbCommand command = this.CreateCommand(sqlXliff, connection))
				{
					AddWithValue(command, "fileid", md.Id);
					AddWithValue(command, "count", segmentCount);
					AddWithValue(command, "translationStatus", defaultStatus.Id);
					AddWithValue(command, "created", created);
					AddWithValue(command, "modified", modified.ToString("u", CultureInfo.InvariantCulture));
					AddWithValue(command, "language", language);
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}
			mMultiLingualFiles[url] = entries;
			// Clears the memoized list so GetTranslatableFiles rebuilds it with the new file.
			mTranslatableFiles = null;
		}

		internal override IEnumerable<IUrl> GetTranslatableFiles()
		{
			if (mTranslatableFiles != null)
			{
				return mTranslatableFiles.Distinct<IUrl>();
			}
			// A file is translatable when any language entry has segments or its extension is in
			// the image list.
			mTranslatableFiles = (from entries in mMultiLingualFiles.Values
								  from lfm in entries
								  where lfm.SegmentCount > 0 || lfm.Url.HasExtensionIn(LingoProject.ImageExtensionList)
								  select lfm.Url
									).Distinct<IUrl>().ToList<IUrl>();

			return mTranslatableFiles.Distinct<IUrl>();
		}

		internal override void RemoveFile(IUrl url)
		{
			// An empty language takes the first entry of the file, only to obtain its shared file
			// id.
			var md = GetMetadata(url, String.Empty);
			if (md == null)
			{
				return;
			}

			// Bundle links and tags are deleted before the File row, each in its own locked
			// connection.
			const String sqlBundleFile = "DELETE FROM [Bundle_File] WHERE [file_id] = @id";
			lock (SourceUrl)
			{
				var connection = CreateConnection();
				using (var command = CreateCommand(sqlBundleFile, connection))
				{
					AddWithValue(command, "id", md.Id);
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}

			const String sqlFileTag = "DELETE FROM [File_Tag] WHERE [file_id] = @id";
			lock (SourceUrl)
			{
				var connection = CreateConnection();
				using (var command = CreateCommand(sqlFileTag, connection))
				{
					AddWithValue(command, "id", md.Id);
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}

			const String sqlFile = "DELETE FROM [File] WHERE [id] = @id";
			lock (SourceUrl)
			{
				var connection = CreateConnection();
				using (var command = CreateCommand(sqlFile, connection))
				{
					AddWithValue(command, "id", md.Id);
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}

			// The whole URL with all its language entries leaves the map and both derived lists.
			mMultiLingualFiles.Remove(url);
			if (mRecentlyCompletedFiles != null)
			{
				mRecentlyCompletedFiles.Remove(url);
			}
			if (mTranslatableFiles != null)
			{
				mTranslatableFiles.Remove(url);
			}
		}

		protected override LingoFileMetadata GetMetadata(IUrl u, String language)
		{
			List<LingoFileMetadata> entries = null;

			#region Retrieving using url and lang
			// The exact URL is tried first; an empty or null language returns the first entry.
			if (mMultiLingualFiles.TryGetValue(u, out entries))
			{
				foreach (var md in entries)
				{
					if (md.TargetLanguage == language || String.IsNullOrEmpty(language))
					{
						return md;
					}
				}

			}
			else if (u.GetFileName().LastIndexOf("_") > -1
				 && mMultiLingualFiles.TryGetValue(u.GetUrlWithoutLanguage(), out entries))
			{
				foreach (var md in entries)
				{
					if (md.TargetLanguage == language || String.IsNullOrEmpty(language))
					{
						return md;
					}
				}
			}
			#endregion

			#region Xml file and xml in props checks
			// For internal XLIFF, .xml and .props URLs the extension is stripped and the lookup
			// recurses; only an .xml miss continues to the folder checks below, the other kinds
			// return the recursive result even when null.
			if (u.IsInternalXliff() || u.HasExtensionIn("xml;props"))
			{
				var converted = u.RemoveExtension();
				var convertedMetadata = this.GetMetadata(converted, language);
				if (convertedMetadata != null || !u.HasExtensionIn("xml"))
				{
					return convertedMetadata;
				}
			}
			#endregion

			#region Source folder url checks
			// A source-folder URL is mapped to the target folder, where cached keys live.
			if (this.SourceFolder.IsPrefixOf(u))
			{
				u = u.ToReplacedPrefix(this.SourceFolder, this.TargetFolder);
				if (mMultiLingualFiles.TryGetValue(u, out entries))
				{
					foreach (var md in entries)
					{
						if (md.TargetLanguage == language || String.IsNullOrEmpty(language))
						{
							return md;
						}
					}
				}

				// Fallback scan for a target-folder key with the same extension that EqualsPlain
				// matches; here the language must match exactly, so an empty language finds
				// nothing unless an entry's language is empty.
				var result = (from kvp in mMultiLingualFiles
							  where kvp.Key.HasExtensionIn(u.Extension) && TargetFolder.IsPrefixOf(kvp.Key) && kvp.Key.EqualsPlain(u)
							  select kvp.Value).FirstOrDefault();
				if (result != null)
				{
					return result.Where(md => md.TargetLanguage == language).FirstOrDefault();
				}
			}
			#endregion

			#region Target folder url checks
			// A target-folder URL is also tried under the source folder.
			if (this.TargetFolder.IsPrefixOf(u))
			{
				u = u.ToReplacedPrefix(this.TargetFolder, this.SourceFolder);
				if (mMultiLingualFiles.TryGetValue(u, out entries))
				{
					foreach (var md in entries)
					{
						if (md.TargetLanguage == language || String.IsNullOrEmpty(language))
						{
							return md;
						}
					}
				}
			}
			#endregion

			return null;
		}

		public override void SetTags(IUrl url, StringList tags)
		{
			// Runs without the SourceUrl lock used elsewhere.
			DbConnection connection = this.CreateConnection();
			var fileId = base.FindFileId(url, connection);
			// Replaces the tag set: all existing tags are deleted, then the distinct new tags are
			// written for the first cached entry with that file id.
			const String sql = @"DELETE FROM [File_Tag] WHERE [file_id] = @fileId";
			using (DbCommand command = this.CreateCommand(sql, connection))
			{
				AddWithValue(command, "fileId", fileId);
				command.ExecuteNonQuery();
			}
			AddFileTags(connection, (from matches in (from kvp in mMultiLingualFiles select from md in kvp.Value where md.Id == fileId select md)
									 where matches.Count() > 0
									 select matches).FirstOrDefault().ElementAt(0), tags.Distinct());
			if (connection != Connection)
			{
				connection.Dispose();
			}
		}

		protected override void CleanupMissingFiles()
		{
			// Snapshot with ToList because RemoveFile changes the dictionary while the loop runs.
			var urls = mMultiLingualFiles.Keys.Where(u => !u.DoesExist()).ToList();
			foreach (var url in urls)
			{
				this.RemoveFile(url);
				mMultiLingualFiles.Remove(url);
			}
		}



		internal override void RenameBasisProject(IUrl oldSource, IUrl newSource)
		{
			// An empty language takes the file's first entry, serving only as a check that the
			// file is cached.
			var md = this.GetMetadata(oldSource, string.Empty);
			if (md == null)
			{
				return;
			}

			var oldPath = this.GetRelativePath(oldSource);
			var newPath = this.GetRelativePath(newSource);
			// Equal relative paths need no update.
			if (oldPath.Equals(newPath))
			{
				return;
			}

			const String sql = "UPDATE [File] SET [Path] = @newPath WHERE [Path] = @oldPath";
			lock (SourceUrl)
			{
				var connection = CreateConnection();
				using (var command = CreateCommand(sql, connection))
				{
					AddWithValue(command, "oldPath", oldPath);
					AddWithValue(command, "newPath", newPath);
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}

			// All language entries take the new URL and move under the new key, Add before Remove.
			var entries = mMultiLingualFiles[oldSource];
			foreach (var entry in entries)
			{
				entry.Url = newSource;
			}

			mMultiLingualFiles.Add(newSource, entries);
			mMultiLingualFiles.Remove(oldSource);
		}

		public override void ResetDiffs()
		{
			const String sql = "UPDATE [File] SET [diff_status_id] = @equal WHERE [diff_status_id] <> @equal";
			int equal;
			lock (SourceUrl)
			{
				var connection = CreateConnection();

				// The id of the Equal diff status is read first, then used to reset every File row
				// that differs.
				equal = FindDiffStatusId(XmlDiffStatus.Equal, connection);

				using (var command = CreateCommand(sql, connection))
				{
					AddWithValue(command, "equal", equal);
					command.ExecuteNonQuery();
				}
				if (connection != Connection)
				{
					connection.Dispose();
				}
			}

			// The cached entries are set to Equal after the database update so both sides agree.
			var changed = from entries in mMultiLingualFiles.Values
					 from md in entries
					 where md.DiffStatus != XmlDiffStatus.Equal
					 select md;
			foreach (LingoFileMetadata md in changed)
			{
				md.DiffStatus = XmlDiffStatus.Equal;
			}
		}

		#endregion
	}
}
