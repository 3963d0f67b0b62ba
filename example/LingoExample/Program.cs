// The example plays the part of the host program that loads the Lingo kits: it calls them as the host would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.TextUtilitiesKit;

namespace LingoExample {
	static class Program {
		static int Main(string[] args) {
			string work = Path.Combine(Path.GetTempPath(), "LingoExample");
			Directory.CreateDirectory(work);
			string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

			// 1. Load a TMX file, add a unit, save it elsewhere and load it again.
			var tmx = new TMXFile();
			tmx.Load(new Url(Path.Combine(data, "sample.tmx")));
			Console.WriteLine("Loaded {0} units ({1} variants) from sample.tmx", tmx.TranslationUnitCount, tmx.TranslationUnitVariantCount);
			foreach (TranslationUnit unit in tmx.TranslationUnits)
				foreach (TranslationUnitVariant variant in unit)
					Console.WriteLine("  {0}", variant);
			var added = new TranslationUnit("en-US", "de-DE", new TranslationSuggestion(
				new TokenizedString("Welcome."), new TokenizedString("Willkommen."), "", "", 100, null));
			tmx.AddUnit(added);
			var saved = new Url(Path.Combine(work, "saved.tmx"));
			tmx.SaveTo(saved, false);
			var reloaded = new TMXFile();
			reloaded.Load(saved);
			Console.WriteLine("Saved and reloaded {0} units to {1}", reloaded.TranslationUnitCount, saved.ToFileSystemPath());

			// 2. Create a local translation memory, import the TMX file, ask for a suggestion, export to TMX.
			string tmPath = Path.Combine(work, "Example.db");
			if (File.Exists(tmPath))
				File.Delete(tmPath);
			using (var installer = new DatabaseInstallerLite { DatabaseName = tmPath })
				installer.SetupDatabase();
			var tmUrl = new Url(tmPath);
			using (TranslationMemoryController tm = LingoTranslationMemoryController.Create(new List<IUrl> { tmUrl }, new List<bool> { false })) {
				var import = new TMXImportController(new Url(Path.Combine(data, "sample.tmx")), tmUrl, tm, true);
				import.DoThreadedJob(null);
				Console.WriteLine("Imported {0} new translation(s), {1} duplicate(s), {2} alternate(s) into {3}", import.NewlyAdded, import.AlreadyInDB, import.Conflicts, tmUrl.Name);
				string sentence = "The file could not be saved.";
				foreach (var suggestion in tm.Suggest("en-us", new TokenizedString(sentence), TokenizedString.Empty, TokenizedString.Empty, "de-de"))
					Console.WriteLine("Suggestion for \"{0}\": {1}% {2}", sentence, suggestion.Rank, suggestion.TargetSegment.DisplayString);
				var exported = new Url(Path.Combine(work, "exported.tmx"));
				new TMXExportController(tm, tmUrl, exported).Export();
				Console.WriteLine("Exported the TM to {0}", exported.ToFileSystemPath());
			}
			return 0;
		}
	}
}
