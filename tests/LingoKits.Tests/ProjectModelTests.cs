/*
 * Builds real projects from fixture folders and checks that the project model saves, reopens and
 * upgrades them. NewProject is the shared builder, also used by ProjectMaintenanceTests. It stages
 * Source/ and Target/, writes and reloads a minimal .liprj, attaches a TM and a termbase,
 * registers the target files for each language and saves. Tests reopen projects with
 * LingoProject.Create and compare type, languages, files, connections and per-file properties. The
 * termbase provider list in Registry.SharedTorbeTra is process-wide state: NewProject adds to its
 * front, and one test clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Ionic.Zip;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>Part 002's project model: make, save and reopen projects of each source type.</summary>
	public class ProjectModelTests {
		/// <summary>
		/// Holds one fixture subfolder per kind, next to the test assembly's output.
		/// </summary>
		static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Projects");
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());

		/// <summary>
		/// Makes a project as the host does. Its copy step puts the source into Source/ and Target/ of the project folder
		/// (an archive is copied, and unpacked into Target/: an IDML file into Target/name/ beside its copy, a package with
		/// a manifest); LingoProject.Create on the source gives the project's type; the project file names the source and
		/// the languages; the project's TM and termbase are added (the termbase registered); the target files are added with
		/// their segment counts; SaveAs writes the .liprj.
		/// </summary>
		internal static LingoProject NewProject(string folder, string kind, string main, params string[] languages) {
			string source = Path.Combine(folder, "Source"), target = Path.Combine(folder, "Target");
			// Archive sources are built on the fly by zipping a fixture folder. The "zip" suffix
			// check also matches names such as Demo.flprjzip.
			if (main.EndsWith("zip") || main.EndsWith("idml")) {
				// CopyIDML: the IDML file copied and unpacked beside it into a folder of its name; CopyPackage: the package
				// unpacked into Target/ and a manifest of its files written there
				bool idml = main.EndsWith("idml");
				// For IDML, for example Story.idml, the fixture goes to Target/Story/; for a
				// package it goes straight into Target/.
				string unpacked = idml ? Path.Combine(target, Path.GetFileNameWithoutExtension(main)) : target;
				Copy(Path.Combine(DataFolder, kind), unpacked);
				Directory.CreateDirectory(source);
				// The zip is made from the unpacked folder and saved as the main file in Source/.
				using (var zip = new ZipFile()) {
					zip.AddDirectory(unpacked);
					zip.Save(Path.Combine(source, main));
				}
				if (idml)
					File.Copy(Path.Combine(source, main), Path.Combine(target, main));
				else
					XmlDocumentWrapper.SaveUrlList(new UrlList(Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => new Url(f.Substring(target.Length + 1)))),
						new Url(Path.Combine(target, "Manifest.limanifest")));
			} else {
				// For non-archive sources the same fixture fills both sides, so each target file
				// starts as a copy of its source.
				Copy(Path.Combine(DataFolder, kind), source);
				Copy(Path.Combine(DataFolder, kind), target);
			}
			IUrl sourceMain = new Url(Path.Combine(source, main)), targetMain = new Url(Path.Combine(target, main));
			IUrl liprj = new Url(Path.Combine(folder, kind + ".liprj"));

			// Create picks the project subclass from the main source file. The instance is then
			// pointed at the .liprj and given the version, the source language and the target
			// languages joined with ";".
			LingoProject project = LingoProject.Create(sourceMain);
			project.SourceUrl = liprj;
			project.SetAttribute("FileFormatVersion", LingoProject.CurrentFileFormatVersion);
			project.SetAttribute("SourceLanguage", "en-us");
			project.SetAttribute("TargetLanguage", string.Join(";", languages));
			XmlNode file = project.Root.AddChild("ProjectFile");
			// The paths are stored relative to the project folder, as in "Source/guide.xml".
			file.SetAttribute("Source", liprj.ToFolder(), sourceMain);
			file.SetAttribute("Target", liprj.ToFolder(), targetMain);
			// Saving and then loading makes the remaining steps work on the project as parsed from
			// the written file.
			XmlDocumentWrapper.Save(project.Document, liprj);
			project.Load(liprj);

			string tm = Path.Combine(folder, kind + ".db");
			// The TM database is created and disposed so that the file exists and is closed before
			// the project connects to it.
			LocalTmTests.CreateTm(tm).Dispose();
			project.ProjectTMController.TMConnections.Add(new LingoTranslationMemoryConnectionLite(new Url(tm), false));
			Termbase termbase = ((TermbaseManager)project.ProjectTermbaseController).AddTermbaseWithName(Path.Combine(folder, kind + ".tbx"));
			// The new termbase is put at the front of the provider list. That list outlives this
			// call, and MakeSaveAndReopenEachSourceType resets it.
			StringList termbases = Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TermbaseProvidersKey);
			termbases.Insert(0, termbase.SourceUrl.ToString());
			Registry.SharedTorbeTra.SetProtectedList(GlobalVariables.TermbaseProvidersKey, termbases);

			// Only target files that CanCreateFrom accepts are added, each with a segment count of
			// 1, once for every language. Failures show up in ExecContext.LastException, which the
			// next line checks.
			var files = Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => (IUrl)new Url(f)).Where(LingoProject.CanCreateFrom).ToList();
			foreach (string language in languages)
				project.AddFiles(new Url(source + "/"), files.Select(u => new KeyValuePair<IUrl, int>(u, 1)), null, language);
			Assert.Null(project.ExecContext.LastException);
			project.SetBasisInformation(new[] { sourceMain });
			project.SaveAs(liprj);
			return project;
		}

		/// <summary>
		/// Builds each relative path by cutting the from folder and its separator off the full
		/// path. Existing files are overwritten.
		/// </summary>
		static void Copy(string from, string to) {
			foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
				string copy = Path.Combine(to, file.Substring(from.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy, true);
			}
		}

		/// <summary>
		/// Distinct, sorted strings, so that comparisons ignore order and duplicates.
		/// </summary>
		static string[] Names(IEnumerable<IUrl> urls) {
			return urls.Select(u => u.ToString()).Distinct().OrderBy(s => s).ToArray();
		}

		[Theory]
		[InlineData("Flare", "Demo.flprj", typeof(CatapultLingoProject))]
		[InlineData("Flare", "Demo.flprjzip", typeof(PackageLingoProject))]
		[InlineData("DocToHelp", "Manual.d2h", typeof(DocToHelpLingoProject))]
		[InlineData("Frame", "Guide.mif", typeof(FrameLingoProject))]
		[InlineData("Dita", "guide.ditamap", typeof(DitaLingoProject))]
		[InlineData("InDesign", "Story.idml", typeof(InDesignLingoProject))]
		[InlineData("Mimic", "Demo.miprj", typeof(MimicLingoProject))]
		[InlineData("Mcapp", "App.mcapp", typeof(McappLingoProject))]
		[InlineData("Folder", "*", typeof(FolderLingoProject))]
		[InlineData("Files", "readme.txt", typeof(QuantizedLingoProject))]
		public void MakeSaveAndReopenEachSourceType(string kind, string main, Type type) {
			// Each row gives the fixture kind, the main file and the subclass that Create must
			// return both when building and when reopening.
			LingoProject made = NewProject(mFolder, kind, main, "de-de");
			Assert.IsType(type, made);
			Assert.NotEmpty(made.TranslatableFiles);

			// Clearing the provider list means the reopened project has to find its termbase again
			// from what the .liprj stores.
			Registry.SharedTorbeTra.SetProtectedList(GlobalVariables.TermbaseProvidersKey, new StringList()); // a fresh process
			LingoProject opened = LingoProject.Create(made.SourceUrl);
			Assert.IsType(type, opened);
			Assert.Equal(new[] { "de-de" }, opened.Languages.ToArray());
			Assert.Equal(Names(made.TranslatableFiles), Names(opened.TranslatableFiles));
			Assert.Equal(Names(made.TargetProjectFiles), Names(opened.TargetProjectFiles));
			Assert.Equal(Path.Combine(mFolder, kind + ".db"), ((TranslationMemoryConnection)opened.ProjectTMController.TMConnections.Single()).ConnectionUrl.ToFileSystemPath());
			Assert.Equal(Path.Combine(mFolder, kind + ".tbx"), opened.ProjectTermbaseController.Termbases.Single(t => t.IsActive).SourceUrl.ToFileSystemPath());
			Assert.Null(opened.SavedException);
		}

		/// <summary>A project file of two files, the second naming no target: its target is its place in Target/.</summary>
		[Fact]
		public void AProjectFileWithoutTargetMapsIntoTheTargetFolder() {
			LingoProject made = NewProject(mFolder, "Files", "readme.txt", "de-de");
			string liprj = made.SourceUrl.ToFileSystemPath();
			// The ProjectFile entry is appended to the saved .liprj without a Target attribute.
			File.WriteAllText(liprj, File.ReadAllText(liprj).Replace("</LingoProject>", "<ProjectFile Source=\"Source/guide.xml\" /></LingoProject>"));
			LingoProject opened = LingoProject.Create(made.SourceUrl);
			Assert.Equal(Path.Combine(mFolder, "Target", "guide.xml"), opened.GetTargetUrl(new Url(Path.Combine(mFolder, "Source", "guide.xml"))).ToFileSystemPath());
		}

		[Theory]
		[InlineData("de-de")]
		[InlineData("de-de", "fr-fr")]
		public void FilePropertiesAndStatusSurviveSaveAndReopen(params string[] languages) {
			LingoProject project = NewProject(mFolder, "Folder", "*", languages);
			IUrl file = project.TranslatableFiles.First(u => u.Name == "readme.txt");
			string last = languages.Last();
			Assert.Equal(FileTranslationStatus.Untranslated, project.GetTranslationStatus(file, last));
			// Properties are set only for the last language and are checked on the live object and
			// on a reopened copy. The strings "completed" and "Changed" read back as
			// FileTranslationStatus.Completed and XmlDiffStatus.Changed. With two languages, the
			// first language must still read Untranslated, which shows that the properties are
			// kept per language.
			Assert.True(project.SetFileProperty(file, "title", "Read me", last));
			Assert.True(project.SetFileProperty(file, "translationStatus", "completed", last));
			Assert.True(project.SetFileProperty(file, "segmentCount", 7, last));
			Assert.True(project.SetFileProperty(file, "diffStatus", "Changed", last));
			project.Save();

			foreach (LingoProject p in new[] { project, LingoProject.Create(project.SourceUrl) }) {
				IUrl f = p.TranslatableFiles.First(u => u.Name == "readme.txt");
				Assert.Equal(languages, p.Languages.ToArray());
				Assert.Equal("Read me", p.LookupFileProperty(f, "title", last));
				Assert.Equal(FileTranslationStatus.Completed, p.LookupFileProperty(f, "translationStatus", last));
				Assert.Equal(7, p.LookupFileProperty(f, "segmentCount", last));
				Assert.Equal(XmlDiffStatus.Changed, p.GetFileDiffStatus(f));
				if (languages.Length > 1)
					Assert.Equal(FileTranslationStatus.Untranslated, p.GetTranslationStatus(f, languages[0]));
			}
		}

		[Theory]
		[InlineData("Flare", "Demo.flprj")]
		[InlineData("Folder", "*")]
		public void KeywordAndConceptMaps(string kind, string main) {
			LingoProject project = NewProject(mFolder, kind, main, "de-de");
			project.UpdateIndexCache(null);
			project.UpdateAlinkCache(null);
			// The .flprj fixture yields three keywords and the concept Files; the folder fixture
			// yields one keyword and the concept Reading. The first sorted keyword's translation
			// must survive save and reopen.
			string[] keywords = kind == "Flare" ? new[] { "files", "save", "saving" } : new[] { "notes" };
			string concept = kind == "Flare" ? "Files" : "Reading";
			Assert.Equal(keywords, project.IndexMap.Entries.Select(e => e.SourceValue).OrderBy(k => k).ToArray());
			Assert.Equal(new[] { concept }, project.ConceptMap.Entries.Select(e => e.SourceValue).ToArray());

			project.IndexMap.SetTranslation(keywords[0], "Übersetzt");
			project.IndexMap.Save();
			LingoProject opened = LingoProject.Create(project.SourceUrl);
			Assert.Equal("Übersetzt", opened.IndexMap.Entries.Single(e => e.SourceValue == keywords[0]).NewTargetValue);
			Assert.True(opened.ConceptMap.ContainsKey(concept));
		}

		[Fact]
		public void ANewFileLoadsGivenXml() {
			var file = new LingoFile();
			file.LoadXml("<StringMap><Entry /></StringMap>");
			Assert.Equal("<StringMap><Entry /></StringMap>", file.Root.OuterXml);
		}

		[Fact]
		public void AddAndRemoveTargetLanguage() {
			LingoProject project = NewProject(mFolder, "Folder", "*", "de-de");
			foreach (IUrl file in project.TranslatableFiles)
				XliffFile.GetXliff(file, project.SourceLanguage, string.Empty, null).Save();
			IUrl readme = project.TranslatableFiles.Single(u => u.Name == "readme.txt");
			project.SetTranslationStatus(readme, FileTranslationStatus.InProgress, "de-de");

			// Adding fr-fr keeps the de-de XLIFF and the InProgress status. The new fr-fr XLIFF
			// reports fr-fr, and its status starts as Untranslated. The assertion message lists
			// every .xlf file to help diagnose a missing one.
			project.AddRemoveLanguagePairs(new StringList { "de-de", "fr-fr" }, new ExecContext());
			LingoProject opened = LingoProject.Create(project.SourceUrl);
			Assert.Equal(new[] { "de-de", "fr-fr" }, opened.Languages.ToArray());
			Assert.True(XliffFile.GetXliffUrl(readme, "de-de", true).DoesFileExist(), string.Join(",", Directory.GetFiles(mFolder, "*.xlf", SearchOption.AllDirectories)));
			Assert.Equal("fr-fr", XliffFile.GetXliff(readme, "fr-fr").TargetLanguage);
			Assert.Equal(FileTranslationStatus.InProgress, opened.GetTranslationStatus(readme, "de-de"));
			Assert.Equal(FileTranslationStatus.Untranslated, opened.GetTranslationStatus(readme, "fr-fr"));

			// A list with only fr-fr removes de-de. Its XLIFF goes, while the XLIFF with an empty
			// language and the file list stay.
			opened.AddRemoveLanguagePairs(new StringList { "fr-fr" }, new ExecContext());
			opened = LingoProject.Create(project.SourceUrl);
			Assert.Equal(new[] { "fr-fr" }, opened.Languages.ToArray());
			Assert.False(XliffFile.GetXliffUrl(readme, "de-de", true).DoesFileExist());
			Assert.True(XliffFile.GetXliffUrl(readme, string.Empty, true).DoesFileExist());
			Assert.Equal(Names(project.TranslatableFiles), Names(opened.TranslatableFiles));
		}

		[Fact]
		public void OlderFormatIsUpgradedNewerIsRefused() {
			Copy(Path.Combine(DataFolder, "Files"), Path.Combine(mFolder, "Source"));
			Copy(Path.Combine(DataFolder, "Files"), Path.Combine(mFolder, "Target"));
			string liprj = Path.Combine(mFolder, "Old.liprj");
			// A legacy project file names its source and target with attributes on the root and
			// carries the language as xml:lang, with no version.
			File.WriteAllText(liprj, "<LingoProject SourceProject=\"Source/guide.xml\" TargetProject=\"Target/guide.xml\" xml:lang=\"de-de\" />");

			LingoProject project = LingoProject.Create(new Url(liprj));
			Assert.True(project.NeedsFormatUpdate);
			// The upgrade rewrites the file at the current version in ProjectFile form. Reopened,
			// it is a QuantizedLingoProject with both fixture files, and en-gb is expected as its
			// source language.
			Assert.True(project.TryToUpgradeProjectFile());
			LingoProject opened = LingoProject.Create(new Url(liprj));
			Assert.IsType<QuantizedLingoProject>(opened);
			Assert.Equal(LingoProject.CurrentFileFormatVersion, opened.FileFormatVersion);
			Assert.Equal("en-gb", opened.SourceLanguage);
			Assert.Equal(new[] { "guide.xml", "readme.txt" }, opened.TranslatableFiles.Select(u => u.Name).OrderBy(n => n).ToArray());
			Assert.Contains("<ProjectFile Source=\"Source/guide.xml\" Target=\"Target/guide.xml\"", File.ReadAllText(liprj));

			// Raising the version to 7 must make Create throw, and the message shows both
			// versions.
			File.WriteAllText(liprj, File.ReadAllText(liprj).Replace("FileFormatVersion=\"6\"", "FileFormatVersion=\"7\""));
			var refused = Assert.Throws<ApplicationException>(() => LingoProject.Create(new Url(liprj)));
			Assert.Equal("This project file is from a future version of Lingo and cannot be opened. [7 > 6]", refused.Message);
		}

		[Theory]
		[InlineData("de-de")]
		[InlineData("de-de", "fr-fr")]
		public void AFileOutsideTheProjectHasNoPropertiesAndAFlatNameStays(params string[] languages) {
			LingoProject project = NewProject(mFolder, "Folder", "*", languages);
			IUrl readme = project.TranslatableFiles.First(u => u.Name == "readme.txt");
			IUrl other = new Url(Path.Combine(mFolder, "Source", "other.txt")); // a source file the project does not hold
			// A source file the project does not hold has a null status. Setting a status on it
			// must not touch readme.
			Assert.Null(project.GetTranslationStatus(other, languages[0]));
			project.SetTranslationStatus(other, FileTranslationStatus.Completed, languages[0]);
			Assert.Equal(FileTranslationStatus.Untranslated, project.GetTranslationStatus(readme, languages[0]));

			ProjectPropertyCache cache = languages.Length > 1 ? new MultiLingualProjectPropertyCache(project.CacheUrl, project.SourceLanguage, project.Languages)
				: new ProjectPropertyCache(project.CacheUrl, project.SourceLanguage, project.Languages);
			// Flatten must give the same URL on repeated calls, for both the single-language and
			// the multilingual cache.
			IUrl flat = cache.Flatten(readme);
			Assert.Equal(flat, cache.Flatten(readme));
		}

		[Fact]
		public void FilesOfSeveralLanguagesAreListedOnceAndRemovedWhole() {
			LingoProject project = NewProject(mFolder, "Folder", "*", "de-de", "fr-fr");
			IUrl readme = project.TranslatableFiles.First(u => u.Name == "readme.txt");
			// Once readme is Completed in both languages, a reopened project lists it once in
			// RecentlyCompleted. RemoveFile then drops it from TranslatableFiles.
			foreach (string language in project.Languages)
				project.SetTranslationStatus(readme, FileTranslationStatus.Completed, language);
			Assert.Equal(new[] { readme }, LingoProject.Create(project.SourceUrl).RecentlyCompleted.ToArray());
			project.RemoveFile(readme, false);
			Assert.DoesNotContain(readme, project.TranslatableFiles);

			// a file added for one of the languages only
			File.WriteAllText(Path.Combine(mFolder, "Source", "extra.txt"), "Extra");
			File.WriteAllText(Path.Combine(mFolder, "Target", "extra.txt"), "Extra");
			IUrl extra = new Url(Path.Combine(mFolder, "Target", "extra.txt"));
			// extra.txt is added for de-de only. Adding it-it afterwards must still give it an
			// Untranslated status for it-it.
			project.AddFiles(new Url(Path.Combine(mFolder, "Source") + "/"), new[] { new KeyValuePair<IUrl, int>(extra, 1) }, null, "de-de");
			project.AddRemoveLanguagePairs(new StringList { "de-de", "fr-fr", "it-it" }, new ExecContext());
			LingoProject opened = LingoProject.Create(project.SourceUrl);
			Assert.Equal(new[] { "de-de", "fr-fr", "it-it" }, opened.Languages.ToArray());
			Assert.Equal(FileTranslationStatus.Untranslated, opened.GetTranslationStatus(extra, "it-it"));
		}
	}
}
