/*
 * Runs the project update and maintenance controllers end to end against scratch folders under the
 * temp directory. Each test builds projects with ProjectModelTests.NewProject or writes raw files
 * with Write. It then runs a controller through Run and checks the files on disk, the XLIFF
 * targets and the project's file properties. MakeXliff and Translate prepare the XLIFF that the
 * differ and upgrade jobs read, and Targets flattens the outcome for comparison. xUnit creates a
 * new instance for each test, so each test gets its own GUID folder and no files are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>Part 002's update and maintenance jobs, each run as the host runs a Controller: ExecContext set, then
	/// DoThreadedJob.</summary>
	public class ProjectMaintenanceTests {
		/// <summary>
		/// Unique per test instance; nothing in this class deletes the folder afterwards.
		/// </summary>
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());

		/// <summary>
		/// Returns the controller itself so that tests can read its result properties, such as
		/// SegmentedFiles, DeletedFiles or ChangeCount. The ExecContext has to be in place before
		/// DoThreadedJob runs. The null assertion makes any exception the job recorded in
		/// LastException fail the test.
		/// </summary>
		static T Run<T>(T controller, object argument = null) where T : Controller {
			controller.ExecContext = new ExecContext();
			controller.DoThreadedJob(argument);
			Assert.Null(controller.ExecContext.LastException);
			return controller;
		}

		string Dir(string name) { return Path.Combine(mFolder, name); }

		/// <summary>
		/// Creates the parent folders first, because File.WriteAllText fails when the directory
		/// does not exist.
		/// </summary>
		static void Write(string path, string text) {
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		/// <summary>Makes the target XLIFF of every translatable file, as the project's XLIFF step leaves it.</summary>
		static void MakeXliff(LingoProject project) {
			// Opens each translatable file's XLIFF with an empty target language and saves it.
			// Translate, the differ and the upgrade tests then read these files.
			foreach (IUrl file in project.TranslatableFiles)
				XliffFile.GetXliff(file, project.SourceLanguage, string.Empty, null).Save();
		}

		/// <summary>
		/// Fills target segments in document order across all units: targets[0] goes to the first
		/// segment of the first unit, and so on. Each unit's target is first padded with empty
		/// segments up to its source count, so a two-sentence source gets two slots. ToList forces
		/// this padding before any assignment. Segments beyond targets.Length keep their content
		/// and status, and more targets than segments would index past the list.
		/// </summary>
		static void Translate(IUrl file, string language, params string[] targets) {
			XliffFile xliff = XliffFile.GetXliff(file, language);
			var segments = xliff.TranslationUnits.SelectMany(u => {
				while (u.Target.Count < u.SourceSegments.Count)
					u.Target.Segments.Add(new Segment());
				return u.Target.Segments;
			}).ToList();
			for (int i = 0; i < targets.Length; i++) {
				segments[i].TokenizedString = new TokenizedString(targets[i]);
				segments[i].Status = SegmentStatus.Translated;
			}
			xliff.Save();
		}

		/// <summary>
		/// Lists the content of every target segment in order; a padded segment that was never
		/// filled reads as "".
		/// </summary>
		static string[] Targets(XliffFile xliff) {
			return xliff.TranslationUnits.SelectMany(u => u.Target.Segments).Select(s => s.Content).ToArray();
		}

		#region The jobs
		[Fact]
		public void UpdateFromNewerSource() {
			// The older project has its readme translated as one sentence. The newer project's
			// source readme is then rewritten with a second sentence, so the two versions differ.
			LingoProject older = ProjectModelTests.NewProject(Dir("old"), "Folder", "*", "de-de");
			MakeXliff(older);
			IUrl oldReadme = older.TranslatableFiles.Single(u => u.Name == "readme.txt");
			Translate(oldReadme, "de-de", "Lies mich zuerst.");

			LingoProject newer = ProjectModelTests.NewProject(Dir("new"), "Folder", "*", "de-de");
			Write(Path.Combine(Dir("new"), "Source", "readme.txt"), "Read me first. Then install.");
			IUrl newReadme = newer.SourceFolder.AddFile("readme.txt");

			// The old translation lands on the matching first segment, and the new second sentence
			// gets an empty slot, giving the expected pair of the translation and "".
			var differ = Run(new ProjectDifferController(older, newer));
			XliffFile carried = XliffFile.GetXliff(newReadme, string.Empty);
			Assert.Equal(new[] { "Lies mich zuerst.", "" }, Targets(carried));
			Assert.Equal(XmlDiffStatus.Changed, newer.GetFileDiffStatus(newReadme));
			// notes.htm is the same in both projects, so it must not be marked Changed.
			Assert.NotEqual(XmlDiffStatus.Changed, newer.GetFileDiffStatus(newer.SourceFolder.AddFolder("Docs").AddFile("notes.htm")));
			// A second DoThreadedJob call returns 1 here, and readme.txt is the only file that
			// differs between the two projects.
			Assert.Equal(1, (int)differ.DoThreadedJob(null));

			// After the applier runs, the target holds the new source text and the carried targets
			// sit in its de-de XLIFF. The stored segmentCount becomes 2, one for each sentence of
			// the new text.
			var applier = Run(new ProjectDiffApplierController(newer));
			IUrl target = newer.GetTargetUrl(newReadme);
			Assert.Equal("Read me first. Then install.", File.ReadAllText(target.ToFileSystemPath()));
			Assert.Equal(new[] { "Lies mich zuerst.", "" }, Targets(XliffFile.GetXliff(target, "de-de")));
			Assert.Equal(2, newer.LookupFileProperty(target, "segmentCount", "de-de"));
		}

		[Fact]
		public void UpdateAFileNotYetAddedForEveryLanguage() {
			// In the older project, extra.txt has XLIFF for both languages. The newer project adds
			// it for de-de only, so its fr-fr status starts as null.
			LingoProject older = ProjectModelTests.NewProject(Dir("old"), "Folder", "*", "de-de", "fr-fr");
			Write(Path.Combine(Dir("old"), "Target", "extra.txt"), "Read this too.");
			foreach (string language in older.Languages)
				XliffFile.GetXliff(older.TargetFolder.AddFile("extra.txt"), older.SourceLanguage, language, null).Save();
			LingoProject newer = ProjectModelTests.NewProject(Dir("new"), "Folder", "*", "de-de", "fr-fr");
			Write(Path.Combine(Dir("new"), "Target", "extra.txt"), "Read this too.");
			Write(Path.Combine(Dir("new"), "Source", "extra.txt"), "Read this too. Then install.");
			IUrl target = newer.TargetFolder.AddFile("extra.txt");
			newer.AddFile(null, target, 1, null, "de-de");
			Assert.Null(newer.GetTranslationStatus(target, "fr-fr"));

			// After differ and applier, the target has the new source text and fr-fr now has the
			// status Untranslated.
			Run(new ProjectDifferController(older, newer));
			Run(new ProjectDiffApplierController(newer));
			Assert.Equal("Read this too. Then install.", File.ReadAllText(target.ToFileSystemPath()));
			Assert.Equal(FileTranslationStatus.Untranslated, newer.GetTranslationStatus(target, "fr-fr"));
		}

		/// <summary>
		/// The prefix declaration lets the topics below be parsed with their variable elements.
		/// </summary>
		const string MadCap = "xmlns:MadCap=\"http://www.madcapsoftware.com/Schemas/MadCap.xsd\"";

		[Fact]
		public void SegmentFlareTopicsInPlace() {
			// The topic holds a heading and a two-sentence paragraph, which gives three segments.
			// Only the topic appears in SegmentedFiles; the .flprj and the TOC file are not
			// counted.
			Write(Path.Combine(Dir("flare"), "Demo.flprj"), "<CatapultProject />");
			string topic = Path.Combine(Dir("flare"), "Content", "Topic.htm");
			Write(topic, "<html><body><h1>Saving</h1><p>Click Save. Then close.</p></body></html>");
			Write(Path.Combine(Dir("flare"), "Project", "TOCs", "Main.fltoc"), "<CatapultToc><TocEntry Title=\"Saving\" /></CatapultToc>");

			var segmenter = Run(new ProjectSegmenterController(new Url(Dir("flare") + "/"), "en-us"));
			Assert.Equal(3, segmenter.SegmentedFiles[new Url(topic)]);
			Assert.Single(segmenter.SegmentedFiles);
			var doc = new XmlDocument();
			doc.Load(topic);
			// Segment elements are matched by local-name() because they carry a namespace prefix.
			Assert.Equal(new[] { "Saving", "Click Save.", "Then close." }, doc.SelectNodes("//*[local-name()='segment']").Cast<XmlNode>().Select(n => n.InnerText).ToArray());
		}

		[Fact]
		public void ReplaceFlareVariablesAndRemoveTheSets() {
			// The target file's Variables define both values, and the variable set defines Product
			// differently. The topic's expected text shows that the target's definitions win. The
			// variable elements are replaced by text, and the [%=...%] placeholder is filled
			// inside the TOC attribute. The set file is deleted and reported in DeletedFiles, and
			// the Variables block is removed from the target.
			Write(Path.Combine(Dir("flare"), "Demo.flprj"), "<CatapultProject />");
			string topic = Path.Combine(Dir("flare"), "Content", "Topic.htm"), toc = Path.Combine(Dir("flare"), "Project", "TOCs", "Main.fltoc");
			string set = Path.Combine(Dir("flare"), "Project", "VariableSets", "General.flvar"), target = Path.Combine(Dir("flare"), "Project", "Targets", "Web.fltar");
			Write(topic, "<html " + MadCap + "><body><p>Welcome to <MadCap:variable name=\"General.Product\" /> <MadCap:variable name=\"General.Version\" />.</p></body></html>");
			Write(toc, "<CatapultToc><TocEntry Title=\"[%=General.Product%] help\" /></CatapultToc>");
			Write(set, "<CatapultVariableSet><Variable Name=\"Product\">Lingo</Variable></CatapultVariableSet>");
			Write(target, "<CatapultTarget Type=\"WebHelp\"><Variables><Variable Name=\"General.Product\">Lingo Web</Variable><Variable Name=\"General.Version\">8.6</Variable></Variables></CatapultTarget>");

			var replacer = Run(new VariableReplacementController(new Url(target), new Url(Dir("flare") + "/")));
			var doc = new XmlDocument();
			doc.Load(topic);
			Assert.Equal("Welcome to Lingo Web 8.6.", doc.SelectSingleNode("//p").InnerText);
			Assert.Empty(doc.SelectNodes("//*[local-name()='variable']"));
			Assert.Contains("Title=\"Lingo Web help\"", File.ReadAllText(toc));
			Assert.False(File.Exists(set));
			Assert.Equal(new[] { set }, replacer.DeletedFiles.Select(u => u.ToFileSystemPath()).ToArray());
			Assert.DoesNotContain("Variables", File.ReadAllText(target));
		}

		[Fact]
		public void ReplaceFlareVariablesWithTheirTextAndSkipAFileThatDoesNotLoad() {
			Write(Path.Combine(Dir("flare"), "Demo.flprj"), "<CatapultProject />");
			string broken = Path.Combine(Dir("flare"), "Content", "Draft.htm");
			string toc = Path.Combine(Dir("flare"), "Project", "TOCs", "Main.fltoc"), target = Path.Combine(Dir("flare"), "Project", "Targets", "Web.fltar");
			// Draft.htm is not well-formed because its p element is never closed; it must stay
			// byte for byte the same while the job still ends without LastException.
			Write(broken, "<html><body><p>Draft</body></html>");
			Write(toc, "<CatapultToc><TocEntry Title=\"[%=General.Company%] at [%=General.Price%]\" /><TocEntry Title=\"[%=General.Edition%]\" /></CatapultToc>");
			// The ampersand is escaped in the definition, and XmlDocument reads the attribute back
			// with a plain &. General.Edition has no definition, so its placeholder stays as
			// written.
			Write(target, "<CatapultTarget Type=\"WebHelp\"><Variables><Variable Name=\"General.Company\">Smith &amp; Sons</Variable><Variable Name=\"General.Price\">$20</Variable></Variables></CatapultTarget>");

			Run(new VariableReplacementController(new Url(target), new Url(Dir("flare") + "/")));
			var doc = new XmlDocument();
			doc.Load(toc);
			Assert.Equal(new[] { "Smith & Sons at $20", "[%=General.Edition%]" }, doc.SelectNodes("//TocEntry/@Title").Cast<XmlNode>().Select(a => a.Value).ToArray());
			Assert.Equal("<html><body><p>Draft</body></html>", File.ReadAllText(broken));
		}

		[Fact]
		public void ReadAndWriteFlareFileTags() {
			// A fresh topic has no tags, so the first scan returns an empty TaggedFiles. After the
			// updater writes two tags, scanning every translatable file finds only the topic, with
			// its tags in the order given.
			var project = (CatapultLingoProject)ProjectModelTests.NewProject(mFolder, "Flare", "Demo.flprj", "de-de");
			IUrl topic = project.TranslatableFiles.Single(u => u.Name == "Topic.htm");
			Assert.Empty(Run(new FileTagScannerController(new[] { topic })).TaggedFiles);

			var tags = new Dictionary<IUrl, StringList> { { topic, new StringList { "Status.Draft", "Owner.Docs" } } };
			Run(new FileTagUpdaterController(project, tags));
			var scanner = Run(new FileTagScannerController(project.TranslatableFiles));
			Assert.Equal(new[] { "Status.Draft", "Owner.Docs" }, scanner.TaggedFiles.Single().Value.ToArray());
			Assert.Equal(topic, scanner.TaggedFiles.Single().Key);
		}

		[Fact]
		public void WriteTranslatedKeywordsAndConceptsThenResetThem() {
			LingoProject made = ProjectModelTests.NewProject(mFolder, "Flare", "Demo.flprj", "de-de");
			// The keyword link file and search filter set go into both Source/ and Target/. The
			// links file's XLIFF is then created so that a .skl skeleton exists for the job to
			// rewrite.
			foreach (string side in new[] { "Source", "Target" }) {
				Write(Path.Combine(mFolder, side, "Project", "Advanced", "Links.flixl"), "<IndexLinks><IndexLink Term=\"save\" /></IndexLinks>");
				Write(Path.Combine(mFolder, side, "Project", "Search.flsfs"), "<SearchFilterSet><Filter Concepts=\"Files;Other\" /></SearchFilterSet>");
			}
			IUrl links = new Url(Path.Combine(mFolder, "Target", "Project", "Advanced", "Links.flixl"));
			XliffFile.GetXliff(links, "en-us", string.Empty, null).Save();
			string topic = Path.Combine(mFolder, "Target", "Content", "Topic.htm"), skeleton = links.ToFileSystemPath() + ".skl";
			string search = Path.Combine(mFolder, "Target", "Project", "Search.flsfs");

			// A new project object is created from the saved .liprj so that it sees the files
			// written above. Then the index and concept caches are built, one keyword and one
			// concept translated, and both maps saved.
			LingoProject project = LingoProject.Create(made.SourceUrl);
			project.UpdateIndexCache(null);
			project.UpdateAlinkCache(null);
			project.IndexMap.SetTranslation("save", "speichern");
			project.ConceptMap.SetTranslation("Files", "Dateien");
			project.IndexMap.Save();
			project.ConceptMap.Save();

			var update = Run(new UpdateKeywordsConceptsController(project, "de-de"));
			// The count of 4 matches the four places asserted below: the topic keyword, the topic
			// concept, the skeleton term and the search filter concept. In "save;files:saving"
			// only the translated term "save" changes.
			Assert.Equal(4, update.ChangeCount);
			Assert.Contains("term=\"speichern;files:saving\"", File.ReadAllText(topic));
			Assert.Contains("<MadCap:concept term=\"Dateien\"", File.ReadAllText(topic));
			Assert.Contains("Term=\"speichern\"", File.ReadAllText(skeleton));
			Assert.Contains("Concepts=\"Dateien;Other\"", File.ReadAllText(search));

			// ExecContext is set by hand because Reset is called directly, not through Run. Reset
			// runs on a freshly loaded project, restores the same four places to their source
			// values, and also reports 4.
			var reset = new UpdateKeywordsConceptsController(LingoProject.Create(made.SourceUrl), "de-de") { ExecContext = new ExecContext() };
			Assert.Equal(4, reset.Reset());
			Assert.Contains("term=\"save;files:saving\"", File.ReadAllText(topic));
			Assert.Contains("<MadCap:concept term=\"Files\"", File.ReadAllText(topic));
			Assert.Contains("Term=\"save\"", File.ReadAllText(skeleton));
			Assert.Contains("Concepts=\"Files;Other\"", File.ReadAllText(search));
		}

		/// <summary>A marker of several terms: only the translated term changes, also where it is part of another.</summary>
		[Theory]
		[InlineData("printing:setup", "printing:setup", "Drucken:Einrichtung", "Drucken:Einrichtung")]
		[InlineData("printing:setup;printing", "printing", "Drucken", "printing:setup;Drucken")]
		public void WriteTranslatedKeywordsIntoFrameMarkers(string marker, string term, string translation, string written) {
			// The sample marker `printing:setup' is replaced in both Source and Target by the
			// case's marker text. In the first case the whole compound term is translated. In the
			// second only the standalone term "printing" is translated, so printing:setup stays as
			// written even though it begins with that term.
			LingoProject made = ProjectModelTests.NewProject(mFolder, "Frame", "Guide.mif", "de-de");
			IUrl chapter = made.TargetFolder.AddFile("Chapter.mif");
			foreach (string side in new[] { "Source", "Target" })
				File.WriteAllText(Path.Combine(mFolder, side, "Chapter.mif"), File.ReadAllText(Path.Combine(mFolder, side, "Chapter.mif")).Replace("`printing:setup'", "`" + marker + "'"));
			XliffFile.GetXliff(chapter, "en-us", string.Empty, null).Save();
			LingoProject project = LingoProject.Create(made.SourceUrl);
			project.UpdateIndexCache(null);
			project.IndexMap.SetTranslation(term, translation);
			project.IndexMap.Save();

			var update = Run(new UpdateKeywordsConceptsController(project, "de-de"));
			Assert.True(update.ChangeCount > 0);
			// The result is checked in the chapter's skeleton as an MText entry.
			Assert.Contains("<MText `" + written + "'>", File.ReadAllText(chapter.ToFileSystemPath() + ".skl"));
		}

		[Fact]
		public void UpgradeAnOlderProjectAndItsXliff() {
			LingoProject made = ProjectModelTests.NewProject(mFolder, "Files", "guide.xml", "de-de");
			string liprj = made.SourceUrl.ToFileSystemPath(), target = Dir("Target");
			// The project's version is lowered from 6 to 4 so that it needs the format upgrade.
			File.WriteAllText(liprj, File.ReadAllText(liprj).Replace("FileFormatVersion=\"6\"", "FileFormatVersion=\"4\""));
			// Format 4: targets translated in place (XML with segment tags), XLIFF without a namespace, extra files in Data/.
			Write(Path.Combine(target, "guide.xml"), "<guide xml:lang=\"de-de\" xmlns:TorbeTra=\"" + XmlDocumentWrapper.TorbeTraURI + "\"><para><TorbeTra:segment>Öffnen Sie die Anleitung.</TorbeTra:segment></para></guide>");
			Write(Path.Combine(target, "readme.txt"), "Lies mich zuerst.");
			string oldXliff = Path.Combine(target, "readme.txt.xlf");
			XliffFile.GetXliff(new Url(Path.Combine(target, "readme.txt")), "en-us", string.Empty, null).Save();
			// Removing the namespace declaration makes the readme XLIFF look like format 4 XLIFF.
			File.WriteAllText(oldXliff, File.ReadAllText(oldXliff).Replace(" xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"", string.Empty));
			Write(Dir("Data/notes.txt"), "Notizen.");

			LingoProject project = LingoProject.Create(made.SourceUrl);
			Assert.True(project.NeedsFormatUpdate);
			ProjectJobTests.Run(new ProjectFormatUpgradeController(project, project.ProjectTMController));

			// The upgrade writes version 6, clears NeedsFormatUpdate and strips the segment tags
			// from guide.xml. It moves Data/notes.txt into Target/ and removes Data/.
			Assert.Contains("FileFormatVersion=\"6\"", File.ReadAllText(liprj));
			Assert.False(LingoProject.Create(made.SourceUrl).NeedsFormatUpdate);
			Assert.DoesNotContain("segment", File.ReadAllText(Path.Combine(target, "guide.xml")));
			Assert.True(File.Exists(Path.Combine(target, "notes.txt")) && !Directory.Exists(Dir("Data")));
			// Each entry is a file, its expected source segment and its expected target. Both
			// XLIFF files must get the namespace and a skeleton. The guide's translation,
			// recovered from its in-place segment, is expected as MatchExcellent, and the readme's
			// target as Untranslated.
			foreach (var pair in new[] { new[] { "guide.xml", "Open the guide.", "Öffnen Sie die Anleitung." }, new[] { "readme.txt", "Read me first.", "Lies mich zuerst." } }) {
				XliffFile xliff = XliffFile.GetXliff(new Url(Path.Combine(target, pair[0])), "de-de");
				Assert.Contains("xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"", File.ReadAllText(xliff.SourceUrl.ToFileSystemPath()));
				Assert.Equal(new[] { pair[1] }, xliff.TranslationUnits.SelectMany(u => u.SourceSegments.Segments).Select(s => s.Content).ToArray());
				Assert.Equal(new[] { pair[2] }, Targets(xliff));
				Assert.True(xliff.Skeleton.DoesFileExist());
				Assert.Equal(pair[0] == "guide.xml" ? SegmentStatus.MatchExcellent : SegmentStatus.Untranslated, xliff.TranslationUnits.Single().Target[0].Status);
			}
		}
		#endregion

		#region Rules the jobs rest on
		/// <summary>
		/// Unlike format 4, XLIFF without the namespace in a version 5 or 6 project keeps its
		/// translation and Translated status. The upgrade still adds the namespace and writes
		/// version 6.
		/// </summary>
		[Theory]
		[InlineData(5)]
		[InlineData(6)]
		public void UpgradeLeavesXliffOfFormat5OnAsItIs(int version) {
			LingoProject made = ProjectModelTests.NewProject(mFolder, "Files", "guide.xml", "de-de");
			string liprj = made.SourceUrl.ToFileSystemPath();
			MakeXliff(made);
			IUrl readme = made.TranslatableFiles.Single(u => u.Name == "readme.txt");
			Translate(readme, "de-de", "Lies mich zuerst.");
			string xliff = XliffFile.GetXliffUrl(readme, string.Empty, true).ToFileSystemPath();
			File.WriteAllText(xliff, File.ReadAllText(xliff).Replace(" xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"", string.Empty));
			File.WriteAllText(liprj, File.ReadAllText(liprj).Replace("FileFormatVersion=\"6\"", "FileFormatVersion=\"" + version + "\""));

			LingoProject project = LingoProject.Create(made.SourceUrl);
			ProjectJobTests.Run(new ProjectFormatUpgradeController(project, project.ProjectTMController));
			Assert.Contains("FileFormatVersion=\"6\"", File.ReadAllText(liprj));
			Assert.Contains("xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"", File.ReadAllText(xliff));
			Segment target = XliffFile.GetXliff(readme, "de-de").TranslationUnits.Single().Target.Segments.Single();
			Assert.Equal("Lies mich zuerst.", target.Content);
			Assert.Equal(SegmentStatus.Translated, target.Status);
		}

		[Fact]
		public void AnUnchangedFileIsNoChangeTranslatedOrNot() {
			LingoProject older = ProjectModelTests.NewProject(Dir("old"), "Files", "readme.txt", "de-de");
			MakeXliff(older);
			Translate(older.TranslatableFiles.Single(u => u.Name == "readme.txt"), "de-de", "Lies mich zuerst.");
			LingoProject newer = ProjectModelTests.NewProject(Dir("new"), "Files", "readme.txt", "de-de");
			Write(Path.Combine(Dir("new"), "Source", "guide.xml"), "<guide xml:lang=\"en-gb\"><para>Open the new guide.</para></guide>");

			Assert.Equal(1, (int)Run(new ProjectDifferController(older, newer)).DoThreadedJob(null));
			IUrl readme = newer.SourceFolder.AddFile("readme.txt");
			Assert.NotEqual(XmlDiffStatus.Changed, newer.GetFileDiffStatus(readme));
			Assert.Equal(XmlDiffStatus.Changed, newer.GetFileDiffStatus(newer.SourceFolder.AddFile("guide.xml")));
			Assert.Equal(new[] { "Lies mich zuerst." }, Targets(XliffFile.GetXliff(readme, string.Empty)));
		}

		[Fact]
		public void ResegmentingUnwrapsEmptySegmentsAndCountsAgain() {
			string topic = Path.Combine(Dir("flare"), "Content", "Topic.htm");
			Write(topic, "<html xmlns:TorbeTra=\"" + XmlDocumentWrapper.TorbeTraURI + "\"><body><p><TorbeTra:segment> </TorbeTra:segment>Hello. Bye.</p></body></html>");
			var segmenter = Run(new ProjectSegmenterController(new Url(Dir("flare") + "/"), "en-us"));
			Assert.Equal(2, segmenter.SegmentedFiles[new Url(topic)]);
			var doc = new XmlDocument();
			doc.Load(topic);
			Assert.Equal(new[] { "Hello.", "Bye." }, doc.SelectNodes("//*[local-name()='segment']").Cast<XmlNode>().Select(n => n.InnerText.Trim()).ToArray());
		}
		#endregion
	}
}
