using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoProjectKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>Export of a translated project to its original format (ExportProjectController).</summary>
	public class ProjectExportTests {
		/// <summary>
		/// xUnit builds a new instance of the class for each test, so every test gets its own GUID
		/// folder and never sees another test's output.
		/// </summary>
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());

		/// <summary>
		/// A project of each source type, translated by the stand-in MT provider, exported to <paramref name="to"/> (a
		/// folder, or the package file for a Flare package) and zipped. The exported <paramref name="file"/> (where the
		/// type's export code writes it; an archive's <paramref name="entry"/>) holds the translated text. A project type
		/// whose export names its main file after the export target (Frame, Mimic) gives "Out.mif", "Out.miprj".
		/// </summary>
		[Theory]
		[InlineData("Flare", "Demo.flprj", "Out/", "Out/Out/Content/Topic.htm", null)]
		[InlineData("Folder", "*", "Out/", "Out/Out/Docs/notes.htm", null)]
		[InlineData("Files", "readme.txt", "Out/", "Out/Out/readme.txt", null)]
		[InlineData("Dita", "guide.ditamap", "Out/", "Out/install.dita", null)]
		[InlineData("InDesign", "Story.idml", "Out/", "Out/Story.idml", "Stories/Story_u1.xml")]
		[InlineData("Mimic", "Demo.miprj", "Out/", "Out/Out/Start.mimov", null)]
		[InlineData("Frame", "Guide.mif", "Out/", "Out/Out/Chapter.mif", null)]
		[InlineData("DocToHelp", "Manual.d2h", "Out/", "Out/Out/Target/Intro.htm", null)]
		[InlineData("Mcapp", "App.mcapp", "Out/", "Out/Resources/Strings/Strings.mcstrings", null)]
		[InlineData("Flare", "Demo.flprjzip", "Out/Demo.flprjzip", "Out/Demo.flprjzip", "Content/Topic.htm")]
		public void ExportATranslatedProjectWarnsInTrialAndZips(string kind, string main, string to, string file, string entry) {
			LingoProject project = Translated(kind, main);
			// Clears the reports left by the translation steps, so the trial-mode assertion below
			// can only pass on a report made by the export itself.
			UserAssistent.ClearReports();

			// The third argument is true only here. This is the test that expects Out.zip to exist
			// afterwards.
			ProjectJobTests.Run(new ExportProjectController(project, new Url(Path.Combine(mFolder, to)), true, "de-de"));
			Assert.True(GlobalVariables.InTrial);
			Assert.Contains(UserAssistent.Reports, r => r.Caption == "Trial Mode" && r.Message.Contains("trial mode"));
			string exported = Path.Combine(mFolder, file);
			// On failure, the message lists every file under Out, so a wrong expected path shows
			// where the export actually wrote.
			Assert.True(File.Exists(exported), string.Join("\n", Directory.GetFiles(Path.Combine(mFolder, "Out"), "*", SearchOption.AllDirectories)));
			// The "[de-de] " prefix is what MTProviders.StandIn puts before each translation. For
			// an archive, the text is read from the named entry inside it.
			Assert.Contains("[de-de] ", entry == null ? File.ReadAllText(exported) : Read(exported, entry));
			// Either place is accepted: the zip may be written beside the Out folder or inside it.
			Assert.True(File.Exists(Path.Combine(mFolder, "Out.zip")) || File.Exists(Path.Combine(mFolder, "Out", "Out.zip")));
		}

		/// <summary>A Flare project's TOC title (machine translated) and a keyword translated in the keyword map (written
		/// into the topic's XLIFF) reach the exported TOC and topic.</summary>
		[Fact]
		public void ExportWritesTocTitlesAndTranslatedKeywords() {
			LingoProject project = Translated("Flare", "Demo.flprj");
			// Fills the keyword map from the project before it is read. Without this, IndexMap has
			// no entries to translate.
			project.UpdateIndexCache(null);
			project.IndexMap.SetTranslation("save", "speichern");
			project.IndexMap.Save();
			// Writes the map's translations into the topic's XLIFF. Export reads that XLIFF, not
			// the map.
			ProjectJobTests.Run(new UpdateKeywordsConceptsController(project, "de-de"));

			ProjectJobTests.Run(new ExportProjectController(project, new Url(Path.Combine(mFolder, "Out/")), false, "de-de"));
			// Only "save" has a translation in the map, so the other keywords of the term keep
			// their source text.
			Assert.Contains("term=\"speichern;files:saving\"", File.ReadAllText(Path.Combine(mFolder, "Out/Out/Content/Topic.htm")));
			Assert.Contains("Title=\"[de-de] Saving files\"", File.ReadAllText(Path.Combine(mFolder, "Out/Out/Project/TOCs/Main.fltoc")));
		}

		/// <summary>A graphic that a FrameMaker book links, which has no XLIFF, is copied beside the exported book.</summary>
		[Fact]
		public void ExportCopiesAGraphicTheBookLinks() {
			LingoProject project = Translated("Frame", "Guide.mif");
			IUrl book = project.TargetFolder.AddFile("Guide.mif");
			File.WriteAllBytes(project.TargetFolder.AddFile("logo.png").ToFileSystemPath(), new byte[] { 137, 80, 78, 71 });
			// Adds a line to the book that links logo.png, after the XLIFF was first made.
			File.AppendAllText(book.ToFileSystemPath(), "<ImportObject <ImportObFileDI `<c\\>logo.png'>>\n");
			// Saves the book's XLIFF again after the edit, before the export reads it.
			TELTATRO.XliffKit.XliffFile.GetXliff(book, project.SourceLanguage, "de-de", null).Save();

			ProjectJobTests.Run(new ExportProjectController(project, new Url(Path.Combine(mFolder, "Out/")), false, "de-de"));
			// logo.png has no XLIFF, so it can only reach the export through the book's link.
			Assert.True(File.Exists(Path.Combine(mFolder, "Out/Out/logo.png")));
		}

		/// <summary>A project of the kind with its XLIFF made and translated by the stand-in MT provider.</summary>
		LingoProject Translated(string kind, string main) {
			LingoProject project = ProjectModelTests.NewProject(mFolder, kind, main, "de-de");
			ProjectJobTests.Run(new XliffGeneratorController(project.TargetFolder, project.SourceLanguage, project.Languages, null));
			var mt = new TELTATRO.LingoMachineTranslationKit.LingoMTController(project.SourceLanguage);
			mt.AddWrapper(TELTATRO.LingoMachineTranslationKit.MTProviders.StandIn);
			ProjectJobTests.Run(new ProjectMTController(project, mt));
			return project;
		}

		/// <summary>
		/// Single throws on zero or on several matching entries. TrimStart lets an entry stored
		/// with a leading slash still match.
		/// </summary>
		static string Read(string zip, string entry) {
			using (ZipFile file = ZipFile.Read(zip))
			using (var reader = new StreamReader(file.Entries.Single(e => e.FileName.TrimStart('/') == entry).OpenReader()))
				return reader.ReadToEnd();
		}
	}
}
