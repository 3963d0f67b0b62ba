/*
 * Tests the project QA checks by building each check as the project QA controller builds it and
 * feeding it the segments of one XLIFF file. Each test then reads the rows of the HTML table that
 * the check writes into a report document. Helpers turn a short bracket form into bpt/ept markup
 * and wrap source/target strings into trans-units. They pass every segment to PerformQA with a
 * running segment index and the unit's ID, and Findings turns the report into rows of cell text.
 * One theory runs the whole controller over a two-language project and compares every check's
 * rows; the other tests drive single checks directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>Part 002's QA checks, made and fed as ProjectQAController makes and feeds them.</summary>
	public class QualityCheckTests {
		/// <summary>
		/// A new GUID per test instance keeps each test's project and report files apart under the
		/// system temp folder.
		/// </summary>
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());
		/// <summary>
		/// Built anew on each read; the checks get this Demo folder, and the XLIFF URLs that Feed
		/// builds lie under its Target subfolder.
		/// </summary>
		IUrl ProjectUrl { get { return new Url(Path.Combine(mFolder, "Demo") + "/"); } }

		/// <summary>A check as ProjectQAController.QAChecks makes it (the option is the Registry value it reads).</summary>
		ILingoProjectQA Check(string name, string option = null, ITermbaseAdminController termbases = null, bool multilingual = false) {
			// Source and TranslationLength alone take an option, which defaults to 100% and +/-
			// 20% when the theory passes null; Terminology alone takes a termbase controller.
			switch (name) {
				case "Numbers": return new NumberCheck(ProjectUrl, multilingual);
				case "Duplicate": return new DuplicateCheck(ProjectUrl, multilingual);
				case "Punctuation": return new PunctuationCheck(ProjectUrl, multilingual);
				case "Terminology": return new TerminologyCheck(ProjectUrl, termbases, multilingual);
				case "Whitespace": return new WhitespaceCheck(ProjectUrl, multilingual);
				case "BackwardDuplicate": return new BackwardDuplicateCheck(ProjectUrl, multilingual);
				case "Empty": return new EmptyCheck(ProjectUrl, multilingual);
				case "Source": return new SourceCheck(ProjectUrl, option ?? "100%", multilingual);
				case "Tag": return new TagCheck(ProjectUrl, multilingual);
				case "TranslationLength": return new TranslationSizeCheck(ProjectUrl, option ?? "+/- 20%", multilingual);
			}
			// An unknown name fails the test at once instead of giving a null check.
			throw new ArgumentException(name);
		}

		/// <summary>XLIFF inline markup from a short form: [b] and [/b] are a bold pair with id 1, [bN] and [/bN] with id N.</summary>
		static string Markup(string text) {
			// An empty digit group stands for id 1, so [b] and [b1] give the same id, and only one
			// digit is read. Example: [b3]x[/b3] becomes a bpt with id 3 holding &lt;b&gt;, then
			// x, then an ept with id 3.
			text = Regex.Replace(text, @"\[b(\d?)\]", m => string.Format("<bpt id=\"{0}\">&lt;b&gt;</bpt>", m.Groups[1].Value == "" ? "1" : m.Groups[1].Value));
			return Regex.Replace(text, @"\[/b(\d?)\]", m => string.Format("<ept id=\"{0}\">&lt;/b&gt;</ept>", m.Groups[1].Value == "" ? "1" : m.Groups[1].Value));
		}

		/// <summary>A translated trans-unit: its seg-source and target segments.</summary>
		static TELTATRO.XliffKit.TranslationUnit Unit(int id, string[] sources, string[] targets) {
			// Feed indexes Target by the position of each source segment, so the target needs at
			// least as many segments as the source.
			return new TELTATRO.XliffKit.TranslationUnit {
				ID = id.ToString(),
				SegSource = new TranslatableContent(sources.Select(s => new Segment(TokenizedString.Create(Markup(s))))),
				Target = new TranslatableContent(targets.Select(t => new Segment(TokenizedString.Create(Markup(t)))))
			};
		}

		/// <summary>Feeds the units of one XLIFF file to the check as ProjectQAController.ProcessXliff does.</summary>
		void Feed(ILingoProjectQA check, string language, params TELTATRO.XliffKit.TranslationUnit[] units) {
			// The language is part of the file name; single-language rows end in readme_de-de.txt,
			// while the multilingual test expects readme.txt followed by the language's display
			// name.
			IUrl xliff = new Url(Path.Combine(mFolder, "Demo", "Target", "readme_" + language + ".txt.xlf"));
			// Segment numbers run from 1 across all fed units, while the unit number is the parsed
			// ID, so a two-pair feed gives Segment #1 and Segment #2.
			int index = 1;
			// Every PerformQA call must return true; the findings are read afterwards from the
			// report, not from this result.
			foreach (var unit in units)
				for (int i = 0; i < unit.SegSource.Count; i++, index++)
					Assert.True(check.PerformQA(unit, unit.SegSource[i].TokenizedString, unit.Target[i].TokenizedString, index, int.Parse(unit.ID), xliff, "en-us", language));
		}

		/// <summary>
		/// Takes source, target, source, target… strings; each pair becomes its own one-segment
		/// unit, with IDs numbered from 1.
		/// </summary>
		void Feed(ILingoProjectQA check, string language, params string[] sourceAndTarget) {
			var units = new List<TELTATRO.XliffKit.TranslationUnit>();
			for (int i = 0; i < sourceAndTarget.Length; i += 2)
				units.Add(Unit(units.Count + 1, new[] { sourceAndTarget[i] }, new[] { sourceAndTarget[i + 1] }));
			Feed(check, language, units.ToArray());
		}

		/// <summary>The rows of the check's table in the report (cells as text); none when it found nothing.</summary>
		static List<string[]> Findings(ILingoProjectQA check) {
			var report = new XmlDocument();
			// Starts from a bare html element; the check must add the body and the QAReport div
			// that the XPath below reads.
			report.LoadXml("<html/>");
			bool found = check.GenerateReport(report);
			// Takes the first check div only, which fits a report that holds a single check.
			XmlNode div = report.SelectSingleNode("/html/body/div[@id='QAReport']/div");
			// Each cell becomes its inner text, so any markup inside a cell is flattened.
			var rows = div.SelectNodes("table/tbody/tr").Cast<XmlNode>().Select(r => r.SelectNodes("td").Cast<XmlNode>().Select(td => td.InnerText).ToArray()).ToList();
			// The flag returned by GenerateReport must agree with whether any table row was
			// written.
			Assert.Equal(found, rows.Count > 0);
			// When nothing is found, the check still writes its div, headed No errors found, with
			// no rows.
			if (!found)
				Assert.Equal("No errors found", div.SelectSingleNode("h3").InnerText);
			return rows;
		}

		/// <summary>A translation of the try project's two files (readme.txt "Read me first.", Docs/notes.htm "Notes."
		/// after a keyword and a concept tag) per language: German is clean but leaves notes empty; French drops the full
		/// stop, keeps "Notes." untranslated and drops its tags, and its
		/// "Remarques" is 80% longer than "Notes".</summary>
		static readonly Dictionary<string, string> Translations = new Dictionary<string, string> {
			{ "de-de Read me first.", "Zuerst lesen." }, { "de-de Notes", "Notizen" }, { "de-de Notes.", "" },
			{ "fr-fr Read me first.", "Lisez d'abord" }, { "fr-fr Notes", "Remarques" }, { "fr-fr Notes.", "Notes." }
		};

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void QAReportListsEachFindingUnderItsCheckPerLanguage(bool allOn) {
			// A project with German and French targets; the loop below overwrites every target
			// segment with the table entry keyed by language code and source text, so a source
			// missing from the table throws KeyNotFoundException.
			LingoProject project = ProjectModelTests.NewProject(mFolder, "Folder", "*", "de-de", "fr-fr");
			foreach (string language in project.Languages)
				foreach (IUrl file in project.TranslatableFiles) {
					XliffFile xlf = XliffFile.GetXliff(project.GetTargetUrl(file), project.SourceLanguage, language, null);
					foreach (var unit in xlf.TranslationUnits)
						unit.Target = new TranslatableContent(unit.SegSource.Select(s => new Segment(new TokenizedString(Translations[language + " " + s.TokenizedString.DisplayString]))));
					// Saving writes the targets to disk, where the controller reads them later.
					xlf.Save();
				}
			// the keyword map is a project file too; its one translation stands for both languages
			project.UpdateIndexCache(null);
			project.IndexMap.SetTranslation("notes", "Notizen");
			project.IndexMap.Save();
			foreach (string language in project.Languages)
				project.AddFiles(project.TargetFolder, new[] { new KeyValuePair<IUrl, int>(project.IndexMapUrl, 1) }, null, language);
			// With allOn false the keys are removed, and the expected table still holds Numbers,
			// Duplicate and Tag, so those three run without a Registry setting; the global
			// Registry.Shared is changed for the whole process.
			foreach (string key in new[] { "Numbers", "Duplicate", "Punctuation", "Terminology", "Whitespace", "BackwardDuplicate", "Empty", "Source", "Tag", "TranslationLength" })
				if (allOn)
					Registry.Shared.Set("QA/" + key, true);
				else
					Registry.Shared.Remove("QA/" + key);
			// Widens the tolerance so that only French Notes→Remarques is reported: 5 characters
			// against 9 gives (9−5)/5 = +80%, beyond 40%.
			Registry.Shared.Set("QA/TranslationLengthOption", "+/- 40%");

			// Runs every enabled check for both languages on this thread with a fresh exec
			// context, and the job must report success.
			var qa = new ProjectQAController(project, project.Languages) { ExecContext = new ExecContext() };
			Assert.Equal(true, qa.DoThreadedJob(null));
			// The report lies beside the project folder and is named after the project with
			// _QAReport.htm.
			string path = Path.Combine(mFolder, "Folder_QAReport.htm");
			Assert.Equal(path, qa.ReportUrl.ToFileSystemPath());
			var report = new XmlDocument();
			report.LoadXml(File.ReadAllText(path, System.Text.Encoding.UTF8));
			Assert.Equal("QA Reports for Folder.liprj", report.SelectSingleNode("//div[@id='QAsummary']/h1").InnerText);
			// Maps each check div's id to its rows as flat text with no cell separators, which is
			// why the expected strings below run together.
			var found = report.SelectNodes("//div[@id='QAReport']/div").Cast<XmlNode>().ToDictionary(
				d => d.Attributes["id"].Value, d => d.SelectNodes("table/tbody/tr").Cast<XmlNode>().Select(r => r.InnerText).ToList());

			// The French notes segment drops the concept tag, so TagCheck reports French Segment
			// #2 in both runs.
			var expected = new Dictionary<string, string[]> {
				{ "NumberCheck", new string[0] }, { "DuplicateCheck", new string[0] },
				{ "TagCheck", new[] { "Notes.Notes.Source/Target tags do not matchnotes.htm - French (France) Segment #2" } }
			};
			if (allOn) {
				expected["PunctuationCheck"] = new[] { "Read me first.Lisez d'abordreadme.txt - French (France) Segment #1" };
				expected["TerminologyCheck"] = expected["WhitespaceCheck"] = new string[0];
				// Notizen translates two sources, notes.htm's Notes and the map's notes; the map
				// row joins its German and French locations with a tab.
				expected["TargetDuplicateCheck"] = new[] { "NotizenNotesnotes.htm - German (Germany) Segment #1", "notesIndex - German (Germany) Segment #1\tIndex - French (France) Segment #1" };
				expected["TranslationSizeCheck"] = new[] { "NotesRemarques+80%notes.htm - French (France) Segment #1" };
				// German leaves Notes. empty, which is Segment #2 of notes.htm.
				expected["EmptyCheck"] = new[] { "Notes.notes.htm - German (Germany) Segment #2" };
				// French keeps Notes. unchanged, a 100% match for the default source option.
				expected["SourceCheck"] = new[] { "Notes.Notes.notes.htm - French (France) Segment #2" };
			}
			// The sets of check ids must be equal, so a check that is off writes no div at all.
			Assert.Equal(expected.Keys.OrderBy(k => k), found.Keys.OrderBy(k => k));
			foreach (var check in expected)
				Assert.Equal(check.Value, found[check.Key].Select(r => Regex.Replace(r, "<ph[^>]*>.*?</ph>", "")).ToArray());
		}

		[Theory]
		[InlineData("Numbers", null, "Press 3 keys within 10 s.", "Drücken Sie 3 Tasten innerhalb von 10 s.", false)]
		[InlineData("Numbers", null, "Press 3 keys within 10 s.", "Drücken Sie 3 Tasten innerhalb von 20 s.", true)]
		[InlineData("Numbers", null, "Set it to 2.5 mm.", "Auf 25 mm stellen.", true)]
		[InlineData("Punctuation", null, "Save it? Yes, now.", "Speichern? Ja, jetzt.", false)]
		[InlineData("Punctuation", null, "Save it? Yes, now.", "Speichern! Ja, jetzt.", true)]
		[InlineData("Punctuation", null, "Save it.", "Speichern", true)]
		[InlineData("Whitespace", null, "Save it now.", "Jetzt speichern.", false)]
		[InlineData("Whitespace", null, "Save it now.", "Jetzt speichern. ", true)]
		[InlineData("Whitespace", null, "Save it now.", "Jetzt  speichern.", true)]
		[InlineData("Whitespace", null, "", "Jetzt speichern.", false)]
		[InlineData("Empty", null, "Save it.", "Speichern.", false)]
		[InlineData("Empty", null, "Save it.", "", true)]
		[InlineData("Source", "100%", "Open the file.", "Öffnen Sie the file.", false)]
		[InlineData("Source", "100%", "Open the file.", "Open the file.", true)]
		[InlineData("Source", "50%", "Open the file.", "Öffnen Sie the file.", true)]
		[InlineData("TranslationLength", "+/- 20%", "Save the file.", "Datei speichern.", false)]
		[InlineData("TranslationLength", "+/- 20%", "Save the file.", "Speichern Sie die Datei jetzt.", true)]
		[InlineData("TranslationLength", "+/- 20%", "Save the file.", "Speichern.", true)]
		[InlineData("TranslationLength", "+/- 40%", "Save the file.", "Speichern.", false)]
		public void SegmentChecksFindTheirFaultAndPassACleanSegment(string name, string option, string source, string target, bool found) {
			// The TranslationLength rows are counted like the +80% above: Save the file. has 14
			// characters, Datei speichern. 16 (+14%, passes ±20%), Speichern. 10 (−29%, fails ±20%
			// but passes ±40%).
			ILingoProjectQA check = Check(name, option);
			Feed(check, "de-de", source, target);
			List<string[]> rows = Findings(check);
			// A clean segment gives no row and a faulty one exactly one.
			Assert.Equal(found ? 1 : 0, rows.Count);
			if (found) {
				Assert.Equal(source, rows[0][0]);
				// The last cell names the file with its language and the segment index that Feed
				// gave, 1 for the only pair.
				Assert.EndsWith("readme_de-de.txt Segment #1", rows[0].Last());
			}
		}

		[Theory]
		[InlineData(null, "[b]Save[/b] the file.", "Die Datei [b]speichern[/b].")]
		[InlineData("Source/Target tags do not match", "[b]Save[/b] the file.", "Die Datei speichern.")]
		[InlineData("Source/Target tags do not match", "[b]Save[/b] the file.", "Die Datei [b3]speichern[/b3].")]
		[InlineData("Error: tags in Target segments", "[b]Save[/b] the file.", "Die Datei [/b]speichern[b].")]
		[InlineData(null, "[b]Save it.|Now[/b]", "[b]Speichern.|Jetzt[/b]")]
		[InlineData("Error: tags in Target segments", "[b]Save it.|Now[/b]", "[b]Speichern.[/b]|Jetzt[b]")]
		[InlineData(null, "[b]Save[/b] the file.", "")]
		public void TagCheckFindsMismatchedAndMalformedTags(string error, string sources, string targets) {
			ILingoProjectQA check = Check("Tag");
			// Splitting on | gives several segments in one unit, so a pair opened in one segment
			// and closed in a later one is a valid case.
			Feed(check, "de-de", Unit(1, sources.Split('|'), targets.Split('|')));
			List<string[]> rows = Findings(check);
			// No expected error means no rows at all, even for an empty target.
			if (error == null)
				Assert.Empty(rows);
			else
				Assert.Contains(error, rows.First()[2].Split(';'));
		}

		/// <summary>An entry of the keyword map comes without a unit (ProjectQAController.ProcessStringMap passes null).</summary>
		[Theory]
		[InlineData(false, "[b]files[/b]", "[b]Dateien[/b]")]
		[InlineData(true, "[b]files[/b]", "Dateien")]
		public void TagCheckTakesAKeywordMapEntry(bool found, string source, string target) {
			ILingoProjectQA check = Check("Tag");
			IUrl map = new Url(Path.Combine(mFolder, "Demo", "Target", "Index.liindexmap"));
			// The keyword map has no trans-units, so the unit is null and the map's URL stands for
			// the file.
			Assert.True(check.PerformQA(null, TokenizedString.Create(Markup(source)), TokenizedString.Create(Markup(target)), 1, 1, map, "en-us", "de-de"));
			Assert.Equal(found ? 1 : 0, Findings(check).Count);
		}

		[Theory]
		[InlineData("Duplicate", false, "Save the file.", "Datei speichern.", "Save the file.", "Datei speichern.")]
		[InlineData("Duplicate", true, "Save the file.", "Datei speichern.", "Save the file.", "Die Datei sichern.")]
		[InlineData("BackwardDuplicate", false, "Save the file.", "Datei speichern.", "Save the page.", "Seite speichern.")]
		[InlineData("BackwardDuplicate", true, "Save the file.", "Speichern.", "Save the page.", "Speichern.")]
		public void RepeatedSegmentsAreTranslatedOneWay(string name, bool found, params string[] sourceAndTarget) {
			ILingoProjectQA check = Check(name);
			Feed(check, "de-de", sourceAndTarget);
			List<string[]> rows = Findings(check);
			// Each of the two occurrences gets its own row, so a finding yields two rows.
			Assert.Equal(found ? 2 : 0, rows.Count);
			if (found)
				Assert.Equal(new[] { "Segment #1", "Segment #2" }, rows.Select(r => r[2].Substring(r[2].IndexOf("Segment"))).ToArray());
		}

		[Fact]
		public void SeveralTargetLanguagesAreCheckedAndReportedEachOnItsOwn() {
			// With multilingual on, the same source in German and French is no duplicate, and rows
			// name the language.
			ILingoProjectQA duplicates = Check("Duplicate", multilingual: true), numbers = Check("Numbers", multilingual: true);
			foreach (var check in new[] { duplicates, numbers }) {
				Feed(check, "de-de", "Save 2 files.", "2 Dateien speichern.");
				Feed(check, "fr-fr", "Save 2 files.", "Enregistrer deux fichiers.");
			}
			Assert.Empty(Findings(duplicates));
			// Only the French row is reported, as deux replaces the digit 2.
			string[] row = Findings(numbers).Single();
			Assert.Equal("Enregistrer deux fichiers.", row[1]);
			Assert.EndsWith("readme.txt - French (France) Segment #1", row[2]);
		}

		[Theory]
		[InlineData(false, "Save the file.", "Die Datei speichern.")]
		[InlineData(true, "Save the file.", "Das Dokument speichern.")]
		[InlineData(true, "Copy the file to the file server.", "Die Datei auf den Server kopieren.")]
		[InlineData(false, "Save the page.", "Die Seite speichern.")]
		[InlineData(false, "", "Die Datei speichern.")]
		public void TerminologyCheckFindsATermbaseTermMissingFromTheTarget(bool found, string source, string target) {
			Directory.CreateDirectory(mFolder);
			string tbx = Path.Combine(mFolder, "Demo.tbx");
			// A one-entry TBX glossary: file in en-us and Datei in de-de.
			File.WriteAllText(tbx, "<martif type=\"TBX\" xml:lang=\"en\"><text><body><termEntry>"
				+ "<langSet xml:lang=\"en-us\"><tig><term>file</term></tig></langSet>"
				+ "<langSet xml:lang=\"de-de\"><tig><term>Datei</term></tig></langSet></termEntry></body></text></martif>");
			var termbases = new TermbaseManager();
			termbases.AddTermbaseWithName(tbx);

			ILingoProjectQA check = Check("Terminology", termbases: termbases);
			Feed(check, "de-de", source, target);
			List<string[]> rows = Findings(check);
			// A row appears when a source term's termbase translation is absent from the target;
			// the source holding file twice against one Datei also gives a row.
			Assert.Equal(found ? 1 : 0, rows.Count);
			if (found)
				Assert.Equal("Datei", rows[0][3]);
		}
	}
}
