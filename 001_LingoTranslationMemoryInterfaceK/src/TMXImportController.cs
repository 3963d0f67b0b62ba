using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// This class handles importing a tmx file into a translation memory. Each source variant of a unit is paired
	/// with each of its other variants; pairs the memory already holds are counted, a new translation of a known
	/// source is added as an alternate. All processing is threaded.
	/// </summary>
	public class TMXImportController : Controller
	{
		#region Instance fields
		/// <summary>
		/// Keys are "sourceID/targetID", e.g. "12/40". They record pairs inserted in this run, so a
		/// repeat later in the file counts as already present.
		/// </summary>
		private readonly HashSet<string> mImportedPairs = new HashSet<string>();
		/// <summary>
		/// Keys are "sourceID/language", e.g. "12/de". A later, different translation of the same
		/// source into that language counts as a conflict.
		/// </summary>
		private readonly HashSet<string> mTranslatedSources = new HashSet<string>();
		#endregion

		#region Properties
		protected ITranslationMemoryController TranslationMemory { get; set; }
		protected IUrl TMConnection { get; set; }
		public IUrl TMXFileUrl { get; private set; }
		public bool CheckInternalReps { get; private set; }

		/// <summary>Translations the memory did not hold.</summary>
		public int NewlyAdded { get; private set; }
		/// <summary>Translations the memory already held (or the file repeats).</summary>
		public int AlreadyInDB { get; private set; }
		/// <summary>New translations of sources the memory already translated into that language.</summary>
		public int Conflicts { get; private set; }
		#endregion

		#region Constructors
		public TMXImportController(IUrl tmxFile, IUrl tmConnection, ITranslationMemoryController tmc, bool checkInternalReps)
		{
			TMXFileUrl = tmxFile;
			TMConnection = tmConnection;
			TranslationMemory = tmc;
			CheckInternalReps = checkInternalReps;
		}
		#endregion

		#region Methods
		public override object DoThreadedJob(object argument)
		{
			Import();
			return true;
		}

		/// <summary>
		/// Import the units of the TMX file into the translation memory.
		/// </summary>
		public void Import()
		{
			TranslationMemoryConnection connection = TranslationMemory[TMConnection] as TranslationMemoryConnection;
			if (connection == null || connection.LingoDatabaseWrapper == null)
				throw new ApplicationException(string.Format("Cannot connect to the translation memory {0}.", TMConnection));
			ILingoTranslationMemoryDatabaseWrapper db = connection.LingoDatabaseWrapper;

			TMXFile tmx = new TMXFile();
			tmx.ExecContext = ExecContext;
			ExecContext.SetStatus("Reading {0}...", TMXFileUrl.Name);
			tmx.Load(TMXFileUrl);

			ExecContext.SetStatus("Importing {0}...", TMXFileUrl.Name);
			ExecContext.SetProgress(0, tmx.TranslationUnitCount);
			// All units go into one transaction, so an abort or any failure rolls back the whole
			// import. Bulk inserts are flushed before the commit.
			db.BeginTransaction();
			try
			{
				foreach (TranslationUnit unit in tmx.TranslationUnits)
				{
					ThrowOnAborted();
					// A unit without its own source language falls back to the header's srclang,
					// which is null for a multilingual file.
					ImportUnit(db, unit, unit.SourceLanguage ?? tmx.SourceLanguage);
					ExecContext.IncProgress(1);
				}
				db.DoBulkInserts(ExecContext);
				db.CommitTransaction();
			}
			catch (Exception)
			{
				db.RollBackTransaction();
				throw;
			}
			ExecContext.SetStatus("");
		}

		private void ImportUnit(ILingoTranslationMemoryDatabaseWrapper db, TranslationUnit unit, string sourceLanguage)
		{
			// Prefers the first variant in the source language, else the unit's first variant. A
			// unit without usable source text is skipped.
			TranslationUnitVariant source = (sourceLanguage == null ? null : unit[sourceLanguage].FirstOrDefault());
			if (source == null && unit.HasFirstVariant())
				source = unit.FirstVariant;
			if (source == null || source.TokenizedString == null || source.TokenizedString.IsEmpty)
				return;

			foreach (TranslationUnitVariant target in unit)
			{
				if (target.Language == source.Language || target.TokenizedString == null || target.TokenizedString.IsEmpty)
					continue;

				int[] ids = db.FindSegmentIDS(new string[] { source.Language, target.Language },
					new ITokenizedString[] { source.TokenizedString, target.TokenizedString }, CheckInternalReps);
				// IDs of zero or less are treated as not found, and those segments are inserted
				// below.
				int sourceID = ids[0];
				int targetID = ids[1];
				string pair = sourceID + "/" + targetID;
				// Each target variant adds to exactly one of AlreadyInDB, Conflicts or NewlyAdded.
				if (sourceID > 0 && targetID > 0 && (mImportedPairs.Contains(pair) || db.FindTranslationID(sourceID, targetID) > 0))
				{
					AlreadyInDB++;
					continue;
				}

				string translated = sourceID + "/" + target.Language;
				// Decided before the inserts and before this pair is recorded, so the translation
				// being added never counts as its own conflict.
				bool conflict = sourceID > 0 && (mTranslatedSources.Contains(translated) || db.FindMatchesBySegmentID(sourceID, target.Language).Any());

				if (sourceID <= 0)
					sourceID = db.BulkSegmentInsert(source, unit, true);
				if (targetID <= 0)
					targetID = db.BulkSegmentInsert(target, unit, true);
				db.BulkTranslationInsert(sourceID, targetID, unit.CreationDate ?? target.CreationDate, unit.CreationId ?? target.Creator, true);

				// The keys are rebuilt here because either ID may have just been assigned by an
				// insert.
				mImportedPairs.Add(sourceID + "/" + targetID);
				mTranslatedSources.Add(sourceID + "/" + target.Language);
				if (conflict)
					Conflicts++;
				else
					NewlyAdded++;
			}
		}
		#endregion
	}
}
