/*
 * Exercises a local translation memory from end to end. Each test opens its own fresh database
 * file, created on first use through the Tm property and closed by Dispose. Uploads and
 * suggestions go through the controller. Metadata search, bulk inserts, cleanup and segment
 * lookups go straight to the database wrapper held by the controller's single connection. TMX
 * import and export are checked against the counts the import controller reports, and by loading
 * the exported file back. The tests rely only on data they upload or write themselves, apart from
 * two-targets.tmx in the test output's Data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.TextUtilitiesKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>
	/// xUnit makes a new instance for each Fact, so mFolder and mTm never carry one test's data
	/// into the next.
	/// </summary>
	public class LocalTmTests : IDisposable {
		/// <summary>
		/// A new Guid per instance gives every test its own folder and therefore its own test.db.
		/// </summary>
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());
		/// <summary>
		/// Stays null until the Tm property first opens the database, so Dispose closes only a TM
		/// the test actually used.
		/// </summary>
		TranslationMemoryController mTm;

		public LocalTmTests() {
			Directory.CreateDirectory(mFolder);
		}

		public void Dispose() {
			if (mTm != null)
				mTm.Dispose();
		}

		/// <summary>Creates a local TM as the host's "create local TM" command does, and opens it.</summary>
		internal static TranslationMemoryController CreateTm(string path) {
			// The installer builds the database file and is disposed before the controller opens
			// that same path.
			using (var installer = new DatabaseInstallerLite { DatabaseName = path })
				installer.SetupDatabase();
			// One URL with one flag in a parallel list, so the controller has exactly one
			// connection, which the tests reach as TMConnections[0] or through Single().
			return LingoTranslationMemoryController.Create(new List<IUrl> { new Url(path) }, new List<bool> { false });
		}

		/// <summary>
		/// Both strings are parsed as TMX markup, so bpt/ept elements become inline tags rather
		/// than literal text; pre and post default to empty.
		/// </summary>
		internal static ITranslationSuggestion Pair(string source, string target, string pre = "", string post = "") {
			return new TranslationSuggestion(TokenizedString.CreateFromTmx(source), TokenizedString.CreateFromTmx(target), pre, post, 100, null);
		}

		TranslationMemoryController Tm {
			// The first read creates test.db in the test's folder; later reads reuse the same
			// controller.
			get { return mTm ?? (mTm = CreateTm(Path.Combine(mFolder, "test.db"))); }
		}

		[Fact]
		public void CreateAndOpenLocalTm() {
			// The file does not exist yet, so the left side is false and it is reading Tm on the
			// right that creates the database and makes the assertion pass.
			Assert.True(File.Exists(Path.Combine(mFolder, "test.db")) || Tm != null);
			// Single() also checks that exactly one connection was opened, and the cast fails
			// unless that connection is the Lite kind.
			var connection = (LingoTranslationMemoryConnectionLite)Tm.TMConnections.Single();
			Assert.NotNull(connection.DatabaseWrapper);
			Assert.Equal(GlobalVariables.TranslationMemoryVersion, connection.SchemaVersion);
			// The database name is the file name without its extension: test.db gives "test".
			Assert.Equal("test", connection.DatabaseName);

			// a file of the TM's kind that is no database does not open
			string notes = Path.Combine(mFolder, "notes.db");
			File.WriteAllText(notes, "Not a translation memory.");
			var other = new LingoTranslationMemoryConnectionLite(new Url(notes), false);
			// Failure comes back as false rather than an exception, and no wrapper is left set.
			Assert.False(other.TryConnect(new ExecContext()));
			Assert.Null(other.DatabaseWrapper);
		}

		[Fact]
		public void UploadThenSuggestExactFuzzyAndNothing() {
			// Upload reports each outcome as a status instead of throwing; both pairs are new
			// here, so both come back Uploaded.
			Assert.Equal(UploadStatus.Uploaded, Tm.Upload("en-us", "de-de", Pair("The file could not be opened.", "Die Datei konnte nicht geöffnet werden."), OverwriteMode.Allow).Status);
			Assert.Equal(UploadStatus.Uploaded, Tm.Upload("en-us", "de-de", Pair("Click <bpt i=\"1\">&lt;b&gt;</bpt>Save<ept i=\"1\">&lt;/b&gt;</ept>.", "Klicken Sie auf <bpt i=\"1\">&lt;b&gt;</bpt>Speichern<ept i=\"1\">&lt;/b&gt;</ept>."), OverwriteMode.Allow).Status);

			// The same source text finds its stored target with a rank of at least 100.
			var exact = Tm.Suggest("en-us", new TokenizedString("The file could not be opened."), TokenizedString.Empty, TokenizedString.Empty, "de-de");
			Assert.Equal("Die Datei konnte nicht geöffnet werden.", exact.First().TargetSegment.DisplayString);
			Assert.True(exact.First().Rank >= 100);

			// The query must be built from TMX as well. Comparing TmxString rather than
			// DisplayString checks that the bold tags come back in the target.
			var tagged = Tm.Suggest("en-us", TokenizedString.CreateFromTmx("Click <bpt i=\"1\">&lt;b&gt;</bpt>Save<ept i=\"1\">&lt;/b&gt;</ept>."), TokenizedString.Empty, TokenizedString.Empty, "de-de");
			Assert.Equal("Klicken Sie auf <bpt i=\"1\">&lt;b&gt;</bpt>Speichern<ept i=\"1\">&lt;/b&gt;</ept>.", tagged.First().TargetSegment.TmxString);

			// Only the last word differs, so the stored pair returns as the single fuzzy match,
			// ranked from the controller's SuggestionThreshold up to 99.
			var fuzzy = Tm.Suggest("en-us", new TokenizedString("The file could not be saved."), TokenizedString.Empty, TokenizedString.Empty, "de-de");
			Assert.Equal("Die Datei konnte nicht geöffnet werden.", fuzzy.Single().TargetSegment.DisplayString);
			Assert.InRange(fuzzy.Single().Rank, Tm.SuggestionThreshold, 99);

			// A sentence sharing no wording with the stored pairs yields an empty list, not null.
			Assert.Empty(Tm.Suggest("en-us", new TokenizedString("Bananas are yellow."), TokenizedString.Empty, TokenizedString.Empty, "de-de"));
		}

		/// <summary>
		/// Three new pairs, one of them with inline tags; each must be accepted as new, so the
		/// calling test starts from three known translations.
		/// </summary>
		void UploadSample() {
			foreach (var pair in new[] {
				Pair("The file could not be opened.", "Die Datei konnte nicht geöffnet werden."),
				Pair("Save the file before closing.", "Speichern Sie die Datei vor dem Schließen."),
				Pair("Click <bpt i=\"1\">&lt;b&gt;</bpt>Save<ept i=\"1\">&lt;/b&gt;</ept>.", "Klicken Sie auf <bpt i=\"1\">&lt;b&gt;</bpt>Speichern<ept i=\"1\">&lt;/b&gt;</ept>.") })
				Assert.Equal(UploadStatus.Uploaded, Tm.Upload("en-us", "de-de", pair, OverwriteMode.Allow).Status);
		}

		/// <summary>
		/// Takes the first suggestion as the best one, and gives null when the list is empty.
		/// </summary>
		string Best(string source) {
			var suggestions = Tm.Suggest("en-us", new TokenizedString(source), TokenizedString.Empty, TokenizedString.Empty, "de-de");
			return suggestions.Count == 0 ? null : suggestions[0].TargetSegment.DisplayString;
		}

		[Fact]
		public void UploadInEachOverwriteModeAndReplace() {
			UploadSample();
			// An empty source is refused with a status of its own.
			Assert.Equal(UploadStatus.EmptySegment, Tm.Upload("en-us", "de-de", Pair("", "Leer."), OverwriteMode.Allow).Status);
			// the same pair again: the TM has it already
			Assert.NotEqual(UploadStatus.Uploaded, Tm.Upload("en-us", "de-de", Pair("The file could not be opened.", "Die Datei konnte nicht geöffnet werden."), OverwriteMode.Allow).Status);
			// a new translation of a known source, mode by mode
			Assert.Equal(UploadStatus.Duplicate, Tm.Upload("en-us", "de-de", Pair("The file could not be opened.", "Datei nicht geöffnet."), OverwriteMode.Disallow).Status);
			// Prompt, like Disallow, keeps the stored target and reports Duplicate. The same
			// target is forced in further down.
			Assert.Equal(UploadStatus.Duplicate, Tm.Upload("en-us", "de-de", Pair("The file could not be opened.", "Die Datei ließ sich nicht öffnen."), OverwriteMode.Prompt).Status);
			// Allow replaces the target of a known source and reports Changed.
			Assert.Equal(UploadStatus.Changed, Tm.Upload("en-us", "de-de", Pair("Save the file before closing.", "Vor dem Schließen speichern."), OverwriteMode.Allow).Status);
			// Sync reports Synchronized, and the next assertion shows its target has become the
			// best suggestion.
			Assert.Equal(UploadStatus.Synchronized, Tm.Upload("en-us", "de-de", Pair("The file could not be opened.", "Konnte die Datei nicht öffnen."), OverwriteMode.Sync).Status);
			Assert.Equal("Konnte die Datei nicht öffnen.", Best("The file could not be opened."));
			// the translation the user was asked about (Prompt) is forced in: it replaces the TM's one
			Assert.Equal(UploadStatus.Changed, Tm.Upload("en-us", "de-de", Pair("The file could not be opened.", "Die Datei ließ sich nicht öffnen."), OverwriteMode.Force).Status);
			// Filtering to rank 100 or more and comparing with a one-element array checks that
			// Force left exactly one exact translation, so the new target replaced the old one
			// instead of sitting beside it.
			Assert.Equal(new[] { "Die Datei ließ sich nicht öffnen." }, Tm.Suggest("en-us", new TokenizedString("The file could not be opened."), TokenizedString.Empty,
				TokenizedString.Empty, "de-de").Where(s => s.Rank >= 100).Select(s => s.TargetSegment.DisplayString).ToArray());

			// Replace works on the target text alone and takes no source. The source's best
			// suggestion still changes, with no new upload.
			IUploadInfo replaced = Tm.Replace("de-de", new TokenizedString("Die Datei ließ sich nicht öffnen."), new TokenizedString("Das Öffnen ist fehlgeschlagen."));
			Assert.Equal(UploadStatus.Changed, replaced.Status);
			Assert.Equal("Das Öffnen ist fehlgeschlagen.", Best("The file could not be opened."));
		}

		[Fact]
		public void SubsegmentSearchOnSourceAndTargetSide() {
			UploadSample();
			// The one connection's URL, passed below as a new Url built from its string form.
			IUrl url = Tm.TMConnections[0].ConnectionUrl;
			// With false, the search looks at source text. "the file" matches both "The file could
			// not…" and "Save the file…", so the match ignores case.
			var onSource = Tm.SubsegmentSearch("en-us", "the file", "de-de", false, true, new Url(url.ToString()));
			Assert.Equal(new[] { "Die Datei konnte nicht geöffnet werden.", "Speichern Sie die Datei vor dem Schließen." },
				onSource.Select(s => s.TargetSegment.DisplayString).OrderBy(s => s).ToArray());
			var onTarget = Tm.SubsegmentSearch("en-us", "Speichern", "de-de", true, true, null);
			// Speichern occurs in two stored targets, the save sentence and the tagged click
			// sentence, whose display text includes the tag content.
			Assert.Equal(2, onTarget.Count);
			Assert.All(onTarget, s => Assert.Contains("Speichern", s.TargetSegment.DisplayString));
		}

		[Fact]
		public void DeleteTranslations() {
			UploadSample();
			IUrl url = Tm.TMConnections[0].ConnectionUrl;
			var found = Tm.Suggest("en-us", new TokenizedString("Save the file before closing."), TokenizedString.Empty, TokenizedString.Empty, "de-de");
			// Delete takes suggestions as Suggest returns them and gives back how many it removed;
			// Take(1) limits the delete to the top match.
			Assert.Equal(1, Tm.Delete(found.Take(1), new Url(url.ToString())));
			// The deleted source now gets no suggestion at all, not even a fuzzy one.
			Assert.Null(Best("Save the file before closing."));
			Assert.Equal("Die Datei konnte nicht geöffnet werden.", Best("The file could not be opened."));
		}

		/// <summary>
		/// The wrapper behind the single connection, used for calls made straight on the database.
		/// </summary>
		ILingoTranslationMemoryDatabaseWrapper Wrapper {
			get { return (ILingoTranslationMemoryDatabaseWrapper)Tm.TMConnections[0].DatabaseWrapper; }
		}

		/// <summary>
		/// One date fills all three date arguments and the creator fills three arguments. Only
		/// source, target, creator, project and the optional date vary between calls.
		/// </summary>
		static ITranslationSuggestion Authored(string source, string target, string creator, string project, DateTime? on = null) {
			DateTime date = on ?? DateTime.Now;
			return new TranslationSuggestion(new TokenizedString(source), new TokenizedString(target), "", "", 0, 100, null,
				date, creator, date, date, project, "IT", "ACME", "manual.htm", creator, creator);
		}

		[Fact]
		public void MetadataSearchFiltersByCreatorProjectTextDateAndPages() {
			// Two creators and two projects, with one creator in each project, so each filter
			// below gives a different result.
			Tm.Upload("en-us", "de-de", Authored("Open the file.", "Öffnen Sie die Datei.", "ann", "Manual"), OverwriteMode.Allow);
			Tm.Upload("en-us", "de-de", Authored("Close the file.", "Schließen Sie die Datei.", "bob", "Guide"), OverwriteMode.Allow);
			Tm.Upload("en-us", "de-de", Authored("Print the page.", "Drucken Sie die Seite.", "ann", "Guide"), OverwriteMode.Allow);

			// Reads each unit's single en-us variant and sorts the texts, so the checks ignore
			// result order.
			Func<TMXFile, string[]> sources = f => f.TranslationUnits.Select(u => u["en-us"].Single().TokenizedString.DisplayString).OrderBy(t => t).ToArray();
			// The last two arguments act as offset and count; a count of 0 returns every match,
			// here both units of that creator.
			TMXFile byAnn = Wrapper.MetadataSearch("ann", null, null, null, null, null, null, null, null, null, null, null, "en-us", "de-de", 0, 0);
			Assert.Equal(new[] { "Open the file.", "Print the page." }, sources(byAnn));
			Assert.Equal("ann", byAnn.TranslationUnits.First().CreationId);
			// Creator and project together narrow the result to the one unit that matches both.
			TMXFile annInGuide = Wrapper.MetadataSearch("ann", "Guide", null, null, null, null, null, null, null, null, null, null, "en-us", "de-de", 0, 0);
			Assert.Equal(new[] { "Print the page." }, sources(annInGuide));
			// The twelfth argument filters the source text using * wildcards, so the two sentences
			// containing "file" match and the page sentence does not.
			TMXFile byText = Wrapper.MetadataSearch(null, null, null, null, null, null, null, null, null, null, null, "*file*", "en-us", "de-de", 0, 0);
			Assert.Equal(new[] { "Close the file.", "Open the file." }, sources(byText));
			// ToString uses the current culture, so the date argument must be parsed in that
			// culture. A lower bound of tomorrow leaves nothing.
			string tomorrow = DateTime.Now.AddDays(1).ToString();
			Assert.Empty(Wrapper.MetadataSearch(null, null, null, null, null, null, tomorrow, null, null, null, null, null, "en-us", "de-de", 0, 0).TranslationUnits);

			TMXFile first = Wrapper.MetadataSearch(null, null, null, null, null, null, null, null, null, null, "creatorIncreasing", null, "en-us", "de-de", 0, 2);
			TMXFile second = Wrapper.MetadataSearch(null, null, null, null, null, null, null, null, null, null, "creatorIncreasing", null, "en-us", "de-de", 2, 2);
			Assert.Equal(2, first.TranslationUnitCount);
			// Pages of two: offset 0 holds two units and offset 2 the remaining one. The Distinct
			// count of three shows that no unit appears on both pages.
			Assert.Equal(1, second.TranslationUnitCount);
			Assert.Equal(3, sources(first).Concat(sources(second)).Distinct().Count());
		}

		[Fact]
		public void PagedMetadataSearchSortsAndFiltersTheWholeResult() {
			// The creators' alphabetical order runs opposite to their dates, so sorting by creator
			// and filtering by date give visibly different orders.
			Tm.Upload("en-us", "de-de", Authored("Open the file.", "Öffnen Sie die Datei.", "cy", "Manual", new DateTime(2001, 1, 1)), OverwriteMode.Allow);
			Tm.Upload("en-us", "de-de", Authored("Close the file.", "Schließen Sie die Datei.", "bo", "Manual", new DateTime(2010, 1, 1)), OverwriteMode.Allow);
			Tm.Upload("en-us", "de-de", Authored("Print the page.", "Drucken Sie die Seite.", "al", "Manual", new DateTime(2020, 1, 1)), OverwriteMode.Allow);

			TMXFile sorted = Wrapper.MetadataSearch(null, null, null, null, null, null, null, null, null, null, "creatorIncreasing", null, "en-us", "de-de", 0, 2);
			// Sorting covers the whole set before the page is cut: the first page of two holds the
			// two alphabetically first creators, not the first two uploaded.
			Assert.Equal(new[] { "al", "bo" }, sorted.TranslationUnits.Select(u => u.CreationId).ToArray());
			TMXFile since2005 = Wrapper.MetadataSearch(null, null, null, null, null, null, new DateTime(2005, 1, 1).ToString(), null, null, null, null, null, "en-us", "de-de", 0, 2);
			// The date filter drops the earliest unit before paging, so the page of two is full.
			Assert.Equal(new[] { "bo", "al" }, since2005.TranslationUnits.Select(u => u.CreationId).ToArray());
			// LastFullCount holds the number of matches before paging: two, because the date
			// filter removed one of the three.
			Assert.Equal(2, ((TELTATRO.SqlKit.DatabaseWrapper)Wrapper).LastFullCount);
		}

		[Fact]
		public void RolledBackBulkInsertLeavesNoMarkupAndBulkSegmentsTakeUploads() {
			// Each variant becomes a bulk segment whose id is kept, and the two ids are linked as
			// one translation. A commit runs DoBulkInserts before CommitTransaction; otherwise the
			// whole transaction is rolled back.
			Action<string, string, bool> bulkInsert = (source, target, commit) => {
				var unit = new TranslationUnit();
				unit.Add(new TranslationUnitVariant("en-us", TokenizedString.CreateFromTmx(source)));
				unit.Add(new TranslationUnitVariant("de-de", TokenizedString.CreateFromTmx(target)));
				Wrapper.BeginTransaction();
				int[] ids = unit.ToList().Select(v => Wrapper.BulkSegmentInsert(v, unit, false)).ToArray();
				Wrapper.BulkTranslationInsert(ids[0], ids[1], null, "ann", false);
				if (commit) {
					Wrapper.DoBulkInserts(new ExecContext());
					Wrapper.CommitTransaction();
				} else
					Wrapper.RollBackTransaction();
			};
			// This tagged pair is rolled back. The committed plain pair that follows must come
			// back with a TmxString free of any markup from it.
			bulkInsert("Click <bpt i=\"1\">&lt;b&gt;</bpt>Save<ept i=\"1\">&lt;/b&gt;</ept>.", "Klicken Sie auf <bpt i=\"1\">&lt;b&gt;</bpt>Speichern<ept i=\"1\">&lt;/b&gt;</ept>.", false);
			bulkInsert("The file could not be opened.", "Die Datei konnte nicht geöffnet werden.", true);
			Assert.Equal("Die Datei konnte nicht geöffnet werden.", Tm.Suggest("en-us", new TokenizedString("The file could not be opened."),
				TokenizedString.Empty, TokenizedString.Empty, "de-de")[0].TargetSegment.TmxString);
			// a unit made in code has no context: an upload of a new translation finds its source segment
			Assert.Equal(UploadStatus.Changed, Tm.Upload("en-us", "de-de", Pair("The file could not be opened.", "Datei nicht geöffnet."), OverwriteMode.Allow).Status);
		}

		[Fact]
		public void ExactSegmentPairsAndTranslationCountsAnswerForTheRightSegments() {
			UploadSample();
			var context = new SegmentContext();
			// Looks up the source segment's id; the context is passed by ref and the out value is
			// discarded.
			int sourceID = Wrapper.FindSegmentID("en-us", new TokenizedString("Save the file before closing."), true, ref context, out _);
			// Of all exact en-us to de-de pairs, keeps the one holding that source id; Single
			// fails unless exactly one does.
			TranslationUnit pair = Wrapper.FindExactSegmentPairs("en-us", "de-de", false).Single(u => u["en-us"].Single().ID == sourceID);
			Assert.Equal("Speichern Sie die Datei vor dem Schließen.", pair["de-de"].Single().TokenizedString.DisplayString);

			Assert.Equal(1, Wrapper.GetTranslationCountForSegmentWithID(sourceID));
			// Once disconnected, the wrapper can no longer count, and the next call must throw
			// rather than return zero.
			Wrapper.DisconnectWrapper();
			// a count that cannot be made is no count of zero: cleanup would delete the segment
			Assert.ThrowsAny<Exception>(() => Wrapper.GetTranslationCountForSegmentWithID(sourceID));
		}

		[Fact]
		public void CleanupRemovesDuplicatesReplacesTextAndDeletesByFilter() {
			Tm.Upload("en-us", "de-de", Authored("Open the file.", "Öffnen Sie die Datei.", "ann", "Manual"), OverwriteMode.Allow);
			Tm.Upload("en-us", "de-de", Authored("Close the file.", "Schließen Sie die Datei.", "bob", "Guide"), OverwriteMode.Allow);
			string tmx = Path.Combine(mFolder, "dup.tmx");
			File.WriteAllText(tmx, "<tmx version=\"1.4\"><header srclang=\"en-us\"/><body>" +
				"<tu><tuv xml:lang=\"en-us\"><seg>Print the page.</seg></tuv><tuv xml:lang=\"de-de\"><seg>Drucken Sie die Seite.</seg></tuv></tu>" +
				"<tu><tuv xml:lang=\"en-us\"><seg>Print the page.</seg></tuv><tuv xml:lang=\"de-de\"><seg>Drucken Sie die Seite.</seg></tuv></tu></body></tmx>");
			// without the check for repetitions, the file's two units land as duplicate segments
			var import = new TMXImportController(new Url(tmx), Tm.TMConnections[0].ConnectionUrl, Tm, false);
			import.DoThreadedJob(null);
			// An unfiltered metadata search with a count of 0 returns every en-us to de-de unit,
			// and its size is the number of translations.
			Func<int> translations = () => Wrapper.MetadataSearch(null, null, null, null, null, null, null, null, null, null, null, null, "en-us", "de-de", 0, 0).TranslationUnitCount;
			// Two uploads plus both units from the file, stored separately: four.
			Assert.Equal(4, translations());

			Wrapper.PerformCleanupRemoveDuplicates();
			// The repeated print unit is gone, leaving three, and one translation of it still
			// answers.
			Assert.Equal(3, translations());
			Assert.Equal("Drucken Sie die Seite.", Best("Print the page."));

			// The registry keys are the cleanup's inputs: OldText is replaced by NewText, only in
			// units of the given Creator.
			var replace = new Registry();
			replace.Set("OldText", "Datei");
			replace.Set("NewText", "Akte");
			replace.Set("Creator", "bob");
			Wrapper.PerformCleanupFindReplace(replace);
			Assert.Equal("Schließen Sie die Akte.", Best("Close the file."));
			// The other creator's unit keeps its Datei, so the Creator key really restricts the
			// replacement.
			Assert.Equal("Öffnen Sie die Datei.", Best("Open the file."));

			var delete = new Registry();
			delete.Set("Project", "Guide");
			Wrapper.PerformCleanupDeletions(delete);
			Assert.NotEqual("Schließen Sie die Akte.", Best("Close the file."));
			// Deleting by Project removes that project's unit, so the count drops from three to
			// two.
			Assert.Equal(2, translations());
		}

		[Fact]
		public void ImportTmxCountsNewKnownAndConflictingUnitsThenSuggestsThem() {
			// The last argument is true here, where the cleanup test passes false so that repeated
			// units are stored.
			var first = new TMXImportController(new Url(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "two-targets.tmx")), Tm.TMConnections[0].ConnectionUrl, Tm, true);
			first.DoThreadedJob(null);
			Assert.Equal(5, first.NewlyAdded);
			// A fresh TM takes all five units as new, with none already in it and no conflicts.
			Assert.Equal(0, first.AlreadyInDB + first.Conflicts);
			Assert.Equal("Klicken Sie auf <bpt i=\"1\">&lt;b&gt;</bpt>Speichern<ept i=\"1\">&lt;/b&gt;</ept>, um Ihre Änderungen zu behalten.",
				Tm.Suggest("en-us", TokenizedString.CreateFromTmx("Click <bpt i=\"1\">&lt;b&gt;</bpt>Save<ept i=\"1\">&lt;/b&gt;</ept> to keep your changes."), TokenizedString.Empty, TokenizedString.Empty, "de-de")[0].TargetSegment.TmxString);
			// The same file also holds French targets, so one source can answer for two target
			// languages.
			Assert.Equal("Le fichier n'a pas pu être ouvert.",
				Tm.Suggest("en-us", new TokenizedString("The file could not be opened."), TokenizedString.Empty, TokenizedString.Empty, "fr-fr")[0].TargetSegment.DisplayString);

			string tmx = Path.Combine(mFolder, "more.tmx");
			File.WriteAllText(tmx, "<tmx version=\"1.4\"><header srclang=\"en-us\"/><body>" +
				"<tu><tuv xml:lang=\"en-us\"><seg>The file could not be opened.</seg></tuv><tuv xml:lang=\"de-de\"><seg>Die Datei konnte nicht geöffnet werden.</seg></tuv></tu>" +
				"<tu><tuv xml:lang=\"en-us\"><seg>The file could not be opened.</seg></tuv><tuv xml:lang=\"de-de\"><seg>Datei nicht geöffnet.</seg></tuv></tu>" +
				"<tu><tuv xml:lang=\"en-us\"><seg>A new sentence.</seg></tuv><tuv xml:lang=\"de-de\"><seg>Ein neuer Satz.</seg></tuv></tu>" +
				"<tu><tuv xml:lang=\"en-us\"><seg>A new sentence.</seg></tuv><tuv xml:lang=\"de-de\"><seg>Ein neuer Satz.</seg></tuv></tu></body></tmx>");
			var second = new TMXImportController(new Url(tmx), Tm.TMConnections[0].ConnectionUrl, Tm, true);
			second.DoThreadedJob(null);
			Assert.Equal(1, second.NewlyAdded);
			Assert.Equal(2, second.AlreadyInDB);
			// The four units split as one new, two already in and one conflict; the repeated new
			// sentence is stored once and then suggested.
			Assert.Equal(1, second.Conflicts);
			Assert.Equal("Ein neuer Satz.", Best("A new sentence."));
		}

		[Fact]
		public void ExportToTmxForOnePairAndForAll() {
			// Imports the five units; their counts are not checked in this test.
			new TMXImportController(new Url(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "two-targets.tmx")), Tm.TMConnections[0].ConnectionUrl, Tm, true).DoThreadedJob(null);
			IUrl tm = Tm.TMConnections[0].ConnectionUrl;

			var all = new Url(Path.Combine(mFolder, "all.tmx"));
			// With no language pair list, every unit is written, French variants included.
			new TMXExportController(Tm, tm, all).Export();
			var reloaded = new TMXFile();
			reloaded.Load(all);
			Assert.Equal(5, reloaded.TranslationUnitCount);
			Assert.Contains(reloaded.TranslationUnits, u => u.Any(v => v.Language == "fr-fr" && v.TokenizedString.DisplayString == "Le fichier n'a pas pu être ouvert."));

			var german = new Url(Path.Combine(mFolder, "de.tmx"));
			// Limited to en-us to de-de, three of the five units are written.
			new TMXExportController(Tm, tm, german, new[] { new LanguagePair("en-us", "de-de") }).Export();
			reloaded.Load(german);
			// The same TMXFile is loaded again, and the count of three shows that Load replaces
			// the earlier units rather than adding to them.
			Assert.Equal(3, reloaded.TranslationUnitCount);
			// A ph tag whose escaped content carries an attribute must survive export and reload
			// unchanged.
			Assert.Contains(reloaded.TranslationUnits, u => u.Any(v => v.TokenizedString.TmxString == "Press <ph x=\"1\">&lt;img src=\"key.png\"/&gt;</ph> to continue."));
		}
	}
}
