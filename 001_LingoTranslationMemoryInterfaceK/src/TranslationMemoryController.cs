/*
 * Manages a list of translation memory connections and routes uploads, suggestion lookups,
 * subsegment searches, deletions and segment replacements through each connection's
 * LingoDatabaseWrapper. The abstract base holds the connection list, lazily loaded categories, the
 * languages last used and the threshold and accept settings kept in Registry.Shared. The Lingo
 * subclass builds local or server connections in Create, connecting each one before adding it.
 * Delete reads the SourceLanguage and TargetLanguage left behind by the last Upload or Suggest
 * call, so it depends on one of those having run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using System.IO;
using System.Windows.Forms;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public abstract class TranslationMemoryController : Controller, ITranslationMemoryController
	{
		/// <summary>
		/// For displaying in the query window, displays only the file name without extentions if it's a .db file
		/// else it displays the expanded path.
		/// </summary>
		/// <param name="iUrl"></param>
		/// <returns></returns>
		static public string DisplayString(IUrl iUrl)
		{
			// A null URL is shown as the literal text "none", not as an empty string.
			if (iUrl == null)
				return "none";

			// The URL is rebuilt from PlainPath, so the extension test and the returned name both
			// work on the plain path.
			IUrl url = new Url(iUrl.PlainPath);

			if (url.HasExtensionIn("db"))
				return url.GetFileName();

			return url.Name;
		}


		private enum SuppressConfirmation
		{
			NotSet = 0,
			SuppressDialog = 1,
			DisplayDialog = 2
		}


		private bool mDisposed;

		/// <summary>
		/// Process-wide cache for the "lingo" availability answer, shared by every controller
		/// instance.
		/// </summary>
		private static bool? smIsLingoAvailable;

		private IList<ITranslationCategory> mCategories;

		private string mTargetLanguage;

		private SuppressConfirmation mSuppressUploadConfirmation = SuppressConfirmation.NotSet;


		#region " Abstract Methods "
		public abstract IList<ITranslationSuggestion> Suggest(string language, ITokenizedString segment, ITokenizedString prevSeg, ITokenizedString postSeg, string targetLanguage);

		public abstract IList<ITranslationSuggestion> SubsegmentSearch(string language, string subsegment, string targetLanguage, bool searchTarget, bool contains, IUrl connection);

		public abstract int Delete(IEnumerable<ITranslationSuggestion> translations, IUrl connection);

		public abstract IUploadInfo Upload(string sourceLanguage, string targetLanguage, ITranslationSuggestion sug, OverwriteMode overwrite);
		#endregion


		protected virtual void Clear()
		{ }


		private void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls no-ops, so Clear runs at most once per
			// instance.
			if (mDisposed)
				return;

			mDisposed = true;

			// Clear is only reached when Dispose is called explicitly with disposing set to true.
			if (disposing)
				Clear();
		}

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		#region " Dialog Methods "
		public virtual DialogResult RunConnectionDialog(System.Windows.Forms.Control refw)
		{
			throw new NotImplementedException("Make this abstract.");
		}
		#endregion


		internal static bool IsAvailable(string type)
		{
			// Only the "lingo" type is recognised; any other string returns false. On the first
			// call the cache is set to true and that value is returned from then on.
			if (type == "lingo")
			{
				if (smIsLingoAvailable.HasValue)
					return smIsLingoAvailable.Value;

				smIsLingoAvailable = true;

				return smIsLingoAvailable.Value;
			}

			return false;
		}

		internal static string NotInstalledInfo(string type)
		{
			// Any type other than "lingo" throws ArgumentOutOfRangeException instead of returning
			// a message.
			if (type == "lingo")
				return "Please install SQL Server Express to use the Lingo Translation Memory database.";

			throw new ArgumentOutOfRangeException();
		}

		public virtual IUploadInfo Replace(string language, ITokenizedString oldSegment, ITokenizedString newSegment)
		{
			throw new NotImplementedException("This method is for correcting the translated segment");
		}

		private List<ITranslationMemoryConnection> mTMConnections;

		public TranslationMemoryController()
			: this(null, null)
		{
			mTMConnections = new List<ITranslationMemoryConnection>();
		}

		public TranslationMemoryController(List<IUrl> connections, List<bool> areReadOnly)
		{
			// areReadOnly is read in parallel with connections by index, so it must have at least
			// as many entries. Each URL is only wrapped here; no connection is opened until
			// TryConnect or AssureConnection runs.
			mTMConnections = new List<ITranslationMemoryConnection>();

			if (connections != null)
			{
				for (int i = 0; i < connections.Count; i++)
				{
					mTMConnections.Add(new TranslationMemoryConnection(connections[i], areReadOnly[i], null));
				}
			}
		}

		protected virtual IList<ITranslationCategory> LoadCategories()
		{
			return new List<ITranslationCategory>();
		}

		#region " Public Methods "

		public virtual bool TryConnect()
		{
			bool success = true;
			// Every connection is tried even after one fails, and the result is false if any of
			// them failed. The loop casts each item to TranslationMemoryConnection.
			foreach (TranslationMemoryConnection conn in this.mTMConnections)
			{
				 if (!conn.TryConnect(this.ExecContext))
				 {
					 success = false;
				 }
			}

			return success;
		}

		public virtual bool ContainsConnection(IUrl connectionUrl)
		{
			foreach (var item in this.TMConnections)
			{
				// EqualsPlain is used here, whereas the indexer uses Equals, so the two lookups
				// can disagree about the same URL.
				if (item.ConnectionUrl.EqualsPlain(connectionUrl))
				{
					return true;
				}
			}
			return false;
		}
		#endregion
		#region " Properties "
		public IList<ITranslationCategory> Categories
		{
			get
			{
				// Categories are loaded on first access and cached; later calls reuse the list
				// without calling LoadCategories again.
				if (this.mCategories == null)
				{
					this.mCategories = this.LoadCategories();
				}

				return this.mCategories;
			}
		}

		/// <summary>
		/// Defaults to "en" and is overwritten by Upload and Suggest; Delete reads it to find
		/// source segment IDs.
		/// </summary>
		private string mSourceLanguage = "en";
		protected virtual string SourceLanguage
		{
			get
			{
				return this.mSourceLanguage;
			}
			set
			{
				this.mSourceLanguage = value;
			}
		}

		protected virtual string TargetLanguage
		{
			get
			{
				return this.mTargetLanguage;
			}
			set
			{
				this.mTargetLanguage = value;
			}
		}

		public virtual int SuggestionThreshold
		{
			get
			{
				// Settings are stored in the shared registry, so every controller reads and writes
				// the same value; the default here is 50, and it is passed to
				// GetRelevantTranslations in Suggest.
				return Registry.Shared.GetInt("TM/SuggestionThreshold", 50);
			}
			set
			{
				Registry.Shared.Set("TM/SuggestionThreshold", value);
			}
		}

		public virtual int AcceptFuzzyThreshold
		{
			get
			{
				return Registry.Shared.GetInt("TM/AcceptFuzzyThreshold", 100);
			}
			set
			{
				Registry.Shared.Set("TM/AcceptFuzzyThreshold", value);
			}
		}

		public virtual bool AcceptSegments
		{
			get
			{
				return Registry.Shared.GetBool("TM/Accept", false);
			}
			set
			{
				Registry.Shared.Set("TM/Accept", value);
			}
		}

		public virtual bool CopySource
		{
			get
			{
				return Registry.Shared.GetBool("TM/CopySource", false);
			}
			set
			{
				Registry.Shared.Set("TM/CopySource", value);
			}
		}


		public virtual IList<ITranslationMemoryConnection> TMConnections
		{
			get { return this.mTMConnections; }
		}


		internal virtual bool NeedsSchemaUpdate
		{
			get { return false; }
		}


		public virtual ITranslationMemoryConnection this[IUrl conURL]
		{
			get
			{
				foreach (TranslationMemoryConnection tmConn in this.TMConnections)
				{
					// Returns the first connection whose URL is equal and which AssureConnection
					// reports as reachable; a matching connection that cannot be reached is
					// skipped, and null is returned if none qualifies.
					if (tmConn.ConnectionUrl.Equals(conURL) && tmConn.AssureConnection(this.ExecContext))
					{
						return tmConn;
					}
				}
				return null;
			}
		}


		public virtual string ServerName
		{
			get
			{
				if (this.TMConnections.Count > 0)
				{
					// Only the first connection's server name is reported, even when several
					// connections are configured.
					return this.TMConnections[0].ServerName;
				}
				return null;
			}
		}


		#endregion

		public override string ToString()
		{
			return base.ToString();
		}
	}













	public class LingoTranslationMemoryController : TranslationMemoryController, IDisposable
	{
		public static IUrl TMLocation
		{
			get
			{
				// Each read checks for the folder under the user's documents and creates it if
				// absent, so callers always receive an existing directory.
				if (!Url.UserDocumentsPath.AddFolder("Lingo Translation Memories").DoesExist())
					FileSystem.Shared.CreateDirectory(Url.UserDocumentsPath.AddFolder("Lingo Translation Memories"));

				return Url.UserDocumentsPath.AddFolder("Lingo Translation Memories");
			}
		}

		private FuzzyMatcher mFuzzyMatcher;

		public override IList<ITranslationMemoryConnection> TMConnections
		{
			get { return base.TMConnections; }
		}

		public override ITranslationMemoryConnection this[IUrl conURL]
		{
			get
			{
				foreach (TranslationMemoryConnection tmConn in this.TMConnections)
				{
					// Unlike the base indexer, URLs are compared by their ToString text, then the
					// connection must also pass AssureConnection.
					if (tmConn.ConnectionUrl.ToString() == conURL.ToString() && tmConn.AssureConnection(this.ExecContext))
					{
						return tmConn;
					}
				}
				return null;
			}
		}

		protected internal FuzzyMatcher FuzzyMatcher
		{
			get
			{
				// One matcher is created lazily and reused for every Suggest call on this
				// controller.
				if (this.mFuzzyMatcher == null)
				{
					this.mFuzzyMatcher = new FuzzyMatcher();
				}

				return this.mFuzzyMatcher;
			}
		}


		public LingoTranslationMemoryController(List<IUrl> connections, List<bool> readOnly)
			: base(connections, readOnly)
		{
		}

		public LingoTranslationMemoryController()
			: base()
		{
		}

		protected override void Clear()
		{
			// Disposes each connection's database wrapper; the connections themselves stay in the
			// list.
			for (int i = 0; i < this.TMConnections.Count; i++)
			{
				TranslationMemoryConnection connection = this.TMConnections[i] as TranslationMemoryConnection;
				if (connection.DatabaseWrapper != null)
				{
					connection.DatabaseWrapper.Dispose();
				}
				connection = null;
			}
		}


		#region " Factory Methods "
		public static UrlList GatherLocalTMs()
		{
			UrlList urls = new UrlList();
			// Shallow search: only .db files directly inside TMLocation are collected, not those
			// in subfolders.
			FileSystem.Shared.CollectFiles(TMLocation, urls, Url.ExtensionListToPatternList("db"), FileTreeOperation.Shallow);
			return urls;
		}

		/// <summary>
		/// creates a Lingo translation memory controller
		/// </summary>
		public static TranslationMemoryController Create(List<IUrl> connections, List<bool> readOnly)
		{
			// The parameterless constructor is used, so connections are added below rather than
			// through the list-taking constructor; readOnly must be parallel to connections.
			TranslationMemoryController controller = new LingoTranslationMemoryController();
			if (controller == null)
			{
				return null;
			}

			for (int i = 0; i < connections.Count; i++)
			{
				TranslationMemoryConnection conn;
				// Local file URLs get the Lite connection type and every other URL gets the server
				// connection type.
				if (connections[i].IsLocalFile)
				{
					conn = new LingoTranslationMemoryConnectionLite(connections[i], readOnly[i], null);
				}
				else
				{
					conn = new LingoTranslationMemoryConnection(connections[i], readOnly[i], null);
				}

				// Each connection is connected before being added; the return value of Connect is
				// not checked, so an unreachable connection is still added.
				conn.Connect(controller.ExecContext);

				controller.TMConnections.Add(conn);
			}

			return controller;
		}
		#endregion


		#region " Public methods "
		public override IUploadInfo Upload(string sourceLanguage, string targetLanguage, ITranslationSuggestion sug, OverwriteMode overwrite)
		{
			// Missing creation and modification dates are replaced with DateTime.Now, and no extra
			// properties are passed.
			return this.Upload(sourceLanguage, sug.SourceSegment, targetLanguage, sug.TargetSegment,
			sug.PreContext, sug.PostContext, sug.SourceDocument, sug.SourceProject, sug.SourceDomain, sug.SourceClient,
					sug.SourceCreator, sug.SourceLastModifier, sug.SourceCreated ?? DateTime.Now, sug.SourceModified ?? DateTime.Now, sug.TransCreated ?? DateTime.Now,
					null, overwrite);
		}

		private IUploadInfo Upload(string sourceLanguage, ITokenizedString sourceSegment, string targetLanguage, ITokenizedString targetSegment, string preContext, string postContext, string document, string project, string domain, string client, string creator, string modifier, DateTime created, DateTime modified, DateTime transCreated, string[] otherProps, OverwriteMode overwrite)
		{
			UploadInfo uploadInfo = new UploadInfo();
			bool inserted = false;

			// validate that the two languages involved are not the same
			if (sourceLanguage == targetLanguage)
			{
				// This check runs first, so two null or two equal empty languages raise this
				// exception rather than the ArgumentNullException below.
				throw new ApplicationException("Source language and target language are the same.");
			}

			// validate that target language is something.  Source language isn't
			// as important, we can find by either.
			if (string.IsNullOrEmpty(targetLanguage))
			{
				throw new ArgumentNullException("targetLanguage");
			}
			if (string.IsNullOrEmpty(sourceLanguage))
			{
				// An empty source language becomes "en" locally only; the SourceLanguage property
				// keeps its previous value in that case.
				sourceLanguage = "en";
			}
			else
			{
				this.SourceLanguage = sourceLanguage;
			}

			this.TargetLanguage = targetLanguage;

			// do not upload segments if one of them is empty
			if (sourceSegment.IsEmpty || targetSegment.IsEmpty)
			{
				// Returns before any connection is touched when either segment has no content.
				uploadInfo.Status = UploadStatus.EmptySegment;
				return uploadInfo;
			}

			// first, check if the segment is already in this translation memory
			foreach (TranslationMemoryConnection connection in this.TMConnections)
			{
				// Read-only connections are skipped entirely; each writable connection gets the
				// same upload, so one call can write to several memories.
				if (!connection.IsReadOnly)
				{
					if (!connection.AssureConnection(this.ExecContext))
					{
						// An unreachable writable connection aborts the whole upload with an
						// exception, even if earlier connections were already written.
						throw new ApplicationException(string.Format("Cannot contact translation memory server {0} to upload.", connection.ConnectionUrl));
					}


					int translationID = -1;


					// First attempt to find the contexts
					SegmentContext sourceContext;
					// With both contexts present they are lowercased; with only a pre-context it
					// is used unchanged, and the post-context is then ignored.
					if (preContext != null)
					{
						if (postContext != null)
							sourceContext = new SegmentContext(preContext.ToLowerInvariant(), postContext.ToLowerInvariant());
						else
							sourceContext = new SegmentContext(preContext);
					}
					else
					{
						sourceContext = new SegmentContext();
					}
					// FindSegmentID may update the context through ref and reports through
					// contextAutoMerged whether it already merged that context into the stored
					// segment.
					int sourceID = connection.LingoDatabaseWrapper.FindSegmentID(sourceLanguage, sourceSegment, true, ref sourceContext, out bool contextAutoMerged);
					SegmentContext targetContext;
					if (preContext != null)
					{
						if (postContext != null)
							targetContext = new SegmentContext(preContext.ToLowerInvariant(), postContext.ToLowerInvariant());
						else
							targetContext = new SegmentContext(preContext);
					}
					else
					{
						targetContext = new SegmentContext();
					}
					int targetID = connection.LingoDatabaseWrapper.FindSegmentID(targetLanguage, targetSegment, true, ref targetContext, out bool targetContextAutoMerged);


					// Add contexts to segments if not autoamtically merged
					if (!contextAutoMerged && sourceID > -1)
					{
						connection.LingoDatabaseWrapper.UpdateContext(sourceID, sourceContext);
					}
					if (!targetContextAutoMerged && targetID > -1)
					{
						connection.LingoDatabaseWrapper.UpdateContext(targetID, targetContext);
					}


					// An ID of zero or below is treated as not found, so a new source segment is
					// inserted, the target is inserted only if it was also missing, and a new
					// translation links them.
					if (0 >= sourceID) // source segment hasn't been added
					{
						sourceID = connection.LingoDatabaseWrapper.InsertSegment(sourceLanguage, sourceSegment, preContext, postContext, document, project, domain, client, creator, modifier, created, modified, otherProps);
						if (targetID <= 0)
						{ // target segment also hasn't been added
							targetID = connection.LingoDatabaseWrapper.InsertSegment(targetLanguage, targetSegment, preContext, postContext, document, project, domain, client, creator, modifier, created, modified, otherProps);
						}

						translationID = connection.LingoDatabaseWrapper.InsertTranslation(sourceID, targetID, transCreated, creator);
						inserted = true;
					}
					else if (targetID > 0) // both segments are already in the database
					{
						// Both segments exist: if a translation already links them, no row is
						// inserted and the status is set to EmptySegment; otherwise a new
						// translation is added.
						translationID = connection.LingoDatabaseWrapper.FindTranslationID(sourceID, targetID);

						if (translationID > 0)
						{
							// Simply rewrite the contexts if exists
							uploadInfo.Status = UploadStatus.EmptySegment;
						}
						else
						{
							translationID = connection.LingoDatabaseWrapper.InsertTranslation(sourceID, targetID, transCreated, creator);
							inserted = true;
						}
					}
					else  // source segment is in DB, target does not exist
					{
						// Source exists but target does not: existing translations of the source
						// into the target language decide what happens next.
						IList<ITranslationSuggestion> sugs = new List<ITranslationSuggestion>(connection.LingoDatabaseWrapper.FindMatchesBySegmentID(sourceID, targetLanguage));

						// The new target segment is stored only when there is no existing
						// translation, or when the mode is Allow or Sync.
						if (sugs.Count == 0 || overwrite == OverwriteMode.Allow || overwrite == OverwriteMode.Sync)
							targetID = connection.LingoDatabaseWrapper.InsertSegment(targetLanguage, targetSegment, preContext, postContext, document, project, domain, client, creator, modifier, created, modified, otherProps);

						if (sugs == null || sugs.Count == 0) // this is actually impossible, but let's leave it here
						{
							translationID = connection.LingoDatabaseWrapper.InsertTranslation(sourceID, targetID, transCreated, creator);
							inserted = true;
						}
						else if (sugs.Count >= 1)
						{
							// Only the first existing match is used; its Rank is taken as the
							// translation ID for the Sync update, and its target is reported back
							// to the caller.
							ITranslationSuggestion sug = sugs[0];
							translationID = sug.Rank;
							uploadInfo.TranslationMemorySegment = sug.TargetSegment;
							switch (overwrite)
							{
								case OverwriteMode.Allow:
									connection.LingoDatabaseWrapper.InsertTranslation(sourceID, targetID, transCreated, creator);
									uploadInfo.Status = UploadStatus.Changed;
									break;

								case OverwriteMode.Disallow:
									uploadInfo.Status = UploadStatus.Duplicate;
									break;

								case OverwriteMode.Prompt:
									uploadInfo.Status = UploadStatus.Duplicate;
									break;

								case OverwriteMode.Sync:
									connection.LingoDatabaseWrapper.ChangeTargetSegment(translationID, targetID, transCreated, creator);
									uploadInfo.Status = UploadStatus.Synchronized;
									break;

								case OverwriteMode.Force:
									// Force returns the result of Replace at once, so any
									// remaining connections are not processed.
									return this.Replace(targetLanguage, sug.TargetSegment, targetSegment);
							}
						}
					}
				}
			}

			// If any connection inserted a translation, the final status is Uploaded, replacing
			// Duplicate, Changed or Synchronized set by a later connection.
			if (inserted)
			{
				uploadInfo.Status = UploadStatus.Uploaded;
			}

			return uploadInfo;
		}

		public override IList<ITranslationSuggestion> Suggest(string language, ITokenizedString segment, ITokenizedString prevSeg, ITokenizedString postSeg, string targetLanguage)
		{
			List<ITranslationSuggestion> suggestions = new List<ITranslationSuggestion>();

			// Empty languages or an empty segment give an empty list. prevSeg and postSeg must not
			// be null, since their DisplayString is read for each reachable connection.
			if (string.IsNullOrEmpty(language) || segment.IsEmpty || string.IsNullOrEmpty(targetLanguage))
			{
				return suggestions;
			}

			foreach (TranslationMemoryConnection conn in this.TMConnections)
			{
				if (conn.AssureConnection(this.ExecContext))
				{
					// These assignments leave the languages in place for a later Delete call.
					this.SourceLanguage = language;
					this.TargetLanguage = targetLanguage;

					suggestions.AddRange(conn.LingoDatabaseWrapper.GetRelevantTranslations(this.SuggestionThreshold, language, segment, targetLanguage, prevSeg.DisplayString, postSeg.DisplayString, this.FuzzyMatcher));
				}
			}

			// we can't just use the TM's rank, because that's a ranking within
			// the individual TM (sometimes insignificant to the others).  We need to re-rank
			// these guys to the big picture.
			suggestions.Sort((ITranslationSuggestion a, ITranslationSuggestion b) =>
			{
				// Sorts by Rank in descending order, so the highest-ranked suggestions come first.
				return b.Rank.CompareTo(a.Rank);
			});

			// This groups the suggestions by the TM's priority
			List<ITranslationSuggestion> tempSuggestions = new List<ITranslationSuggestion>();
			int j;
			// Groups suggestions by connection rank 1, 2, 3 and so on, keeping the sorted order
			// within each group. With A at rank 1, B at rank 2 and sorted suggestions B90, A80,
			// B70, the result is A80, B90, B70.
			for (int n = 1; n <= TMConnections.Count; ++n)
			{
				TranslationMemoryConnection conn = null;
				foreach (TranslationMemoryConnection connection in TMConnections)
				{
					if (connection.Rank == n)
					{
						conn = connection;
						break;
					}
				}

				// Grouping stops at the first missing rank number; suggestions from connections
				// with higher ranks are appended at the end in sorted order.
				if (conn == null)
					break;

				for (j = 0; j < suggestions.Count; ++j)
				{
					ITranslationSuggestion sugg = suggestions[j];
					if (conn.ConnectionUrl.EqualsPlain(sugg.TMSourceUrl))
					{
						tempSuggestions.Add(sugg);
						suggestions.RemoveAt(j);
						// Stepping j back after RemoveAt keeps the element that moved into this
						// index from being skipped.
						--j;
					}
				}
			}

			foreach (ITranslationSuggestion sugg in suggestions)
				tempSuggestions.Add(sugg);

			suggestions.Clear();

			suggestions = tempSuggestions;

			return suggestions;
		}

		public override IList<ITranslationSuggestion> SubsegmentSearch(string language, string subSegment, string targetLanguage, bool searchTarget, bool contains, IUrl connection)
		{
			List<ITranslationSuggestion> suggestions = new List<ITranslationSuggestion>();

			if (string.IsNullOrEmpty(subSegment))
				return suggestions;

			foreach (TranslationMemoryConnection conn in this.TMConnections)
			{
				// A null connection URL searches every connection; otherwise only connections
				// whose URL is equal to it are searched.
				if (connection == null || conn.ConnectionUrl.Equals(connection))
				{
					if (conn.AssureConnection(this.ExecContext))
					{
						suggestions.AddRange(conn.LingoDatabaseWrapper.GetSubsegmentMatches(language, subSegment, targetLanguage, "", "", searchTarget, contains));
					}
				}
			}

			return suggestions;
		}

		public override int Delete(IEnumerable<ITranslationSuggestion> translations, IUrl connection)
		{
			int deleted = 0;

			foreach (TranslationMemoryConnection conn in TMConnections)
			{
				if (conn.ConnectionUrl.Equals(connection))
				{
					// All deletions on the matching connection run inside one transaction,
					// committed after the last suggestion.
					conn.LingoDatabaseWrapper.BeginTransaction();

					foreach (ITranslationSuggestion sug in translations)
					{
						// A single context instance is shared by both lookups, and the lookups use
						// the languages left by the last Upload or Suggest call.
						SegmentContext context = new SegmentContext();
						int srcID = conn.LingoDatabaseWrapper.FindSegmentID(this.SourceLanguage, sug.SourceSegment, true, ref context, out _);
						int tarID = conn.LingoDatabaseWrapper.FindSegmentID(this.TargetLanguage, sug.TargetSegment, true, ref context, out _);
						int transID = conn.LingoDatabaseWrapper.FindTranslationID(srcID, tarID);
						// A suggestion counts as deleted only when the key of the returned pair is
						// not -1.
						if (conn.LingoDatabaseWrapper.DeleteTranslation(transID).Key != -1)
							++deleted;
					}

					conn.LingoDatabaseWrapper.CommitTransaction();
				}
			}

			return deleted;
		}

		protected override IList<ITranslationCategory> LoadCategories()
		{
			return new List<ITranslationCategory>();
		}

		public override IUploadInfo Replace(string language, ITokenizedString oldSegment, ITokenizedString newSegment)
		{
			UploadInfo uploadRet = new UploadInfo(UploadStatus.Failure, oldSegment);
			foreach (TranslationMemoryConnection conn in TMConnections)
			{
				// Each writable connection with a wrapper has the old segment's text changed. If
				// any of them cannot find the segment, Failure is returned at once, and otherwise
				// the status reflects the last connection processed.
				if (!conn.IsReadOnly && conn.LingoDatabaseWrapper != null)
				{
					SegmentContext context = new SegmentContext();
					int srcID = conn.LingoDatabaseWrapper.FindSegmentID(language, oldSegment, true, ref context, out _);
					if (srcID < 0)
						return uploadRet;

					int success = conn.LingoDatabaseWrapper.ChangeSegmentText(srcID, newSegment, language);
					if (success > 0)
					{
						uploadRet.Status = UploadStatus.Changed;
					}
					else
					{
						uploadRet.Status = UploadStatus.Failure;
					}
				}
			}
			return uploadRet;
		}
		#endregion


		#region " Dialog methods "
		public override DialogResult RunConnectionDialog(Control refw)
		{
			// The dialog is disposed as soon as Run returns its result.
			using (LingoConnectionDialog dialog = new LingoConnectionDialog())
			{
				return dialog.Run(refw);
			}
		}
		#endregion

		public IEnumerable<LanguagePair> GetLanguagePairs(IUrl con)
		{
			foreach (TranslationMemoryConnection conn in TMConnections)
			{
				// Returns the pairs from the first equal, reachable connection, or null if none
				// matches.
				if (conn.ConnectionUrl.Equals(con) && conn.AssureConnection(ExecContext))
				{
					return conn.LingoDatabaseWrapper.GetLanguagePairs();
				}
			}
			return null;
		}

		private UploadStatus UpdateSegment(int translationID, int sourceID, int newTargetID, IUrl connection)
		{
			int success = -1;
			foreach (TranslationMemoryConnection conn in TMConnections)
			{
				if (conn.ConnectionUrl.Equals(connection))
				{
					// A translation ID of zero or below means there is no link yet, so a new
					// translation is inserted, recorded under the current user and time.
					if (0 >= translationID)
					{
						success = conn.LingoDatabaseWrapper.InsertTranslation(sourceID, newTargetID, DateTime.Now, Environment.UserName);
					}
					else
					{
						success = conn.LingoDatabaseWrapper.ChangeTargetSegment(translationID, newTargetID, DateTime.Now, Environment.UserName);
					}
				}
			}

			if (success > 0)
				return UploadStatus.Changed;

			// Also thrown when no connection matches the URL, because success then stays at -1.
			throw new ApplicationException(string.Format("Failed to update: translation: {0}, source: {1}, target: {2}", translationID, sourceID, newTargetID));
		}
	}
}
