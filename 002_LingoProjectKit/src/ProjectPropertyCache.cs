/*
 * Keeps per-file project metadata in a SQLite database and mirrors the rows in memory: translation
 * status, diff status, segment counts, titles, tags, checksums, flat names and timestamps. The
 * constructor loads the status list from the Status table, and only if that succeeds does Cache
 * read every File row into mFiles, keyed by the file's Url under the Target folder. Lookups go
 * through GetMetadata, which maps xliff, Source and Target paths onto one entry. Each setter first
 * updates the database row under a lock on SourceUrl and then updates the matching in-memory
 * entry. Derived lists such as recently completed and translatable files are built lazily and are
 * cleared or patched by the methods that change their inputs.
 */
using System.Data;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.HtmlKit;
using TELTATRO.SQLiteKit;
using TELTATRO.SqlKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlEditorKit;
using TELTATRO.XmlKit;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace TELTATRO.LingoProjectKit
{
    /// <summary>
    /// A cache for storing metadata like the translation status of files and segment counts.
    /// </summary>
    public class ProjectPropertyCache : SQLiteDatabaseWrapper
    {
        /// <summary>
        /// Lazily built list of completed files whose status changed after the last export. Null
        /// means "not yet computed". MarkExported resets it to null; SetTranslationStatus and
        /// RemoveFile patch it only when it already exists.
        /// </summary>
        protected List<IUrl> mRecentlyCompletedFiles;
        private StringList mUsedTagSets;
        private IUrl mOriginalProjectLocation;

        /// <summary>
        /// In-memory copy of the File table, keyed by absolute Url (Target folder plus stored
        /// relative path). Cache fills it, AddFile adds to it, and RemoveFile and
        /// RenameBasisProject remove from it. Most lookups read only this dictionary, not the
        /// database.
        /// </summary>
        private Dictionary<IUrl, LingoFileMetadata> mFiles;

        /// <summary>
        /// Lazily built list of files that have segments or are images. AddFile sets it back to
        /// null so the next read rebuilds it; RemoveFile removes single entries from it.
        /// </summary>
        protected List<IUrl> mTranslatableFiles;
        
        /// <summary>
        /// The language argument is ignored: the same dictionary is returned whatever language is
        /// passed.
        /// </summary>
        internal virtual Dictionary<IUrl, LingoFileMetadata> GetLingoFileMetaData(string targetLanguage = null)
        {
            return mFiles; 
        }

        /// <summary>
        /// Static, so the list is shared by every instance, and each constructor replaces it with
        /// the rows read from its own database. Cache and AddFile resolve statuses against this
        /// list by Id and Code.
        /// </summary>
        public static IList<FileTranslationStatus> TranslationStatuses { get; protected set; }

        //This string is dependent on the underlying database
        public static string Extension
        {
            // The bare extension without a dot, used as the single entry of ExtensionList.
            get { return "liprjdb3"; }
        }

        public static string ExtensionList { get { return Extension; } }

        private IUrl BundleTemporaryFolder
        {
            get
            {
                // A folder beside the database file, named after the database file without its
                // extension plus "Files". For example, a database named "Proj.liprjdb3" gives a
                // sibling folder "ProjFiles". Flat urls created by GenerateFlatUrl and
                // LookupFlatUrl all point into this folder.
                return SourceUrl.ToFolder().AddFolder(SourceUrl.NameWithoutExtension + "Files");
            }
        }

        /// <summary>
        /// the underlying project is organized in a way that allows merging
        /// we defined that some files would have a flatname assigned (namely the ones that come from
        /// a translated translatables folder) - thus if we find one in the cache, we can assume
        /// that this project can be merged
        /// </summary>
        public virtual bool CanMerge
        {
            get
            {
                // Scans the cached entries only; if no entry has a flat name, or the cache is
                // empty, the result is false.
                LingoFileMetadata first = mFiles.Values.Where(md => !String.IsNullOrEmpty(md.FlatName)).FirstOrDefault();
                return first != null;
            }
        }

        /// <summary>
        /// Derived in the constructor as the "Source", "Target" and "Data" subfolders of the folder
        /// that holds the database. GetRelativePath and GetMetadata use them to translate between
        /// absolute and stored paths.
        /// </summary>
        protected IUrl SourceFolder { get; set; }
        protected IUrl TargetFolder { get; set; }
        protected IUrl DataFolder { get; set; }

        /// <summary>
        /// Stored as given by the constructor. The setters that update in-memory data for each
        /// language (SetChecksum, SetTitle, SetDiffStatus) and ComputeUpdatedFiles loop over
        /// TargetLanguages, so it must not be null when they run.
        /// </summary>
        protected string SourceLanguage { get; set; }
        protected StringList TargetLanguages { get; set; }

        /// <summary>
        /// The location of the liprj file (extension liprj3)
        /// </summary>
        public IUrl OriginalProjectLocation
        {
            get
            {
                // The folder is read from the Project table once and then kept. A null result is
                // not kept, so it is queried again on the next access.
                if (mOriginalProjectLocation != null)
                    return mOriginalProjectLocation;
                mOriginalProjectLocation = RetrieveOriginalProjectLocation();
                return mOriginalProjectLocation;
            }
        }

        public List<IUrl> TranslatableFiles
        {
            get
            {
                // GetTranslatableFiles fills mTranslatableFiles as a side effect; its return value
                // is not needed here.
                if (mTranslatableFiles == null)
                {
                    GetTranslatableFiles();
                }
                return mTranslatableFiles;
            }
        }

        public List<IUrl> SourceTranslatableFiles
        {
            // Takes each translatable file and swaps its Target folder path for the Source folder
            // path by plain string replacement. Because string.Replace changes every occurrence,
            // the Target path text is replaced wherever it appears in the file's path, not only at
            // the start.
            get { return GetTranslatableFiles().Select(file => new Url(file.PlainPath.Replace(TargetFolder.PlainPath, SourceFolder.PlainPath))).Select(d => (IUrl)d).ToList(); }
        }

        public virtual IEnumerable<IUrl> AllCompletedFiles
        {
            get
            {
                // An empty cache is refilled from the database before filtering, so a project
                // whose cache was cleared still reports its completed files.
                if (mFiles.Count == 0)
                    Cache();

                // The query is deferred: it reads mFiles each time the result is enumerated, not
                // once when the property is read.
                return from md in mFiles.Values
                       where md.TranslationStatus.Code == "completed"
                       select md.Url;
            }
        }

        public virtual IEnumerable<IUrl> RecentlyCompletedFiles
        {
            get
            {
                if (mRecentlyCompletedFiles != null)
                    return mRecentlyCompletedFiles;

                // The list is assigned before the query runs, so if the query throws, later reads
                // return this empty list instead of retrying.
                mRecentlyCompletedFiles = new List<IUrl>();
                DateTime lastExport = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                // COALESCE makes a missing export date come back as the same floor value as the
                // lastExport default above, so files are compared against the floor when the
                // project was never exported.
                string sql = "SELECT COALESCE([LastExported], '2000-01-01') FROM [Project] LIMIT 1";
                // Every database access in this class locks on the SourceUrl object, so calls made
                // through the same instance run one at a time.
                lock (SourceUrl)
                {
                    DbConnection conn = CreateConnection();
                    using (DbCommand cmd = CreateCommand(sql, conn))
                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            if (!rdr.IsDBNull(0))
                                lastExport = rdr.GetDateTime(0);
                        }
                    }
                    // Only connections created for this call are disposed; the shared Connection,
                    // or a connection owned by an open transaction, stays open for later use.
                    if (conn != Connection)
                        conn.Dispose();
                }


                // CompareTo returns 1 only when StatusChanged is strictly later, so a status
                // change stamped at exactly the export time does not count. mFiles is read as it
                // is; unlike AllCompletedFiles, this property does not reload an empty cache.
                IEnumerable<IUrl> recentlyCompletedFiles = from md in mFiles.Values where md.TranslationStatus.Code == "completed" && md.StatusChanged.CompareTo(lastExport) == 1 select md.Url;

                mRecentlyCompletedFiles.AddRange(recentlyCompletedFiles);

                return mRecentlyCompletedFiles;
            }
        }

        public IEnumerable<string> UsedTagSets
        {
            get
            {
                if (mUsedTagSets != null)
                    return mUsedTagSets;

                mUsedTagSets = new StringList();
                
                return mUsedTagSets;
            }
        }

        /// <summary>
        /// the number of files held in the cache
        /// </summary>
        public virtual int FileCount
        {
            // Counts the in-memory entries only, so it reflects whatever Cache, AddFile and
            // RemoveFile last left in mFiles.
            get { return mFiles.Count; }
        }


        /// <summary>
        /// The base class is given the database url, and SourceUrl refers to it from then on.
        /// </summary>
        public ProjectPropertyCache(IUrl url, string sourceLanguage, StringList targetLanguages)
            :
                base(url)
        {
            SourceFolder = SourceUrl.ToFolder().AddFolder("Source");
            TargetFolder = SourceUrl.ToFolder().AddFolder("Target");
            DataFolder = SourceUrl.ToFolder().AddFolder("Data");

            // The dictionary is created before InitTranslationStatuses so that it is never null,
            // even when the constructor returns early.
            mFiles = new Dictionary<IUrl, LingoFileMetadata>();

            SourceLanguage = sourceLanguage;
            TargetLanguages = targetLanguages;

            InitTranslationStatuses();
            // An empty status list means either the database could not be opened (CreateConnection
            // returned null) or the Status table has no non-diff rows. In both cases mFiles stays
            // empty and nothing is read from the File table.
            if (TranslationStatuses.Count == 0)
            {
                return;
            }
            Cache();
        }

        private void InitTranslationStatuses()
        {
            // The static list is replaced before the query runs, so after a failed open it is
            // empty rather than holding statuses from another project's database.
            TranslationStatuses = new List<FileTranslationStatus>();

            // Only rows with IsDiff = 0 are file statuses. The same table also holds diff
            // statuses, which are read through FindDiffStatusId and GetDiffStatusFromId.
            string sql = "SELECT [id], [Code], [DisplayName] FROM [Status] WHERE [IsDiff] = 0";


            // CreateConnection returns null when the database file turned out not to be a database
            // and was deleted.
            var conn = CreateConnection();
            if(conn == null)
                return;
            
            using (DbCommand cmd = CreateCommand(sql, conn))
            using (DbDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    int pk = rdr.GetInt32(0);
                    string code = rdr.GetString(1);
                    string displayName = rdr.GetString(2);

                    FileTranslationStatus status = new FileTranslationStatus(pk, code, displayName);
                    TranslationStatuses.Add(status);
                }
            }
            if(conn != Connection)
                conn.Dispose();
        }

        public IEnumerable<IUrl> ComputeUpdatedFiles(IUrl root, IEnumerable<IUrl> possiblyUpdatedProjectFiles)
        {
            // Write times are compared with a tolerance of one second so that small timestamp
            // differences alone do not mark a file as changed.
            TimeSpan fudgeFactor = new TimeSpan(0, 0, 1);
            // Stores a fresh connection as the shared one and starts a transaction on it. While
            // the transaction is open, CreateConnection returns its connection, so every
            // SetLastUpdated call below joins the same transaction.
            mConnection = CreateConnection();
            BeginTransaction();

            try
            {
                foreach (IUrl u in possiblyUpdatedProjectFiles)
                {
                    // Maps the candidate from the external root onto the matching path under
                    // TargetFolder.
                    IUrl locationInProject = u.ToReplacedPrefix(root, TargetFolder);

                    // This is an iterator, so nothing here runs until the caller enumerates the
                    // result. Each yield suspends the loop, and the transaction is committed and
                    // the connection disposed only when enumeration finishes or the enumerator is
                    // disposed.
                    if (!locationInProject.DoesFileExist())
                        yield return u; //this file is new to the project
                    else if(u.IsMaplikeProjectFile()) //if we have a Map and an updated project, simply mark the project as updated since we can't really diff this type of file, also, Maps in a project are supposed to be temporary - this should be handled separately sometime in future.
                        yield return u; 
                    else
                    {
                        // The empty language string makes GetMetadata look the file up by path
                        // alone. When there is no entry, LookupLastUpdated falls back to the write
                        // time of the matching Source file.
                        DateTime existingUpdateTime = LookupLastUpdated(locationInProject, String.Empty);
                        DateTime candidateUpdateTime = File.GetLastWriteTimeUtc(u.ToFileSystemPath());

                        // Reports the file only when it is newer by more than the tolerance. For
                        // example, a stored time of 10:00:00 and a file time of 10:00:01.5 differ
                        // by 1.5 s, which is more than 1 s, so the file is yielded; a difference
                        // of exactly 1 s is not.
                        if ((candidateUpdateTime - existingUpdateTime).CompareTo(fudgeFactor) == 1)
                        {
                            yield return u; //file was found to be updated
                            // The stored time is updated only after the caller has taken the
                            // yielded file and asked for the next one. It is written once for each
                            // target language, although the base GetMetadata finds the same entry
                            // for every language.
                            foreach (var targetLanguage in TargetLanguages)
                            {
                                SetLastUpdated(locationInProject, candidateUpdateTime, targetLanguage);
                            }
                        
                        }
                    }
                }
            }
            finally
            {
                // CommitTransaction runs before Connection.Dispose, so the updated times are saved
                // before the shared connection is closed.
                CommitTransaction();
                Connection.Dispose();
            }
        }

        public IUrl LookupFlatUrl(IUrl url)
        {
            LingoFileMetadata md = GetMetadata(url, String.Empty);
            if (md == null)
                return null;
            if (String.IsNullOrEmpty(md.FlatName))
                return null;
            // The stored flat name is only a file name; it is turned into a url by joining it to
            // BundleTemporaryFolder.
            return BundleTemporaryFolder.AddFileEscaped(md.FlatName);
        }

        /// <summary>
        /// generate a flat url for download from the server
        /// </summary>
        /// <remarks>
        /// this url should only be used for uploading or download from the li.server, nothing else
        /// for any url-path computation (other than within bundle generation) use .FlattenUrl
        /// that will ensure that flat names are reliable
        /// </remarks>
        /// <param name="url"></param>
        /// <returns></returns>
        public IUrl Flatten(IUrl url)
        {
            // Returns the stored flat url when there is one; otherwise it creates one from the
            // url's hashed name and stores it, so repeated calls give the same name.
            IUrl flatUrl = LookupFlatUrl(url);
            if (flatUrl != null)
                return flatUrl;

            flatUrl = GenerateFlatUrl(url);
            // SetFlatUrl does nothing for files without metadata, so for an unknown url a flat url
            // is still returned but nothing is saved for it.
            SetFlatUrl(url, flatUrl);
            
            // Also store the checksum of the file
            SetChecksum(url, FileSystem.TryGetChecksumFromFile(url));

            return flatUrl;
        }

        /// <summary>
        /// Rows are matched by their relative Path. Internal xliff urls are reduced to the
        /// converted file's url first, so the checksum lands on the converted file's row.
        /// </summary>
        private void SetChecksum(IUrl url, string checksum)
        {
            string sql = "UPDATE [File] SET [Checksum] = @checksum WHERE [Path] = @path";

            if (url.IsInternalXliff())
                url = url.RemoveExtension(); //don't store the xliff extension, but the original extension

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "checksum", checksum);
                    AddWithValue(cmd, "path", GetRelativePath(url).ToString());
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            // Updates the in-memory entry after the database write. GetMetadata is called once per
            // target language, but the base implementation returns the same entry each time.
            foreach (var targetLanguage in TargetLanguages)
            {
                LingoFileMetadata md = GetMetadata(url, targetLanguage);
                if (md != null)
                    md.Checksum = checksum;
            }
        }

        /// <summary>
        /// set the last export date to now() in the project as the project has
        /// just been successfully uploaded to the server prior to this invocation
        /// </summary>
        internal void MarkExported()
        {
            // Has no WHERE clause, so every Project row gets the same export time.
            string sql = "UPDATE [Project] SET [LastExported] = @now";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "now", DateTime.UtcNow);
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }
            
            // Drops the cached list so the next read of RecentlyCompletedFiles queries the new
            // export time and compares it with StatusChanged again.
            mRecentlyCompletedFiles = null; 
        }


        /// <summary>
        /// try and get the unflattened Url
        /// </summary>
        /// <returns> </returns>
        public virtual IUrl LookupUnbundledUrl(IUrl flat)
        {
            // Compares only the file name of the given url with the stored flat names, so a flat
            // url in any folder matches. The first match wins, and the result is null when no
            // entry has that flat name.
            IUrl unbundled = mFiles.Values.Where(md => md.FlatName == flat.Name).Select(md => md.Url).FirstOrDefault();
            return unbundled;
        }

        /// <summary>
        /// Returns the checksum stored in ProjectPropertyCache for the specified file
        /// </summary>
        /// <param name="url"> </param>
        /// <returns></returns>
        public string LookupChecksum(IUrl url)
        {
            // Reads only the in-memory checksum. It is null when the file is unknown or no
            // checksum was ever loaded or set.
            LingoFileMetadata md = GetMetadata(url, String.Empty);
            if (md == null)
                return null;
            return md.Checksum;
        }

        /// <summary>
        /// just store a preferred flat name for this 
        /// </summary>
        /// <param name="url"></param>
        /// <param name="flat"> </param>
        public void SetFlatUrl(IUrl url, IUrl flat)
        {
            // The metadata lookup uses the url as given, before an xliff extension is removed for
            // the database path, so a xliff url still finds the converted file's entry.
            LingoFileMetadata md = GetMetadata(url, String.Empty);
            if (md == null)
                return;

            string sql = "UPDATE [File] SET [FlatName] = @flatName WHERE [Path] = @path";

            if (url.IsInternalXliff())
                url = url.RemoveExtension(); //don't store the xliff extension, but the original extension

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "flatName", flat.Name);
                    AddWithValue(cmd, "path", GetRelativePath(url).ToString());
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }
            // Only the file name of the flat url is kept; LookupFlatUrl always joins it back onto
            // BundleTemporaryFolder.
            md.FlatName = flat.Name;
        }

        /// <summary>
        /// Follows the same steps as SetChecksum: convert a xliff url, update the row by its
        /// relative Path, then update the in-memory entry for each target language.
        /// </summary>
        internal void SetTitle(IUrl url, string title)
        {
            string sql = "UPDATE [File] SET [Title] = @title WHERE [Path] = @path";

            if (url.IsInternalXliff())
                url = url.RemoveExtension(); //don't store the xliff extension, but the original extension

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "title", title);
                    AddWithValue(cmd, "path", GetRelativePath(url).ToString());
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }
            foreach (var targetLanguage in TargetLanguages)
            {
                LingoFileMetadata md = GetMetadata(url, targetLanguage);
                if (md != null)
                    md.Title = title;
            }
        }

        /// <summary>
        /// Replaces a file's tags: all File_Tag rows for the file are deleted, then the distinct
        /// given tags are inserted again through AddFileTags. Unlike the other writers, it does not
        /// take the SourceUrl lock.
        /// </summary>
        public virtual void SetTags(IUrl url, StringList tags)
        {
            DbConnection conn = CreateConnection();
            int fileId = FindFileId(url, conn);

            string sql = "DELETE FROM [File_Tag] WHERE [file_id] = @fileId";
            DbCommand cmd = CreateCommand(sql, conn);
            try
            {
            AddWithValue(cmd, "fileId", fileId);        
            cmd.ExecuteNonQuery();
            }
            finally
            {
                cmd.Dispose();
            }

            // Finds the in-memory entry by database id rather than by url, matching the id that
            // FindFileId got from the relative path.
            var fileMetadata = (from kvp in mFiles where kvp.Value.Id == fileId select kvp.Value);
            
            AddFileTags(conn, fileMetadata.FirstOrDefault(), tags.Distinct());

            if (conn != Connection)
                conn.Dispose();
        }

        /// <summary>
        /// retrieve the translation status of the given file in the given language
        /// </summary>
        /// <param name="url"></param>
        /// <param name="language"> </param>
        /// <returns></returns>
        public FileTranslationStatus LookupTranslationStatus(IUrl url, string language)
        {
            // Returns null both for unknown files and for entries whose status was not set.
            LingoFileMetadata md = GetMetadata(url, language);
            if (md == null)
                return null;
            return md.TranslationStatus;
        }

        /// <summary>
        /// set the translation status of the given information item
        /// </summary>
        /// <param name="url"></param>
        /// <param name="status"></param>
        /// <param name="language"> </param>
        public virtual void SetTranslationStatus(IUrl url, FileTranslationStatus status, string language)
        {
            // Nothing is written when the file is unknown or already has this status, so
            // StatusChanged keeps the time of the last real change.
            LingoFileMetadata md = GetMetadata(url, language);
            if (md == null || status.Equals(md.TranslationStatus))
                return;

            // StatusChanged is set in the same statement as the status. RecentlyCompletedFiles
            // compares this time with the last export time.
            string sql = "UPDATE [File] SET [translation_status_id] = @translationStatus, [StatusChanged] = @now WHERE [id] = @id";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "translationStatus", status.Id);
                    AddWithValue(cmd, "id", md.Id);
                    AddWithValue(cmd, "now", DateTime.UtcNow);

                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            // Keeps an already built recently-completed list up to date without querying the
            // database again. A file moved away from "completed" is not removed from the list
            // here.
            if (mRecentlyCompletedFiles != null && status.Code == "completed" && !mRecentlyCompletedFiles.Contains(url))
                mRecentlyCompletedFiles.Add(url);

            // The in-memory status is updated last, after the database write has succeeded.
            md.TranslationStatus = status;
        }

        /// <summary>
        /// retrieve the diff status for the given url
        /// </summary>
        /// <param name="url"></param>
        public XmlDiffStatus LookupDiffStatus(IUrl url)
        {
            // Unknown files are reported as Equal, the same value GetUpdatedFiles and ResetDiffs
            // treat as unchanged.
            LingoFileMetadata md = GetMetadata(url, String.Empty);
            if (md == null)
                return XmlDiffStatus.Equal;
            return md.DiffStatus;
        }

        /// <summary>
        /// set the diff status for the given url
        /// </summary>
        /// <param name="url"></param>
        /// <param name="status"> </param>
        public void SetDiffStatus(IUrl url, XmlDiffStatus status)
        {
            LingoFileMetadata md = GetMetadata(url, String.Empty);
            if (md == null)
                return;
            if (md.DiffStatus == status)
                return;

            string sql = "UPDATE [File] SET [diff_status_id] = @diffstatus WHERE [id] = @id";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                // Diff statuses are stored as ids of Status rows with IsDiff = 1. If no row has
                // the enum's name as its Code, FindDiffStatusId gives 0.
                int diffStatus = FindDiffStatusId(status, conn);

                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "id", md.Id);
                    AddWithValue(cmd, "diffstatus", diffStatus);

                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            foreach (var targetLanguage in TargetLanguages)
            {
                md = GetMetadata(url, targetLanguage);
                if (md != null)
                    md.DiffStatus = status;
            }
        }

        /// <summary>
        /// retrieve the number of segments in the given file - or 0 if the file is not cached
        /// </summary>
        /// <param name="url"></param>
        /// <param name="language"> </param>
        /// <returns></returns>
        public int LookupSegmentCount(IUrl url, string language)
        {
            // Returns 0 for unknown files, so callers cannot tell an unknown file from one with no
            // segments.
            LingoFileMetadata md = GetMetadata(url, language);
            if (md == null)
                return 0;
            return md.SegmentCount;
        }

        /// <summary>
        /// store the number of segments in the given file
        /// </summary>
        /// <param name="u"></param>
        /// <param name="segmentCount"></param>
        /// <param name="language"> </param>
        public void SetSegmentCount(IUrl u, int segmentCount, string language)
        {
            // Unknown files are ignored; no row is created for them.
            LingoFileMetadata md = GetMetadata(u, language);
            if (md == null)
                return;
            SetSegmentCount(md, segmentCount);
        }

        protected virtual void SetSegmentCount(LingoFileMetadata info, int segmentCount)
        {
            // An unchanged count skips the database write.
            if (info.SegmentCount == segmentCount)
                return;

            // The in-memory count is set before the update runs, so it changes even if the
            // database write then fails.
            info.SegmentCount = segmentCount;

            string sql = "UPDATE [File] SET [SegmentCount] = @segmentCount WHERE [id] = @id";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "id", info.Id);
                    AddWithValue(cmd, "segmentCount", segmentCount);
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }
        }

        /// <summary>
        /// generate a flat Url that can be uploaded to the server
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        private IUrl GenerateFlatUrl(IUrl original)
        {
            // Uses the url's hashed name as the file name inside BundleTemporaryFolder.
            return BundleTemporaryFolder.AddFileEscaped(original.HashedUrlName);
        }

        public DateTime LookupLastUpdated(IUrl url, string language)
        {
            LingoFileMetadata md = GetMetadata(url, language);
            // For a file without metadata, the time comes from the file system: the url is moved
            // from Target to Source and that file's last write time is returned in UTC.
            if (md == null)
                return url.ToReplacedPrefix(TargetFolder, SourceFolder).TryGetLastWriteTime().ToUniversalTime();
            return md.LastUpdated;
        }

        /// <summary>
        /// set all diff entries to reflect equal state
        /// </summary>
        public virtual void ResetDiffs()
        {
            // Rewrites only the rows that are not already Equal, then clears the same flag on
            // every in-memory entry below.
            string sql = "UPDATE [File] SET [diff_status_id] = @equal WHERE [diff_status_id] <> @equal";
            int equal;

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                equal = FindDiffStatusId(XmlDiffStatus.Equal, conn);
            
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "equal", equal);
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            var changed = from md in mFiles.Values where md.DiffStatus != XmlDiffStatus.Equal select md;
            foreach (LingoFileMetadata info in changed)
            {
                info.DiffStatus = XmlDiffStatus.Equal;
            }
        }

        /// <summary>
        /// Unlike most lookups, this does not check for null, so it expects the url to resolve to
        /// an entry.
        /// </summary>
        public String GetFileTypeDisplayName(IUrl u)
        {
            LingoFileMetadata md = GetMetadata(u, String.Empty);
            return md.FileType;
        }

        public String GetTitle(IUrl u)
        {
            LingoFileMetadata md = GetMetadata(u, String.Empty);
 			return md.Title;
        }


        /// <summary>
        /// get the files that were updated
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<IUrl> GetUpdatedFiles()
        {
            // Lists entries whose diff status is anything other than Equal, mapped back from
            // Target to Source. The query is deferred and reads mFiles each time it is enumerated.
            return from md in mFiles.Values
                    where md.DiffStatus != XmlDiffStatus.Equal
                    select md.Url.ToReplacedPrefix(TargetFolder, SourceFolder);
		}

        /// <summary>
        /// Create an additional table "File_Xliff" to cache the childs that a given file might have. We want this for in progress translation steps, as the child nodes should completely be ignored as they are synchronized with the root nodes upon saving or committing
        /// </summary>
        public void MakeMultiLingual()
        {
            // "if not exists" makes the call repeatable; an existing table is left as it is. Each
            // row refers to a File row by file_id and is removed with it through the cascade.
            string sql = @"CREATE TABLE if not exists [File_Xliff] (
                                [ID] INTEGER NOT NULL ON CONFLICT FAIL PRIMARY KEY ON CONFLICT FAIL AUTOINCREMENT, 
                                [file_id] INT NOT NULL CONSTRAINT [file_xliff_id] REFERENCES [File]([id]) ON DELETE CASCADE ON UPDATE CASCADE, 
                                [SegmentCount] INT, 
                                [Created] datetime NOT NULL, 
                                [LastUpdated] nvarchar, 
                                [LastBundled] datetime, 
                                [translation_status_id] int, 
                                [TargetLanguage] nvARCHAR(10) NOT NULL ON CONFLICT FAIL, 
                                [StatusChanged] datetime);";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }
        }

        /// <summary>
        /// Unknown files are ignored, so ComputeUpdatedFiles cannot record times for files that
        /// have no entry.
        /// </summary>
        public virtual void SetLastUpdated(IUrl url, DateTime dt, string language)
        {
            LingoFileMetadata md = GetMetadata(url, language);
            if (md == null)
                return;

            string sql = "UPDATE [File] SET [LastUpdated] = @lastUpdated WHERE [id] = @id";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "id", md.Id);
                    // Stored as text in the invariant "u" pattern (yyyy-MM-dd HH:mm:ssZ). Cache
                    // first tries another exact pattern and falls back to a general parse, which
                    // reads this form.
                    AddWithValue(cmd, "lastUpdated", dt.ToString("u", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            md.LastUpdated = dt;
        }

        /// <summary>
        /// Takes the file system's creation and last write times, in UTC, and adds the file without
        /// tags.
        /// </summary>
        public void AddFile(IUrl url, int segmentCount, string language)
        {
            AddFile(url, segmentCount, url.TryGetCreationTime().ToUniversalTime(), url.TryGetLastWriteTime().ToUniversalTime(), null, language);
        }

        /// <summary>
        /// Passing null for the old project means the new file starts as "untranslated".
        /// </summary>
        public void AddFile(IUrl url, int segmentCount, DateTime created, DateTime modified, StringList tags, string language)
        {
            AddFile(url, segmentCount, created, modified, tags, language, null);
        }

        /// <summary>
        /// Adds a file or, if it is already known, only refreshes its segment count. For a new file
        /// it works out the status, title and file type, inserts the row, adds tags, and then
        /// records the entry in mFiles.
        /// </summary>
        public virtual void AddFile(IUrl url, int segmentCount, DateTime created, DateTime modified, StringList tags, string language, LingoProject oldProject)
        {
            LingoFileMetadata md;
            if (!mFiles.TryGetValue(url, out md))
                md = new LingoFileMetadata(url);

            // A non-negative count means the entry is already stored: only a changed count is
            // written, and the method ends there. The insert below is reached only when
            // SegmentCount is negative.
            if (md.SegmentCount >= 0)
            {
                if (md.SegmentCount == segmentCount)
                    return;//not changed
                SetSegmentCount(md, segmentCount);
                return;
            }
            
            // A new file starts as "untranslated", looked up by code in the static status list.
            FileTranslationStatus status = TranslationStatuses.Where(st => st.Code == "untranslated").FirstOrDefault();

            if (oldProject != null)
            {
                // Looks in the old project's Target folder for a file with the same name. Only the
                // name is used, so subfolders are not taken into account; when it is found, its
                // status carries over.
                IUrl oldLocation = oldProject.TargetFolder.AddFile(url.Name);
                FileTranslationStatus oldStatus = oldProject.GetTranslationStatus(oldLocation, language);
                if (oldStatus != null)
                    status = oldStatus; 
            }

            md.TranslationStatus = status;
            md.Title = DetermineTitle(url);
            md.Created = created;
            md.LastUpdated = modified;
            md.SegmentCount = segmentCount;

            string sql =
                "INSERT INTO [File] " +
                "([Path], [SegmentCount], [Created], [LastUpdated], [translation_status_id], [file_type_id], [Title]) " +
                "VALUES (@path, @count, @created, @modified, @translationStatus, @fileType, @title)";


            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                // Looks up the file type for the extension, or adds a new type. This runs under
                // the same lock and on the same connection as the insert.
                int fileType = FindFileTypeId(url, conn);

                int id = -1;
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    string path = GetRelativePath(url).ToString();

                    AddWithValue(cmd, "path", path);
                    AddWithValue(cmd, "count", segmentCount);
                    AddWithValue(cmd, "translationStatus", status.Id);
                    AddWithValue(cmd, "fileType", fileType);
                    AddWithValue(cmd, "title", md.Title);
                    AddWithValue(cmd, "created", created);
                    // Created is passed as a DateTime, which AddWithValue raises to the floor date
                    // if it is older. Modified is written as "u" text like SetLastUpdated, so
                    // Cache reads both forms through the same parse.
                    AddWithValue(cmd, "modified", modified.ToString("u", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                }

                // Reads the id of the row just inserted on this connection. Tags are stored only
                // when the id is positive.
                id = GetLastIdentity(conn);
                md.Id = id;

                if (id > 0 && tags != null && tags.Count > 0)
                    AddFileTags(conn, md, tags);

                // Reads back the type's display name so the in-memory entry matches what Cache
                // would load from the FileType join.
                sql = "SELECT [DisplayName] FROM [FileType] WHERE [id] = @typeID";

                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "typeID", fileType);
                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            if (!rdr.IsDBNull(0))
                                md.FileType = rdr.GetString(0);
                        }
                    }
                }
                if(conn != Connection)
                   conn.Dispose();
            }

            // Added only after the database work has succeeded, so a failed insert leaves no
            // in-memory entry.
            mFiles[url] = md;
            
            // Clears the translatable list so the next read includes the new file if it has
            // segments or is an image.
            mTranslatableFiles = null; 
        }

        /// <summary>
        /// Adds the status to the shared static list if it is not already there, inserts a Status
        /// row, and returns the id of the new row. The status object passed in is not changed.
        /// </summary>
        internal int InsertNewTranslationStatus(FileTranslationStatus status)
        {
            if (!TranslationStatuses.Contains(status))
                TranslationStatuses.Add(status);

            string sql = "INSERT INTO [Status] ([Code], [DisplayName]) VALUES (@code, @displayName)";

            int id; 
            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {

                    AddWithValue(cmd, "code", status.Code);
                    AddWithValue(cmd, "displayName", status.Display);
                    cmd.ExecuteNonQuery();
                }
                id = GetLastIdentity(conn);
                if (conn != Connection)
                    conn.Dispose();
            }

            return id;
        }

        /// <summary>
        /// store the source files that the converted files were converted from
        /// </summary>
        /// <param name="originalFiles"></param>
        internal void SetProjectFiles(IEnumerable<IUrl> originalFiles)
        {
            // Clears every Project row before inserting the new list, which also drops the stored
            // LastExported value.
            string sql = "DELETE FROM [Project]";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                    cmd.ExecuteNonQuery();

                sql = "INSERT INTO [Project] ([OriginalLocation], [Created], [LastUpdated]) VALUES (@path, @created, @lastUpdated)";

                foreach (IUrl file in originalFiles)
                {
                    // An entry whose file name starts with "*" is stored as its folder, so the
                    // times below are read from that folder.
                    IUrl u = (file.GetFileName().StartsWith("*")) ? file.ToFolder() : file;

                    DateTime created = File.GetCreationTimeUtc(u.ToFileSystemPath());
                    DateTime modified = File.GetLastWriteTimeUtc(u.ToFileSystemPath());

                    using (DbCommand cmd = CreateCommand(sql, conn))
                    {
                        AddWithValue(cmd, "path", u.ToString());
                        AddWithValue(cmd, "created", created);
                        AddWithValue(cmd, "lastUpdated", modified.ToString("u", CultureInfo.InvariantCulture));
                        cmd.ExecuteNonQuery();
                    }
                }
                if (conn != Connection)
                    conn.Dispose();
            }
        }

        /// <summary>
        /// Builds the list once from the in-memory entries and keeps it until AddFile clears it.
        /// </summary>
        internal virtual IEnumerable<IUrl> GetTranslatableFiles()
        {
            if (mTranslatableFiles != null)
                return mTranslatableFiles;

            // A file counts as translatable when it has at least one segment or has an extension
            // from LingoProject.ImageExtensionList, even when its segment count is 0.
            mTranslatableFiles = (from lfm in mFiles.Values where lfm.SegmentCount > 0 || lfm.Url.HasExtensionIn(LingoProject.ImageExtensionList) select lfm.Url).ToList();
            return mTranslatableFiles;
        }

        /// <summary>
        /// Reloads every File row joined to its FileType. Because of the INNER JOIN, a row whose
        /// file_type_id has no FileType row is not loaded. The columns are read by position, so
        /// their order must match the SELECT list.
        /// </summary>
        protected virtual void Cache()
        {
            // Entries are cleared first, so an exception part way through leaves only the rows
            // read so far.
            mFiles.Clear();
            string sql = "SELECT DISTINCT f.[Path], f.[SegmentCount], f.[Created], f.[LastUpdated], f.[LastBundled], f.[FlatName], f.[Title], f.[Checksum], f.[StatusChanged], f.[translation_status_id], f.[diff_status_id], t.[DisplayName], f.[id] FROM [File] f INNER JOIN [FileType] t ON t.[id] = f.[file_type_id] ";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Reading stops completely at the first row with a null Path; the rows
                            // after it are not loaded.
                            if (rdr.IsDBNull(0))
                                break;
                            // Stored paths are relative and are resolved against TargetFolder
                            // here, whatever folder they were made relative to by GetRelativePath.
                            Url u = new Url(TargetFolder, rdr.GetString(0));
                            LingoFileMetadata md = new LingoFileMetadata(u);
                            if (rdr.IsDBNull(1))
                                md.SegmentCount = 0;
                            else
                                md.SegmentCount = rdr.GetInt32(1);
                            if (!rdr.IsDBNull(2))
                                md.Created = rdr.GetDateTime(2);
                            if (!rdr.IsDBNull(3))
                            {
                                try
                                {
                                    // LastUpdated is text. The exact month-first pattern is tried
                                    // first; any other form, such as the "u" text written by
                                    // SetLastUpdated and AddFile, goes to the general parse in the
                                    // catch.
                                    md.LastUpdated = DateTime.ParseExact(rdr.GetString(3), "MM-dd-yyyy HH:mm:ss", null).ToUniversalTime();
                                }
                                catch
                                {
                                    md.LastUpdated = DateTime.Parse(rdr.GetString(3)).ToUniversalTime();
                                }
                            }
                            if (!rdr.IsDBNull(4))
                                md.LastBundled = rdr.GetDateTime(4);
                            if (!rdr.IsDBNull(5))
                                md.FlatName = rdr.GetString(5);
                            if (!rdr.IsDBNull(6))
                                md.Title = rdr.GetString(6);
                            if (!rdr.IsDBNull(7))
                                md.Checksum = rdr.GetString(7);
                            if (!rdr.IsDBNull(8))
                                md.StatusChanged = rdr.GetDateTime(8);
                            if(!rdr.IsDBNull(9))
                                md.TranslationStatus = TranslationStatuses.Where(s => s.Id == rdr.GetInt32(9)).SingleOrDefault();
                            if (!rdr.IsDBNull(10))
                                md.DiffStatus = GetDiffStatusFromId(rdr.GetInt32(10), conn);
                            if (!rdr.IsDBNull(11))
                                md.FileType = rdr.GetString(11);
                            if (!rdr.IsDBNull(12))
                                md.Id = rdr.GetInt32(12);
                            mFiles[u] = md;
                        }
                    }
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            // The check for files missing on disk is skipped when the Source folder lies under the
            // user's temporary folder.
            if (!Url.UserTempPath.IsPrefixOf(SourceFolder))
                CleanupMissingFiles();

            // Tags are loaded after the missing-file cleanup, so removed files are not queried.
            RetrieveTags(mFiles.Values);
        }

        /// <summary>
        /// Removes the database rows and cache entries of files that no longer exist. The keys are
        /// copied into a list first because the dictionary is changed inside the loop.
        /// </summary>
        protected virtual void CleanupMissingFiles()
        {
            List<IUrl> toRemove = (from u in mFiles.Keys where !u.DoesExist() select u).ToList();
            foreach (IUrl u in toRemove)
            {
                RemoveFile(u);
                mFiles.Remove(u);
            }
        }

        protected XmlDiffStatus GetDiffStatusFromId(int diffId, DbConnection conn)
        {
            string sql = "SELECT [Code] FROM [Status] WHERE [id] = @id";

            using (DbCommand cmd = CreateCommand(sql, conn))
            {
                AddWithValue(cmd, "id", diffId);
                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    // Returns on the first non-null row. The stored Code is parsed into
                    // XmlDiffStatus, with Equal as the default when the row is missing or the code
                    // cannot be parsed.
                    while (rdr.Read() && !rdr.IsDBNull(0))
                        return Value.GetEnumValue(rdr.GetString(0), XmlDiffStatus.Equal, true);
                }
            }
            return XmlDiffStatus.Equal;
        }

        /// <summary>
        /// Moves the file's stored relative Path and re-keys the in-memory entry under the new url.
        /// If the two relative paths are equal, nothing changes, not even the url held by the
        /// entry.
        /// </summary>
        internal virtual void RenameBasisProject(IUrl oldSource, IUrl newSource)
        {
            LingoFileMetadata md = GetMetadata(oldSource, String.Empty);
            if (md == null)
                return;

            IUrl oldPath = GetRelativePath(oldSource);
            IUrl newPath = GetRelativePath(newSource);

            if (oldPath.Equals(newPath))
                return; //no need to move project

            string sql = "UPDATE [File] SET [Path] = @newPath WHERE [Path] = @oldPath";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    // The relative paths are IUrl values; the AddWithValue override turns them
                    // into strings before they are bound.
                    AddWithValue(cmd, "oldPath", oldPath);
                    AddWithValue(cmd, "newPath", newPath);
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            // The entry is stored under the new key before the old key is removed, so it stays in
            // the dictionary throughout.
            md.Url = newSource;
            mFiles[newSource] = md;
            mFiles.Remove(oldSource);
        }

        internal virtual void RemoveFile(IUrl url)
        {
            LingoFileMetadata md = GetMetadata(url, String.Empty);
            if (md == null)
                return;

            // Deletes the rows that refer to the file first (bundle links, then tags) and the File
            // row last. Each delete runs with its own lock and connection.
            string sql = "DELETE FROM [Bundle_File] WHERE [file_id] = @id";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "id", md.Id);
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            sql = "DELETE FROM [File_Tag] WHERE [file_id] = @id";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "id", md.Id);
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            sql = "DELETE FROM [File] WHERE [id] = @id";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "id", md.Id);
                    cmd.ExecuteNonQuery();
                }
                if (conn != Connection)
                    conn.Dispose();
            }

            mFiles.Remove(url);

            // Also removes the file from the lazy lists if they have been built, so they don't
            // need rebuilding.
            if (mRecentlyCompletedFiles != null)
                mRecentlyCompletedFiles.Remove(url);
            if (mTranslatableFiles != null)
                mTranslatableFiles.Remove(url);
        }

        /// <summary>
        /// Finds the entry for a url by trying several forms of it in turn: the url as given; for a
        /// xliff, xml or props url, the url without its last extension; and the same path under the
        /// other of the Source and Target folders. The language is only passed along.
        /// </summary>
        protected virtual LingoFileMetadata GetMetadata(IUrl u, string language)
        {
            LingoFileMetadata md;
            if (mFiles.TryGetValue(u, out md))
                return md;

            // For example, "Target/a.htm.xlf" becomes "Target/a.htm" and that entry is returned.
            // An xml file without a converted entry falls through to the checks below, while a
            // props or xliff file without one returns null here.
            if (u.IsInternalXliff() || u.HasExtensionIn("xml;props"))
            {
                //we don't keep metadata for xliff or conditions files, only the converted
                IUrl converted = u.RemoveExtension();
                LingoFileMetadata convertedMetadata = GetMetadata(converted, language);
                if (convertedMetadata != null || !u.HasExtensionIn("xml"))
                    return convertedMetadata;
            }

            // A Source url is moved to Target. If there is no exact key, it falls back to the
            // first Target entry with the same extension that EqualsPlain matches.
            if (SourceFolder.IsPrefixOf(u))
            {
                u = u.ToReplacedPrefix(SourceFolder, TargetFolder);
                if (mFiles.TryGetValue(u, out md))
                    return md;

                return (from kvp in mFiles where kvp.Key.HasExtensionIn(u.Extension) && TargetFolder.IsPrefixOf(kvp.Key) && kvp.Key.EqualsPlain(u) select kvp.Value).FirstOrDefault();
            }
            else if (TargetFolder.IsPrefixOf(u))
            {
                // A Target url that has no entry of its own is tried under Source.
                u = u.ToReplacedPrefix(TargetFolder, SourceFolder);
                if (mFiles.TryGetValue(u, out md))
                    return md;
            }
                
            return null;
        }

        /// <summary>
        /// Inserts one File_Tag row per tag, finding or adding each Tag row first, and then adds
        /// the tags to the in-memory entry. It does not skip duplicates itself; SetTags passes a
        /// distinct list.
        /// </summary>
        protected void AddFileTags(DbConnection conn, LingoFileMetadata info, IEnumerable<string> tags)
        {
            string sql = "INSERT INTO [File_Tag]([file_id], [tag_id]) VALUES (@fileID, @tagID)";

            foreach (string tag in tags)
            {
                int tagId = AcquireTagID(conn, tag);

                using (DbCommand cmd = CreateCommand(sql, conn))
                {
                    AddWithValue(cmd, "fileID", info.Id);
                    AddWithValue(cmd, "tagID", tagId);
                    cmd.ExecuteNonQuery();
                }                
            }

            info.AddFileTags(tags);
        }

        /// <summary>
        /// Returns the id of the Tag row for the split tag set and name, inserting a new row when
        /// none exists, so each pair is stored only once if all tags are added through here.
        /// </summary>
        private int AcquireTagID(DbConnection conn, string tag)
        {
            string tagset;
            string name;

            // The long tag is split into its tag set and name, the inverse of FormatLongFileTag
            // used by RetrieveTags.
            FileTagSetFile.SplitLongFileTag(tag, out tagset, out name);

            string sql = "SELECT [id] FROM [Tag] WHERE [TagSet] = @setname AND [Name] = @tagname";
            using (DbCommand cmd = CreateCommand(sql, conn))
            {
                AddWithValue(cmd, "setname", tagset);
                AddWithValue(cmd, "tagname", name);

                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (!rdr.IsDBNull(0))
                            return rdr.GetInt32(0);
                    }
                }
            }

            sql = "INSERT INTO [Tag]([TagSet], [Name]) VALUES (@setname, @tagname)";
            using (DbCommand cmd = CreateCommand(sql, conn))
            { 
                AddWithValue(cmd, "setname", tagset);
                AddWithValue(cmd, "tagname", name);
                cmd.ExecuteNonQuery();
                return GetLastIdentity(conn);
            }
        }

        /// <summary>
        /// Unknown files get a new empty list, not null.
        /// </summary>
        public StringList LookupTags(IUrl u)
        {
            LingoFileMetadata md = GetMetadata(u, string.Empty);
            if (md == null)
                return new StringList();
            return md.FileTags;
        }

        protected void RetrieveTags(IEnumerable<LingoFileMetadata> files)
        {

            // Runs one query per file, matching by relative Path, and rebuilds each entry's tags
            // as long tags formatted from set and name.
            string sql = "SELECT t.[TagSet], t.[Name] FROM [Tag] t INNER JOIN [File_Tag] ft ON t.[id] = ft.[tag_id] INNER JOIN [File] f ON f.[id] = ft.[file_id] WHERE f.[Path] = @path";

            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                foreach (LingoFileMetadata info in files)
                {
                    using (DbCommand cmd = CreateCommand(sql, conn))
                    {
                        AddWithValue(cmd, "path", GetRelativePath(info.Url).ToString());
                        using (DbDataReader rdr = cmd.ExecuteReader())
                        {
                            StringList tags = new StringList();
                            while (rdr.Read())
                            {
                                if(!rdr.IsDBNull(0) && !rdr.IsDBNull(1))
                                    tags.Add(FileTagSetFile.FormatLongFileTag(rdr.GetString(0), rdr.GetString(1)));
                            }

                            info.FileTags = tags;
                        }
                    }
                }
                if (conn != Connection)
                    conn.Dispose();
            }
        }

        private IUrl RetrieveOriginalProjectLocation()
        {
            string sql = "SELECT [OriginalLocation] FROM [Project] LIMIT 1";

            IUrl location = null;
            lock (SourceUrl)
            {
                DbConnection conn = CreateConnection();
                using (DbCommand cmd = CreateCommand(sql, conn))
                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        if (!rdr.IsDBNull(0))
                        {
                            Url url = new Url(rdr.GetString(0));

                            // The stored location is a file url; its folder is returned.
                            location = url.ToFolder();
                        }
                    }
                }
                if (conn != Connection)
                    conn.Dispose();
            }
            return location;
        }

        

        /// <summary>
        /// Works out the path stored in File.Path. Files under Data are made relative to
        /// TargetFolder, not DataFolder; files under Source are made relative to SourceFolder;
        /// everything else is made relative to TargetFolder.
        /// </summary>
        internal IUrl GetRelativePath(IUrl url)
        {
            if (DataFolder.IsPrefixOf(url))
                return url.ToRelative(TargetFolder);
            else if (SourceFolder.IsPrefixOf(url))
                return url.ToRelative(SourceFolder);

            return url.ToRelative(TargetFolder);
        }

        protected int FindDiffStatusId(XmlDiffStatus status, DbConnection conn)
        {
            string sql = "SELECT [id] FROM [Status] WHERE [IsDiff] = 1 AND [Code] = @code";
            using (DbCommand cmd = CreateCommand(sql, conn))
            {
                AddWithValue(cmd, "code", status.ToString());
                // Returns 0 when no diff status row has this code.
                return Value.GetIntValue(cmd.ExecuteScalar(), 0);
            }
        }

        protected int FindFileTypeId(IUrl u, DbConnection conn)
        {
            string sql = "SELECT [id] FROM [FileType] WHERE [Extension] = @extension";
            // The extension is lowercased for the lookup only. The insert below stores it as given
            // and builds the display name from it, for example "htm File" for an "htm" extension.
            string ext = u.Extension.ToLower();

            int typeId = 0;

            using (DbCommand cmd = CreateCommand(sql, conn))
            {
                AddWithValue(cmd, "extension", ext);
                typeId = Value.GetIntValue(cmd.ExecuteScalar(), 0);
            }

            if (typeId > 0)
                return typeId;

            sql = "INSERT INTO [FileType]([DisplayName], [Extension]) VALUES (@display, @extension)";

            using (DbCommand cmd = CreateCommand(sql, conn))
            {
                AddWithValue(cmd, "display", string.Format("{0} File", u.Extension));
                AddWithValue(cmd, "extension", u.Extension);
                int rows = cmd.ExecuteNonQuery();

                // Anything other than exactly one inserted row stops AddFile with an exception
                // before the File row is written.
                if (rows != 1)
                    throw new ApplicationException();
            }

            typeId = GetLastIdentity(conn);
            return typeId;
        }

        /// <summary>
        /// Returns 0 when no row has the relative path, the same value SetTags then uses for the
        /// delete and the lookup.
        /// </summary>
        protected int FindFileId(IUrl u, DbConnection conn)
        {
            string sql = "SELECT [id] FROM [File] WHERE [Path] = @path";

            using (DbCommand cmd = CreateCommand(sql, conn))
            {
                AddWithValue(cmd, "path", GetRelativePath(u).ToString());
                return Value.GetIntValue(cmd.ExecuteScalar(), 0);
            }
        }

        protected string DetermineTitle(IUrl url)
        {
            // For a missing file, tries the Source counterpart first and then the same path under
            // the original project folder. Each candidate that exists is handled by a recursive
            // call.
            if (!url.DoesFileExist())
            {
                IUrl target = url.ToReplacedPrefix(TargetFolder, SourceFolder);
                if (target.DoesFileExist())
                    return DetermineTitle(target);

                if (OriginalProjectLocation == null)
                    return string.Empty;

                // This replacement expects url to lie under SourceFolder; it is reached only when
                // the Source candidate above does not exist.
                target = url.ToReplacedPrefix(SourceFolder, OriginalProjectLocation);
                if (target.DoesFileExist())
                    return DetermineTitle(target);

                return string.Empty;
            }

            CatapultFile file = LingoProject.GetCatapultFile(url, null);
            if (file == null || file.SourceUrl == null)
                return string.Empty;

            // The "title" file property is used first; if it is empty and the file has an XML
            // root, the text of the first descendant named "title" is used instead.
            string title = file.LookupFileProperty("title", string.Empty);
            if (string.IsNullOrEmpty(title) && file.XmlRoot != null)
            {
                XmlNode titleNode = XmlNodeWrapper.LookupDecendant(file.XmlRoot, "title");
                if (titleNode != null)
                {
                    title = titleNode.InnerText;
                }
            }

            return title;
        }

        /// <summary>
        /// Connection factory used by every query here. Inside an open transaction it returns the
        /// transaction's connection; otherwise it clears the read-only flag on the database file
        /// and opens a new connection.
        /// </summary>
        public override DbConnection CreateConnection()
        {
            // A transaction without a connection throws, so no query runs outside the transaction
            // it belongs to.
            if (Transaction != null)
            {
                if (Transaction.Connection != null)
                    return Transaction.Connection;
                throw new Exception();
            }
            
            DbConnection conn = base.CreateConnection();

            if(FileSystem.Shared.IsReadOnly(new Url(conn.Database)))
                FileSystem.Shared.SetReadOnly(new Url(conn.Database), false);

            try
            {
                conn.Open();
            }
            catch (Exception x)
            {
                //because SQLite might get confused in case that the db file was deleted externally and we
                //have dangling connections: a file that is no database is deleted (the project then makes a new
                //cache); on any other error (a locked or unreadable database) it is opened once more, and a second
                //failure goes to the caller
                if (x.Message.Contains("not a database") && FileSystem.Shared.DeleteFile(SourceUrl))
                    return null;
                else
                    conn.Open();
            }
            // Callers must handle null, as InitTranslationStatuses does.
            return conn;
        }

        /// <summary>
        /// Normalizes values before binding: DateTime values earlier than the floor are raised to
        /// it, so stored dates are never earlier than the same floor used in
        /// RecentlyCompletedFiles, and IUrl values are bound as their string form.
        /// </summary>
        public override void AddWithValue(DbCommand cmd, string param, object val)
        {
            if (val is DateTime)
            {
                DateTime d = (DateTime)val;
                DateTime zero = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                if (d < zero)
                    val = zero;
            }
            else if (val is IUrl)
            {
                val = val.ToString();
            }

            base.AddWithValue(cmd, param, val);
        }

        public override void Connect()
        {
            try
            {
                base.Connect();
            }
            catch
            {
                // If the base connect fails, a connection from CreateConnection becomes the shared
                // one. It may be null when the database file was deleted.
                mConnection = CreateConnection();
            }
        }
    }
}
