/*
 * Runs each project job the way the host does and checks what it leaves on disk: XLIFF targets,
 * statistics reports, file statuses, TM contents and bundles. A test builds a project, either by
 * copying the Data/Projects fixtures through Import or through ProjectModelTests.NewProject. It
 * then runs controllers through Run in the order the host would: XLIFF generation first, since the
 * TM, statistics and MT jobs read and write those XLIFF files. Registry.Shared is global, so a
 * test that changes a setting puts it back in a finally block and later tests see the usual value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoMachineTranslationKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.TextUtilitiesKit;
using TranslationUnit = TELTATRO.XliffKit.TranslationUnit;
using TELTATRO.XliffKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>Part 002's project jobs, each run as the host runs a controller: built, given an ExecContext, its
	/// DoThreadedJob run on a worker thread.</summary>
	public class ProjectJobTests {
		/// <summary>
		/// Fixture projects copied to the test output folder, one subfolder per source kind, such
		/// as Data/Projects/Flare.
		/// </summary>
		static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Projects");
		/// <summary>
		/// xUnit creates a new instance for each test, so each test works in its own fresh folder
		/// under the temp path and never sees another test's files.
		/// </summary>
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());

		/// <summary>Runs the job on a worker thread; an exception of the job is thrown here.</summary>
		internal static T Run<T>(T job, object argument = null) where T : Controller {
			// A fresh ExecContext for each run; the failure message below reads its LastException.
			job.ExecContext = new ExecContext();
			// The worker sets this and the caller reads it; the read comes after Join, so the
			// caller sees the value the worker wrote.
			Exception failure = null;
			// The job is caught on its own thread because an exception left unhandled on a worker
			// thread would end the process instead of failing the test.
			var worker = new Thread(() => {
				try {
					job.DoThreadedJob(argument);
				} catch (Exception e) {
					failure = e;
				}
			});
			// Start followed at once by Join makes the run synchronous, so the caller can read the
			// job's results right after Run returns.
			worker.Start();
			worker.Join();
			// The message prefers the exception the job recorded in its ExecContext, and the
			// caught exception is kept as the inner exception.
			if (failure != null)
				throw new Exception(job.GetType().Name + " failed: " + (job.ExecContext.LastException ?? failure), failure);
			// Returns the same job instance, so tests can read its result properties (counts,
			// generated files, reports).
			return job;
		}

		/// <summary>The host's copy step for a source (a Flare project file, or "*" for a folder), a read-only file among them.</summary>
		CopyProjectController Import(string kind, string main) {
			// The source is first copied into mFolder/in/<kind>, so the fixtures themselves are
			// never marked read-only or changed.
			string original = Path.Combine(mFolder, "in", kind);
			foreach (string file in Directory.GetFiles(Path.Combine(DataFolder, kind), "*", SearchOption.AllDirectories)) {
				// Strips the data folder, the kind and both separators from the path. For example,
				// with DataFolder "/x/Data/Projects" (16 characters) and kind "Flare" (5
				// characters), 16+5+2 = 23 characters are cut from
				// "/x/Data/Projects/Flare/Content/Topic.htm", leaving "Content/Topic.htm".
				string copy = Path.Combine(original, file.Substring(DataFolder.Length + kind.Length + 2));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
				// Each copied input is made read-only, so a later test can check that the copy
				// step clears the attribute in its output.
				File.SetAttributes(copy, FileAttributes.ReadOnly);
			}
			// The destination is <kind>/Source under mFolder, written with a trailing slash like
			// the other folder Urls here.
			IUrl target = new Url(Path.Combine(mFolder, kind, "Source") + "/");
			return Run(new CopyProjectController(new Url(original + "/"), new[] { new Url(Path.Combine(original, main)) }, target, new StringList { "de-de" }, true));
		}

		[Theory]
		[InlineData("Flare", "Demo.flprj", "Content/Topic.htm")]
		[InlineData("Folder", "*", "Docs/notes.htm")]
		public void ImportCopiesTheSourceIntoSourceWritable(string kind, string main, string file) {
			// Import has already run the CopyProjectController. The checks below look at where the
			// file landed and what the controller reports.
			CopyProjectController copy = Import(kind, main);
			string copied = Path.Combine(mFolder, kind, "Source", file);
			Assert.True(File.Exists(copied), string.Join(", ", Directory.GetFiles(mFolder, "*", SearchOption.AllDirectories)));
			// The read-only attribute that Import set on the input must not carry over into
			// Source.
			Assert.False(File.GetAttributes(copied).HasFlag(FileAttributes.ReadOnly));
			// CopiedFiles lists the copied file by the same file-system path that was checked on
			// disk.
			Assert.Contains(copy.CopiedFiles, u => u.ToFileSystemPath() == copied);
		}

		[Fact]
		public void ImportReportsATopicADitaMapLacks() {
			string dita = Path.Combine(mFolder, "in", "Dita");
			Directory.CreateDirectory(dita);
			// The map refers to one topic that exists and one that does not.
			File.WriteAllText(Path.Combine(dita, "map.ditamap"), "<map><topicref href=\"a.dita\" /><topicref href=\"missing.dita\" /></map>");
			File.WriteAllText(Path.Combine(dita, "a.dita"), "<topic id=\"a\"><title>A</title></topic>");
			var copy = Run(new CopyProjectController(new Url(dita + "/"), new[] { new Url(Path.Combine(dita, "map.ditamap")) }, new Url(Path.Combine(mFolder, "Source") + "/"), new StringList { "de-de" }, true));
			// The missing topic shows up in BadXmlFiles with a FileNotFoundException instead of
			// failing the whole copy.
			Assert.IsType<FileNotFoundException>(copy.BadXmlFiles.Single(p => p.Key.Name == "missing.dita").Value);
			// The topic that does exist is still copied.
			Assert.True(File.Exists(Path.Combine(mFolder, "Source", "a.dita")));
		}

		/// <summary>A MIF book copied with no XLIFF beside it, in its folder or in the destination's: the book is copied.</summary>
		[Fact]
		public void ABookWithoutXliffIsCopied() {
			string book = Path.Combine(mFolder, "Book", "Guide.mif"), copy = Path.Combine(mFolder, "Copy", "Guide.mif");
			Directory.CreateDirectory(Path.GetDirectoryName(book));
			Directory.CreateDirectory(Path.GetDirectoryName(copy));
			File.Copy(Path.Combine(DataFolder, "Frame", "Guide.mif"), book);
			// With no XLIFF beside the book, SafeCopyTo reports success and still copies the file.
			Assert.True(new Url(book).SafeCopyTo(new Url(copy)));
			Assert.True(File.Exists(copy));
		}

		/// <summary>A MIF book with an XLIFF for the language, its chapter in a folder beside the book's: the copy step brings
		/// the chapter beside the copied book, and the copied XLIFF's skeleton links it there, as the book does.</summary>
		[Fact]
		public void ImportOfABookWithXliffLinksItsSkeletonToTheCopiedChapter() {
			string book = Path.Combine(mFolder, "in", "Book", "Guide.mif"), shared = Path.Combine(mFolder, "in", "Shared"), source = Path.Combine(mFolder, "Source");
			Directory.CreateDirectory(Path.GetDirectoryName(book));
			Directory.CreateDirectory(shared);
			// The book's only component points at Chapter.mif in the Shared folder, a sibling of
			// Book rather than inside it.
			File.WriteAllText(book, "<Book 7.0>\n<BookComponent <FileName `<u\\><c\\>Shared<c\\>Chapter.mif'>>\n");
			File.Copy(Path.Combine(DataFolder, "Frame", "Chapter.mif"), Path.Combine(shared, "Chapter.mif"));
			// A de-de XLIFF is saved beside the book before the copy, so the copy step has an
			// XLIFF and skeleton to carry along.
			XliffFile.GetXliff(new Url(book), "en-us", "de-de", null).Save();
			Run(new CopyProjectController(new Url(Path.GetDirectoryName(book) + "/"), new[] { new Url(book) }, new Url(source + "/"), new StringList { "de-de" }, true));
			Assert.True(File.Exists(Path.Combine(source, "Chapter.mif")));
			// The copied book's FileName is rewritten to name just Chapter.mif, which now sits
			// beside it in Source.
			Assert.Contains("<FileName `<c\\>Chapter.mif'>", File.ReadAllText(Path.Combine(source, "Guide.mif")));
			// The skeleton of the copied XLIFF gets the same rewritten link as the book.
			Assert.Contains("<FileName `<c\\>Chapter.mif'>", File.ReadAllText(XliffFile.GetXliff(new Url(Path.Combine(source, "Guide.mif")), "de-de").Skeleton.ToFileSystemPath()));
		}

		[Theory]
		[InlineData("Flare", "Demo.flprj", "Topic.htm")]
		[InlineData("Folder", "*", "notes.htm")]
		public void XliffIsGeneratedPerFileAndLanguageACorruptFileRecorded(string kind, string main, string file) {
			// Two target languages are used so the check below covers one XLIFF per file and
			// language.
			LingoProject project = ProjectModelTests.NewProject(mFolder, kind, main, "de-de", "fr-fr");
			// An unclosed XML element, so this file cannot be parsed.
			File.WriteAllText(Path.Combine(project.TargetFolder.ToFileSystemPath(), "broken.xml"), "<topic><p>Not closed</topic>");
			// a page break, which XML cannot hold: the XLIFF fails to save
			File.WriteAllText(Path.Combine(project.TargetFolder.ToFileSystemPath(), "pages.txt"), "Page one.\fPage two.");
			// a second run passes over the skeletons the first made
			Run(new XliffGeneratorController(project.TargetFolder, project.SourceLanguage, project.Languages, null));
			var generator = Run(new XliffGeneratorController(project.TargetFolder, project.SourceLanguage, project.Languages, null));

			// Both bad files from the first run are listed in this order. Equal compares the
			// sequence, so the order matters.
			Assert.Equal(new[] { "broken.xml", "pages.txt" }, generator.PreviouslyCorruptFiles.Keys.Select(u => u.GetFileNameAndExtension()).ToArray());
			foreach (string language in project.Languages) {
				// Single fails if a file has no XLIFF, or more than one, for a language.
				XliffFile xlf = generator.GeneratedXliffs.Single(x => x.Original.GetFileNameAndExtension() == file && x.TargetLanguage == language);
				Assert.True(xlf.SourceUrl.DoesFileExist());
				Assert.True(xlf.Count > 0);
				// Reloading the XLIFF from disk gives the same unit count, which shows it was
				// saved.
				Assert.Equal(xlf.Count, XliffFile.GetXliff(xlf.Original, language).Count);
			}
		}

		[Fact]
		public void XliffIsGeneratedForTheFilesOfEachWildcardTarget() {
			LingoProject project = ProjectModelTests.NewProject(mFolder, "Folder", "*", "de-de");
			// Two wildcard targets inside the target folder, one for .txt files and one for .htm
			// files.
			var wildcards = new[] { new Url(project.TargetFolder.ToFileSystemPath() + "/*.txt"), new Url(project.TargetFolder.ToFileSystemPath() + "/*.htm") };
			var generator = Run(new XliffGeneratorController(project.TargetFolder, project.SourceLanguage, project.Languages, string.Empty, null,
				new Dictionary<IUrl, System.Xml.XmlDocument>(), wildcards, false, null));
			// The names are sorted before comparing, because the order of the generated files is
			// not checked.
			Assert.Equal(new[] { "notes.htm", "readme.txt" }, generator.GeneratedXliffs.Select(x => x.Original.GetFileNameAndExtension()).OrderBy(n => n).ToArray());
		}

		/// <summary>A project of the kind with its XLIFF generated for de-de, and its TM holding an exact match for
		/// one segment ("Click Save." or "Read me first.") and a fuzzy one for another.</summary>
		LingoProject Prepared(string kind, string main, params string[] languages) {
			// With no languages given, only de-de is used.
			LingoProject project = ProjectModelTests.NewProject(mFolder, kind, main, languages.Length == 0 ? new[] { "de-de" } : languages);
			Run(new XliffGeneratorController(project.TargetFolder, project.SourceLanguage, project.Languages, null));
			// The pairs go into the project TM after XLIFF generation. OverwriteMode.Allow lets an
			// upload replace an existing entry.
			foreach (var pair in new[] { LocalTmTests.Pair("Click Save.", "Klicken Sie auf Speichern."), LocalTmTests.Pair("Read me first.", "Zuerst lesen."),
				LocalTmTests.Pair("Saving the files", "Die Dateien speichern"), LocalTmTests.Pair("Some notes.", "Einige Notizen.") })
				project.ProjectTMController.Upload("en-us", "de-de", pair, OverwriteMode.Allow);
			return project;
		}

		/// <summary>The target segments of a file's XLIFF, by source text.</summary>
		static Dictionary<string, Segment> Targets(LingoProject project, string name, string language = "de-de") {
			// Single throws unless exactly one translatable file has this name.
			IUrl file = project.TranslatableFiles.Single(u => u.GetFileNameAndExtension() == name);
			// The XLIFF belongs to the target copy of the file, which is where the jobs write
			// translations.
			XliffFile xlf = XliffFile.GetXliff(project.GetTargetUrl(file), language);
			var targets = new Dictionary<string, Segment>();
			// Each source segment is keyed by its trimmed display text and mapped to the target
			// segment at the same index. If a text appears twice, the later segment replaces the
			// earlier one.
			foreach (TranslationUnit unit in xlf.TranslationUnits)
				for (int i = 0; i < unit.SourceSegments.Count; i++)
					targets[unit.SourceSegments[i].TokenizedString.DisplayString.Trim()] = unit.Target[i];
			return targets;
		}

		static FileTranslationStatus Status(LingoProject project, string name, string language = "de-de") {
			// The status is kept per file and language.
			return project.GetTranslationStatus(project.TranslatableFiles.Single(u => u.GetFileNameAndExtension() == name), language);
		}

		[Theory]
		[InlineData("Flare", "Demo.flprj", 4, 8, 4, "<exact_Match characters=\"10\" words=\"2\" segments=\"1\" />")]
		[InlineData("Folder", "*", 3, 5, 1, "<context_Match characters=\"12\" words=\"3\" segments=\"1\" />")]
		public void StatisticsCountWordsSegmentsAndLeverage(string kind, string main, int segments, int words, int leveraged, string row) {
			// For the leverage rows: Flare has 4 segments and 8 words, all 4 leveraged, so
			// NoMatchSegments is 4-4 = 0. Folder has 3 segments and 5 words with 1 leveraged, so
			// NoMatchSegments is 3-1 = 2.
			LingoProject project = Prepared(kind, main);
			var stats = Run(new GatherStatisticsController(project, project.ProjectTMController));
			Assert.Equal(segments, stats.SegmentCount);
			Assert.Equal(words, stats.WordCount);
			Assert.Equal(segments - leveraged, stats.NoMatchSegments);
			// The expected match row must appear within the summary node of the XML report.
			Assert.Contains(row, stats.XMLReport.SelectSingleNode("/project/summary").InnerXml);
			Assert.Equal(segments.ToString(), stats.XMLReport.SelectSingleNode("/project/summary/totals/@segments").Value);
			// The TM is named after the project kind.
			Assert.Equal(kind, stats.XMLReport.SelectSingleNode("/project/translationMemory/@name").Value);
			// The HTML report's heading names the project file, <kind>.liprj.
			Assert.Equal("Statistics for " + kind + ".liprj", stats.Report.SelectSingleNode("/html/body/div[@id='summary']/h1").InnerText);
			Assert.Equal(segments.ToString(), stats.Report.SelectSingleNode("//div[@id='summary']//tr[@id='Total']/td").InnerText);
			// Gathering statistics leaves the file status unchanged.
			Assert.Equal(FileTranslationStatus.Untranslated, Status(project, kind == "Flare" ? "Topic.htm" : "readme.txt"));
		}

		[Fact]
		public void PreTranslateExactThenFuzzyFromTheTm() {
			LingoProject project = Prepared("Flare", "Demo.flprj");
			// With true, only the exact match is written. "Saving files" stays empty and just one
			// segment is replaced, yet the file is already InProgress.
			var exact = Run(new ProjectSuggestionController(project, project.ProjectTMController, true));
			var targets = Targets(project, "Topic.htm");
			Assert.Equal("Klicken Sie auf Speichern.", targets["Click Save."].TokenizedString.DisplayString);
			Assert.Equal(SegmentStatus.AutomaticallyTranslated, targets["Click Save."].Status);
			Assert.Equal(100, targets["Click Save."].MatchPercent);
			Assert.True(targets["Saving files"].TokenizedString.IsEmpty);
			Assert.Equal(1, exact.ReplacedSegmentCount);
			Assert.Equal(FileTranslationStatus.InProgress, Status(project, "Topic.htm"));

			// At 50, the fuzzy "Saving the files" entry is close enough to fill "Saving files".
			// The finally block restores 100 so later tests are unaffected.
			Registry.Shared.Set("TM/AcceptFuzzyThreshold", 50);
			try {
				var fuzzy = Run(new ProjectSuggestionController(project, project.ProjectTMController, false));
				targets = Targets(project, "Topic.htm");
				Assert.Equal("Die Dateien speichern", targets["Saving files"].TokenizedString.DisplayString);
				Assert.Equal(SegmentStatus.MediocrelyTranslated, targets["Saving files"].Status);
				Assert.InRange(targets["Saving files"].MatchPercent, 50, 99);
				// The fuzzy pass keeps the exact translation from the first pass.
				Assert.Equal("Klicken Sie auf Speichern.", targets["Click Save."].TokenizedString.DisplayString);
			} finally {
				Registry.Shared.Set("TM/AcceptFuzzyThreshold", 100);
			}
		}

		/// <summary>A Flare project as <see cref="Prepared"/>, its keyword map ("files", "saving", "save") a file of the project.</summary>
		LingoProject PreparedWithKeywords(Action<LingoStringMap> edit) {
			LingoProject project = Prepared("Flare", "Demo.flprj");
			// UpdateIndexCache fills IndexMap from the project's keywords. The map is edited and
			// saved before AddFiles, so the added file already holds the edits.
			project.UpdateIndexCache(null);
			edit(project.IndexMap);
			project.IndexMap.Save();
			project.AddFiles(project.SourceFolder, new[] { new KeyValuePair<IUrl, int>(project.IndexMapUrl, 3) }, null, "de-de");
			return project;
		}

		[Fact]
		public void KeywordMapStatisticsPreTranslationAndMachineTranslation() {
			LingoProject project = PreparedWithKeywords(map => {
				// "files" gets a translation and "save" an empty one. The statistics and
				// pre-translation below treat these two differently.
				map.SetTranslation("files", "Dateien");
				map.SetTranslation("save", "");
			});
			// "saving" in its context: after "files", before "save"
			project.ProjectTMController.Upload("en-us", "de-de", LocalTmTests.Pair("saving", "speichernd", "files", "save"), OverwriteMode.Allow);
			// Both settings are turned on only for the statistics and pre-translation below, then
			// turned off in the finally block.
			Registry.Shared.Set("TM/Accept", true);
			Registry.Shared.Set("TM/CopySource", true);
			try {
				var stats = Run(new GatherStatisticsController(project, project.ProjectTMController));
				string row = stats.XMLReport.SelectSingleNode("/project/file[@location='Target/Index.liindexmap']").InnerXml;
				Assert.Contains("<translated characters=\"5\" words=\"1\" segments=\"1\" />", row); // not the emptied "save"
				// "saving" finds the context-matched TM entry and is counted as a 6-character
				// context match.
				Assert.Contains("<context_Match characters=\"6\" words=\"1\" segments=\"1\" />", row);

				Run(new ProjectSuggestionController(project, project.ProjectTMController, true));
				// "Dateien" is kept, "saving" takes the context match, and the emptied "save" is
				// filled with its own source text.
				Assert.Equal(new[] { "Dateien", "speichernd", "save" }, project.IndexMap.Entries.Select(e => e.NewTargetValue).ToArray());
			} finally {
				Registry.Shared.Set("TM/Accept", false);
				Registry.Shared.Set("TM/CopySource", false);
			}
			// By now both TM settings are off again. MT runs over the map and replaces the source
			// text that was copied into "save".
			var mt = new LingoMTController(project.SourceLanguage);
			mt.AddWrapper(MTProviders.StandIn);
			Run(new ProjectMTController(project, mt));
			Assert.Equal("[de-de] save", project.IndexMap.Entries[2].NewTargetValue);
		}

		[Fact]
		public void StatisticsCountDuplicatesOfEarlierFiles() {
			// The "saving" keyword is marked Duplicate in the index map before the map is saved
			// and added.
			LingoProject project = PreparedWithKeywords(map => map.Entries.Single(e => e.SourceValue == "saving").Status = SegmentStatus.Duplicate);
			// The concept map is built, given a "saving" key marked Duplicate, saved, and added as
			// a project file like the index map.
			project.UpdateAlinkCache(null);
			project.ConceptMap.AddKey("saving", "saving");
			project.ConceptMap.Entries.Single(e => e.SourceValue == "saving").Status = SegmentStatus.Duplicate;
			project.ConceptMap.Save();
			project.AddFiles(project.SourceFolder, new[] { new KeyValuePair<IUrl, int>(project.ConceptMapUrl, 2) }, null, "de-de");
			// Every "Saving files" segment in the topic and TOC XLIFF is marked Duplicate and the
			// file is saved, so the statistics read the marks from disk.
			foreach (string name in new[] { "Topic.htm", "Main.fltoc" }) {
				XliffFile xlf = XliffFile.GetXliff(project.GetTargetUrl(project.TranslatableFiles.Single(u => u.GetFileNameAndExtension() == name)), "de-de");
				foreach (TranslationUnit unit in xlf.TranslationUnits)
					for (int i = 0; i < unit.SourceSegments.Count; i++)
						if (unit.SourceSegments[i].TokenizedString.DisplayString.Trim() == "Saving files")
							unit.Target[i].Status = SegmentStatus.Duplicate;
				xlf.Save();
			}
			var stats = Run(new GatherStatisticsController(project, project.ProjectTMController));
			Assert.Equal(5, stats.DuplicateSegments); // "Saving files" twice in the topic and once in the TOC, "saving" in both maps
		}

		[Fact]
		public void PreTranslateOneFileOnly() {
			LingoProject project = Prepared("Folder", "*");
			// "Notes." now has a TM match too, so notes.htm staying empty shows the job touched
			// only the file it was given.
			project.ProjectTMController.Upload("en-us", "de-de", LocalTmTests.Pair("Notes.", "Notizen."), OverwriteMode.Allow);
			IUrl readme = project.TranslatableFiles.Single(u => u.Name == "readme.txt");
			// The job is given the source Url of readme.txt, not its target Url.
			Run(new FileSuggestionController(project, project.ProjectTMController, true, project.GetSourceUrl(readme)));
			Assert.Equal("Zuerst lesen.", Targets(project, "readme.txt")["Read me first."].TokenizedString.DisplayString);
			Assert.True(Targets(project, "notes.htm")["Notes."].TokenizedString.IsEmpty);
			// The file that was skipped stays Untranslated.
			Assert.Equal(FileTranslationStatus.Untranslated, Status(project, "notes.htm"));
		}

		[Fact]
		public void PreTranslateAnXliffWithoutSegmentedSource() {
			LingoProject project = Prepared("Folder", "*");
			XliffFile xlf = XliffFile.GetXliff(project.GetTargetUrl(project.TranslatableFiles.Single(u => u.Name == "readme.txt")), "de-de");
			// Removing each unit's SegSource makes pre-translation work from the unsegmented
			// source.
			foreach (TranslationUnit unit in xlf.TranslationUnits)
				unit.SegSource = null;
			xlf.Save();
			Run(new ProjectSuggestionController(project, project.ProjectTMController, true));
			Assert.Equal("Zuerst lesen.", Targets(project, "readme.txt")["Read me first."].TokenizedString.DisplayString);
		}

		[Fact]
		public void PreTranslateChangedFilesOnly() {
			LingoProject project = Prepared("Folder", "*");
			project.ProjectTMController.Upload("en-us", "de-de", LocalTmTests.Pair("Notes.", "Notizen."), OverwriteMode.Allow);
			IUrl readme = project.TranslatableFiles.Single(u => u.Name == "readme.txt");
			// SetFileProperty returns true here. Marking only readme.txt as Changed limits
			// DiffSuggestionController to that file.
			Assert.True(project.SetFileProperty(readme, "diffStatus", "Changed", "de-de"));
			Run(new DiffSuggestionController(project, project.ProjectTMController));
			Assert.Equal("Zuerst lesen.", Targets(project, "readme.txt")["Read me first."].TokenizedString.DisplayString);
			// notes.htm is not marked Changed, so it stays empty even though its TM match exists.
			Assert.True(Targets(project, "notes.htm")["Notes."].TokenizedString.IsEmpty);
		}
		[Fact]
		public void MachineTranslateTheUntranslatedSegments() {
			LingoProject project = Prepared("Flare", "Demo.flprj");
			Run(new ProjectSuggestionController(project, project.ProjectTMController, true));
			var mt = new LingoMTController(project.SourceLanguage);
			mt.AddWrapper(MTProviders.StandIn);
			var job = Run(new ProjectMTController(project, mt));
			var targets = Targets(project, "Topic.htm");
			Assert.Equal("[de-de] Saving files", targets["Saving files"].TokenizedString.DisplayString);
			Assert.Equal(SegmentStatus.TranslationComplete, targets["Saving files"].Status);
			Assert.Equal("Klicken Sie auf Speichern.", targets["Click Save."].TokenizedString.DisplayString);
			// The segment filled from the TM keeps its text and its AutomaticallyTranslated
			// status, since MT only fills empty segments.
			Assert.Equal(SegmentStatus.AutomaticallyTranslated, targets["Click Save."].Status);
			// The MT job itself replaced 3 segments.
			Assert.Equal(3, job.ReplacedSegmentCount);
			Assert.Equal(FileTranslationStatus.InProgress, Status(project, "Topic.htm"));
		}

		[Fact]
		public void UploadTheSelectedFilesTranslations() {
			LingoProject project = Prepared("Folder", "*");
			Run(new ProjectSuggestionController(project, project.ProjectTMController, true));
			var mt = new LingoMTController(project.SourceLanguage);
			mt.AddWrapper(MTProviders.StandIn);
			Run(new ProjectMTController(project, mt));
			// A separate TM in its own database file, disposed when the using block ends.
			using (TranslationMemoryController tm = LocalTmTests.CreateTm(Path.Combine(mFolder, "upload.db"))) {
				IUrl notes = project.TranslatableFiles.Single(u => u.Name == "notes.htm");
				// Only notes.htm is selected. Its 2 translated segments are uploaded.
				var upload = Run(new SelectionUploadController(project, tm, new[] { project.GetSourceUrl(notes) }, "de-de"));
				Assert.Equal(2, upload.UploadedTranslations);
				XliffFile xlf = XliffFile.GetXliff(project.GetTargetUrl(notes), "de-de");
				foreach (TranslationUnit unit in xlf.TranslationUnits) {
					// Each uploaded target is found again at rank 100 or higher when looked up
					// with empty context.
					var found = tm.Suggest("en-us", unit.SourceSegments[0].TokenizedString, TokenizedString.Empty, TokenizedString.Empty, "de-de");
					Assert.Contains(found, f => f.Rank >= 100 && f.TargetSegment.TmxString == unit.Target[0].TokenizedString.TmxString);
				}
				// readme.txt was not selected, so its text is not in this TM.
				Assert.Empty(tm.Suggest("en-us", new TokenizedString("Read me first."), TokenizedString.Empty, TokenizedString.Empty, "de-de"));
			}
		}
		/// <summary>
		/// Directory entries are left out and the names are sorted, so tests can compare paths or
		/// use Single on them.
		/// </summary>
		static string[] Entries(IUrl zip) {
			using (var file = Ionic.Zip.ZipFile.Read(zip.ToFileSystemPath()))
				return file.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName).OrderBy(n => n).ToArray();
		}

		[Fact]
		public void SendForTranslationAsAnXliffBundleWithTmxAndTbx() {
			ProjectModelTests.NewProject(Path.Combine(mFolder, "Other"), "Folder", "*", "de-de"); // another project, its termbase registered
			LingoProject project = Prepared("Folder", "*");
			// The XLIFF bundle is built for de-de only.
			var bundler = Run(new BundleCreatorController(project, project.ProjectTMController, BundleType.XlfBundle, true, true, new StringList { "de-de" }));
			string[] entries = Entries(bundler.GeneratedBundle);
			Assert.Contains(entries, e => e.EndsWith("/readme.txt.xlf"));
			Assert.Contains(entries, e => e.EndsWith("/Docs/notes.htm.xlf"));
			// Creating the bundle also pre-translated readme.txt from the TM, and every file in it
			// is marked SentForTranslation.
			Assert.Equal("Zuerst lesen.", Targets(project, "readme.txt")["Read me first."].TokenizedString.DisplayString);
			Assert.Equal(FileTranslationStatus.SentForTranslation, Status(project, "readme.txt"));
			Assert.Equal(FileTranslationStatus.SentForTranslation, Status(project, "notes.htm"));
			// The resources archive takes the bundle's path, drops ".zip" and adds
			// "_Resources.zip". For example, X.zip becomes X_Resources.zip.
			string[] resources = Entries(new Url(bundler.GeneratedBundle.ToFileSystemPath().Replace(".zip", "") + "_Resources.zip"));
			Assert.Equal(new[] { "Folder.tbx", "Folder.tmx" }, resources); // its own TM and termbase, not the other project's
		}

		[Fact]
		public void SendForTranslationAsALingoBundleWithTmAndTermbaseUnpacksToAProject() {
			ProjectModelTests.NewProject(Path.Combine(mFolder, "Other"), "Folder", "*", "de-de");
			LingoProject project = Prepared("Flare", "Demo.flprj");
			var bundler = Run(new BundleCreatorController(project, project.ProjectTMController, BundleType.LingoBundle, true, true, new StringList { "de-de" }));
			string[] entries = Entries(bundler.GeneratedBundle);
			// A Lingo bundle holds the XLIFF under Target/, the TM database and exactly one
			// termbase.
			Assert.Contains("Target/Content/Topic.htm.xlf", entries);
			Assert.Contains("Flare.db", entries);
			Assert.Equal("Flare.tbx", entries.Single(e => e.EndsWith(".tbx")));
			Assert.Equal(FileTranslationStatus.SentForTranslation, Status(project, "Topic.htm"));
			IUrl unpacked = new Url(Path.Combine(mFolder, "Unpacked") + "/");
			// The package is opened read-only, unpacked into a folder, and released by the using
			// block.
			using (IFilePackage bundle = FileSystem.Shared.OpenReadOnlyPackage(bundler.GeneratedBundle))
				bundle.Unpack(unpacked);
			// The project file is read from the unpacked folder. Its source and target paths
			// resolve inside that folder, not the original project's.
			LingoProject opened = LingoProject.Create(unpacked.AddFile("Flare.liprj"));
			Assert.True(opened.IsLingoBundle);
			IUrl topic = opened.TranslatableFiles.Single(u => u.ToRelative(unpacked).ToString() == "Target/Content/Topic.htm");
			Assert.True(topic.DoesFileExist());
			Assert.Equal(unpacked.AddFile("Source/Content/Topic.htm"), opened.GetSourceUrl(topic));
			Assert.True(opened.GetSourceUrl(topic).DoesFileExist());
		}
		#region Rules the jobs rest on
		[Fact]
		public void MachineTranslationLeavesCompletedFilesAlone() {
			LingoProject project = Prepared("Folder", "*");
			IUrl readme = project.TranslatableFiles.Single(u => u.Name == "readme.txt");
			// A file marked Completed for de-de is left out of machine translation, while the
			// other file still gets translated.
			project.SetTranslationStatus(readme, FileTranslationStatus.Completed, "de-de");
			var mt = new LingoMTController(project.SourceLanguage);
			mt.AddWrapper(MTProviders.StandIn);
			Run(new ProjectMTController(project, mt));
			Assert.True(Targets(project, "readme.txt")["Read me first."].TokenizedString.IsEmpty);
			Assert.Equal("[de-de] Notes", Targets(project, "notes.htm")["Notes"].TokenizedString.DisplayString);
		}

		[Fact]
		public void PreTranslationSkipsSegmentsBelowTheSuggestionThresholdAndFilesSentForTranslation() {
			LingoProject project = Prepared("Folder", "*");
			IUrl notes = project.TranslatableFiles.Single(u => u.Name == "notes.htm");
			project.ProjectTMController.Upload("en-us", "de-de", LocalTmTests.Pair("Notes.", "Notizen."), OverwriteMode.Allow);
			// A file SentForTranslation is skipped by pre-translation even though its "Notes."
			// segment has an exact TM match.
			project.SetTranslationStatus(notes, FileTranslationStatus.SentForTranslation, "de-de");
			// In fuzzy mode at the usual threshold, only the readme.txt segment is filled, so the
			// job replaces exactly 1 segment.
			var job = Run(new ProjectSuggestionController(project, project.ProjectTMController, false));
			Assert.True(Targets(project, "notes.htm")["Notes."].TokenizedString.IsEmpty);
			Assert.Equal(SegmentStatus.SignificantlyTranslated, Targets(project, "readme.txt")["Read me first."].Status); // a context match: 101%
			Assert.Equal(1, job.ReplacedSegmentCount);
		}
		#endregion
	}
}
