// The example plays the part of the host program that loads the Lingo kits: it calls them as the host would.
using System;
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
			return 0;
		}
	}
}
