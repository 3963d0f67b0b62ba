// The example plays the part of the host program that loads the Lingo kits: it calls them as the host would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace LingoExample {
	static class Program {
		/// <summary>
		/// Runs three demos in turn (a TMX round trip, a local translation memory, a Lingo
		/// project), writing outputs under a temp folder and reading inputs from the Data folder
		/// beside the executable.
		/// </summary>
		static int Main(string[] args) {
			string work = Path.Combine(Path.GetTempPath(), "LingoExample");
			// CreateDirectory does nothing if the folder already exists, so repeated runs reuse
			// the same work folder.
			Directory.CreateDirectory(work);
			string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

			// 1. Load a TMX file, add a unit, save it elsewhere and load it again.
			var tmx = new TMXFile();
			tmx.Load(new Url(Path.Combine(data, "sample.tmx")));
			Console.WriteLine("Loaded {0} units ({1} variants) from sample.tmx", tmx.TranslationUnitCount, tmx.TranslationUnitVariantCount);
			// Each unit is itself enumerable, so the inner loop prints every variant of every
			// unit.
			foreach (TranslationUnit unit in tmx.TranslationUnits)
				foreach (TranslationUnitVariant variant in unit)
					Console.WriteLine("  {0}", variant);
			var added = new TranslationUnit("en-US", "de-DE", new TranslationSuggestion(
				new TokenizedString("Welcome."), new TokenizedString("Willkommen."), "", "", 100, null));
			// The new unit exists only in memory until SaveTo writes it out.
			tmx.AddUnit(added);
			var saved = new Url(Path.Combine(work, "saved.tmx"));
			// Saving to a separate Url leaves sample.tmx unchanged, and loading into a fresh
			// TMXFile shows what actually reached disk.
			tmx.SaveTo(saved, false);
			var reloaded = new TMXFile();
			reloaded.Load(saved);
			Console.WriteLine("Saved and reloaded {0} units to {1}", reloaded.TranslationUnitCount, saved.ToFileSystemPath());

			// 2. Create a local translation memory, import the TMX file, ask for a suggestion, export to TMX.
			string tmPath = Path.Combine(work, "Example.db");
			// Deleting the old database makes the installer set up a new, empty one on every run.
			if (File.Exists(tmPath))
				File.Delete(tmPath);
			// The installer is disposed straight after setup, before the controller opens the same
			// file.
			using (var installer = new DatabaseInstallerLite { DatabaseName = tmPath })
				installer.SetupDatabase();
			var tmUrl = new Url(tmPath);
			// The URL list and flag list pair up by index, so here the one database gets the flag
			// false.
			using (TranslationMemoryController tm = LingoTranslationMemoryController.Create(new List<IUrl> { tmUrl }, new List<bool> { false })) {
				var import = new TMXImportController(new Url(Path.Combine(data, "sample.tmx")), tmUrl, tm, true);
				import.DoThreadedJob(null);
				Console.WriteLine("Imported {0} new translation(s), {1} duplicate(s), {2} alternate(s) into {3}", import.NewlyAdded, import.AlreadyInDB, import.Conflicts, tmUrl.Name);
				string sentence = "The file could not be saved.";
				// The two middle arguments are empty tokenized strings, and each suggestion's Rank
				// is printed as a percentage.
				foreach (var suggestion in tm.Suggest("en-us", new TokenizedString(sentence), TokenizedString.Empty, TokenizedString.Empty, "de-de"))
					Console.WriteLine("Suggestion for \"{0}\": {1}% {2}", sentence, suggestion.Rank, suggestion.TargetSegment.DisplayString);
				var exported = new Url(Path.Combine(work, "exported.tmx"));
				// Export reads through the open controller, so it must run inside the using block,
				// before tm is disposed.
				new TMXExportController(tm, tmUrl, exported).Export();
				Console.WriteLine("Exported the TM to {0}", exported.ToFileSystemPath());
			}

			// 3. Make a Lingo project of a folder of files (as the host's new-project step does: CopyProjectController copies
			// the folder into Source/ and Target/), then open it and list its files.
			string projectFolder = Path.Combine(work, "Project");
			// The old project folder is deleted recursively so both copies start from nothing.
			if (Directory.Exists(projectFolder))
				Directory.Delete(projectFolder, true);
			foreach (string side in new[] { "Source", "Target" }) {
				// The same Data/Project files are copied twice, once into Source and once into
				// Target; the trailing "/" marks a folder Url and "*" selects every file in it.
				var copy = new CopyProjectController(new Url(Path.Combine(data, "Project") + "/"), new[] { new Url(Path.Combine(data, "Project", "*")) },
					new Url(Path.Combine(projectFolder, side) + "/"), new StringList { "de-de" }, true) { ExecContext = new ExecContext() };
				copy.DoThreadedJob(null);
			}
			var liprj = new Url(Path.Combine(projectFolder, "Example.liprj"));
			LingoProject project = LingoProject.Create(new Url(Path.Combine(projectFolder, "Source", "*")));
			project.SourceUrl = liprj;
			project.LoadXml("<LingoProject FileFormatVersion=\"6\" SourceLanguage=\"en-us\" TargetLanguage=\"de-de\"><ProjectFile Source=\"Source/*\" Target=\"Target/*\" /></LingoProject>");
			XmlDocumentWrapper.Save(project.Document, liprj);
			project.Load(liprj);
			// Only Target files that LingoProject.CanCreateFrom accepts are added, each paired
			// with the value 1.
			var files = Directory.GetFiles(Path.Combine(projectFolder, "Target"), "*", SearchOption.AllDirectories).Select(f => (IUrl)new Url(f)).Where(LingoProject.CanCreateFrom);
			project.AddFiles(new Url(Path.Combine(projectFolder, "Source") + "/"), files.Select(u => new KeyValuePair<IUrl, int>(u, 1)), null, "de-de");
			project.SaveAs(liprj);
			// GetType().Name shows which concrete project type Create returns for the saved
			// .liprj.
			LingoProject opened = LingoProject.Create(liprj);
			Console.WriteLine("Opened {0} ({1}, {2} to {3}) with {4} file(s):", liprj.Name, opened.GetType().Name, opened.SourceLanguage, opened.Languages.ToString(';'), opened.TranslatableFiles.Count);
			foreach (IUrl file in opened.TranslatableFiles)
				Console.WriteLine("  {0}  [{1}] \"{2}\" {3}", file.ToRelative(opened.TargetFolder), opened.GetFileType(file), opened.LookupFileProperty(file, "title", "de-de"), opened.GetTranslationStatus(file, "de-de").Code);
			return 0;
		}
	}
}
