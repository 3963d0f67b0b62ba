/*
 * Covers the TMX data model and the fuzzy matcher. A sample TMX file is loaded, a unit is added,
 * the file is saved to a temporary path and reloaded, and every variant's language and TMX string
 * must survive in order. Other tests check sorting units by their latest change date, writing a
 * variant to XML twice, and how the matcher ranks candidates using a threshold and a context
 * bonus.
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
	public class TmxDataModelTests {
		static string DataFile(string name) {
			// Sample files are read from a Data folder beside the test assembly.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
		}

		[Fact]
		public void LoadAddSaveReloadKeepsUnitsTextAndTags() {
			var tmx = new TMXFile();
			tmx.Load(new Url(DataFile("two-targets.tmx")));
			Assert.Equal(3, tmx.TranslationUnitCount);
			// The three units hold eight language variants between them.
			Assert.Equal(8, tmx.TranslationUnitVariantCount);
			// The language code is read back in lower case.
			Assert.Equal("en-us", tmx.SourceLanguage);
			TranslationUnit first = tmx.TranslationUnits.First();
			Assert.Equal(1, first.ID);
			Assert.Equal("ann", first.CreationId);
			TranslationUnitVariant french = first["fr-FR"].Single();
			Assert.Equal("Cliquez sur Enregistrer pour conserver vos modifications.", french.TokenizedString.DisplayString);
			Assert.Equal(2, ((TokenizedString)french.TokenizedString).Tags.Count());
			Assert.Equal("Manual", first.FirstVariant.Project);

			// CreateFromTmx turns the ph element into a tag; the rank passed is 100.
			tmx.AddUnit(new TranslationUnit("en-US", "de-DE", new TranslationSuggestion(
				TokenizedString.CreateFromTmx("Open <ph x=\"1\">&lt;br/&gt;</ph>now."), new TokenizedString("Jetzt öffnen."), "", "", 100, null)));
			// A GUID in the name keeps repeated runs from overwriting each other's files.
			string path = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid() + ".tmx");
			Assert.True(tmx.SaveTo(new Url(path), false));

			var reloaded = new TMXFile();
			reloaded.Load(new Url(path));
			Assert.Equal(4, reloaded.TranslationUnitCount);
			// The flattened lists are compared in order, so saving must keep both the unit order
			// and the variant order.
			var before = tmx.TranslationUnits.SelectMany(u => u).Select(v => v.Language + "|" + v.TokenizedString.TmxString).ToList();
			var after = reloaded.TranslationUnits.SelectMany(u => u).Select(v => v.Language + "|" + v.TokenizedString.TmxString).ToList();
			Assert.Equal(before, after);
			Assert.Contains("de-de|Klicken Sie auf <bpt i=\"1\">&lt;b&gt;</bpt>Speichern<ept i=\"1\">&lt;/b&gt;</ept>, um Ihre Änderungen zu behalten.", after);
			TranslationUnit added = reloaded.TranslationUnits.Last();
			// The "en-US" given when the unit was added reads back as "en-us".
			Assert.Equal("en-us", added.SourceLanguage);
		}

		[Fact]
		public void SortByDateModifiedTakesEachUnitsLatestChangeAndPutsUndatedLast() {
			// Builds a unit with one variant for each change date, where null leaves that variant
			// undated.
			TranslationUnit Unit(params DateTime?[] changes) {
				var unit = new TranslationUnit();
				foreach (DateTime? change in changes)
					unit.Add(new TranslationUnitVariant("en-us", new TokenizedString("x")) { ChangeDate = change });
				return unit;
			}
			TranslationUnit early = Unit(new DateTime(2026, 1, 1), new DateTime(2026, 3, 1)), single = Unit(new DateTime(2026, 2, 1)), undated = Unit(null, null);
			var units = new List<TranslationUnit> { undated, early, single };
			units.Sort(TranslationUnit.CompareByDateModified);
			// The early unit's latest change (March) is after the single unit's (February), so
			// single sorts first; the undated unit goes last even though it started first.
			Assert.Equal(new[] { single, early, undated }, units);
		}

		[Fact]
		public void VariantWrittenTwiceKeepsItsSegment() {
			var variant = new TranslationUnitVariant { Language = "en-us", SegmentText = "Open the file.", Document = "manual.htm", Project = "Manual" };
			// A first write must not consume the segment, so the second write and SegmentText
			// still hold it.
			variant.ToXml();
			Assert.Equal("Open the file.", variant.ToXml()["seg"].InnerText);
			Assert.Equal("Open the file.", variant.SegmentText);
		}

		[Fact]
		public void FuzzyMatcherRanksBySimilarityDropsWeakOnesAndRewardsContext() {
			var matcher = new FuzzyMatcher();
			var segment = new TokenizedString("The file could not be opened.");
			var candidates = new List<ITranslationSuggestion> {
				Candidate("The file could not be saved.", "", ""),
				Candidate("The file could not be opened!", "Before.", "After."),
				Candidate("Something else entirely here.", "", ""),
			};
			// With a threshold of 70, the unrelated third candidate is dropped.
			IList<ITranslationSuggestion> results = matcher.Match(segment, "Before.", "After.", candidates, 70);

			Assert.Equal(2, results.Count);
			Assert.Equal("The file could not be opened!", results[0].SourceSegment.DisplayString);
			int similarity = matcher.MatchSegment(segment, candidates[1].SourceSegment);
			// The candidate whose context matches gets one point above its bare similarity; the
			// other candidate keeps exactly its similarity.
			Assert.Equal(similarity + 1, results[0].Rank);
			Assert.Equal(matcher.MatchSegment(segment, candidates[0].SourceSegment), results[1].Rank);
			Assert.True(results[1].Rank < similarity);
		}

		static ITranslationSuggestion Candidate(string source, string pre, string post) {
			return new TranslationSuggestion(new TokenizedString(source), new TokenizedString("x"), pre, post, 0, null);
		}
	}
}
