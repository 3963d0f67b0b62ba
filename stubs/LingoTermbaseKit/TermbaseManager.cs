// A stand-in for the maker's kit TELTATRO.LingoTermbaseKit: termbases as small TBX files (termEntry > langSet > tig >
// term), searched for real: a search finds the entries with a source-language term that occurs in the text. Server
// termbases are a plain stand-in: they connect to nothing and hold no terms.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoTermbaseKit {
	public interface ITermbase {
		IUrl SourceUrl { get; }
		string Name { get; }
		bool IsActive { get; set; }
		bool IsWritable { get; set; }
		/// <summary>True for a termbase file on this machine, false for one on a server.</summary>
		bool Local { get; }
		int Rank { get; set; }
		int TermCount { get; }
		/// <summary>Reads the termbase's data again.</summary>
		void ResetData();
	}

	public class TermbaseTerm : ITermbaseTerm {
		public string Language { get; set; }
		public string Text { get; set; }
	}

	public class TermbaseEntry : ITermbaseEntry {
		public List<ITermbaseTerm> Terms { get; } = new List<ITermbaseTerm>();
		IEnumerable<ITermbaseTerm> ITermbaseEntry.Terms { get { return Terms; } }
	}

	/// <summary>A termbase file (TBX).</summary>
	public class Termbase : ITermbase {
		public const string Extension = "tbx";
		readonly List<TermbaseEntry> mEntries = new List<TermbaseEntry>();

		public Termbase(IUrl url, bool local) {
			SourceUrl = url;
			Local = local;
			IsActive = true;
			IsWritable = true;
			if (local)
				Load();
		}

		public IUrl SourceUrl { get; private set; }
		public string Name { get { return SourceUrl.NameWithoutExtension; } }
		public bool IsActive { get; set; }
		public bool IsWritable { get; set; }
		public bool Local { get; private set; }
		public int Rank { get; set; }
		public int TermCount { get { return mEntries.Sum(e => e.Terms.Count); } }
		public IList<TermbaseEntry> Entries { get { return mEntries; } }

		public void ResetData() {
			if (Local)
				Load();
		}

		void Load() {
			mEntries.Clear();
			if (!SourceUrl.DoesFileExist())
				return;
			var doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, SourceUrl);
			foreach (XmlElement termEntry in doc.GetElementsByTagName("termEntry").Cast<XmlElement>()) {
				var entry = new TermbaseEntry();
				foreach (XmlElement langSet in termEntry.GetElementsByTagName("langSet").Cast<XmlElement>()) {
					string language = langSet.GetAttribute("xml:lang");
					foreach (XmlElement term in langSet.GetElementsByTagName("term").Cast<XmlElement>())
						entry.Terms.Add(new TermbaseTerm { Language = language, Text = term.InnerText.Trim() });
				}
				mEntries.Add(entry);
			}
		}

		/// <summary>Writes the termbase as TBX.</summary>
		public void Save(IUrl url) {
			var doc = new XmlDocument();
			doc.LoadXml("<martif type=\"TBX\" xml:lang=\"en\"><martifHeader><fileDesc><sourceDesc><p>Lingo termbase</p></sourceDesc></fileDesc></martifHeader><text><body/></text></martif>");
			XmlNode body = doc.GetElementsByTagName("body")[0];
			foreach (TermbaseEntry entry in mEntries) {
				XmlNode termEntry = body.AddChild("termEntry");
				foreach (var language in entry.Terms.GroupBy(t => t.Language)) {
					var langSet = (XmlElement)termEntry.AddChild("langSet");
					langSet.SetAttribute("lang", "http://www.w3.org/XML/1998/namespace", language.Key);
					foreach (ITermbaseTerm term in language)
						langSet.AddChild("tig").AddChild("term").InnerText = term.Text;
				}
			}
			XmlDocumentWrapper.Save(doc, url);
		}

		static bool SameLanguage(string a, string b) {
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) || string.Equals(a.ToShortLangCode(), b.ToShortLangCode(), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The entries with a source-language term that occurs in the text as a whole word (case ignored).</summary>
		public IEnumerable<KeyValuePair<string, ITermbaseEntry>> Search(string text, string sourceLanguage, string targetLanguage) {
			foreach (TermbaseEntry entry in mEntries) {
				if (!entry.Terms.Any(t => SameLanguage(t.Language, targetLanguage)))
					continue;
				foreach (ITermbaseTerm term in entry.Terms.Where(t => SameLanguage(t.Language, sourceLanguage)))
					if (Regex.IsMatch(text ?? string.Empty, @"(?<!\w)" + Regex.Escape(term.Text) + @"(?!\w)", RegexOptions.IgnoreCase))
						yield return new KeyValuePair<string, ITermbaseEntry>(term.Text, entry);
			}
		}
	}

	/// <summary>The termbases a project uses.</summary>
	public class TermbaseManager : ITermbaseAdminController {
		/// <summary>Where local termbase files are kept: Termbases/ in the user's documents.</summary>
		public static IUrl LocalDatabaseFolder { get { return Url.UserDocumentsPath.AddFolder("Lingo").AddFolder("Termbases"); } }

		readonly List<ITermbase> mTermbases = new List<ITermbase>();

		/// <summary>The termbases known: those added, and the user's local termbases, the registry's provider list's files
		/// that exist (read again on each call, so a termbase registered later is known), inactive until a project makes them
		/// active.</summary>
		public List<ITermbase> Termbases {
			get {
				foreach (string provider in Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TermbaseProvidersKey)) {
					var url = new Url(provider);
					if (!mTermbases.Any(t => t.SourceUrl.EqualsPlain(url)) && url.DoesFileExist())
						mTermbases.Add(new Termbase(url, true) { IsActive = false });
				}
				return mTermbases;
			}
		}

		/// <summary>The termbases the project uses: those it made active.</summary>
		public IEnumerable<Termbase> ReferenceTermbases { get { return Termbases.OfType<Termbase>().Where(t => t.IsActive); } }

		/// <summary>Adds a local termbase file, made empty when it does not exist.</summary>
		public Termbase AddTermbaseWithName(string path) {
			var termbase = new Termbase(new Url(path), true);
			Termbases.Add(termbase);
			if (!termbase.SourceUrl.DoesFileExist())
				termbase.Save(termbase.SourceUrl);
			return termbase;
		}

		/// <summary>Adds a server termbase (a plain stand-in: no terms).</summary>
		public Termbase AddServerTermbaseWithName(IUrl url) {
			var termbase = new Termbase(url, false);
			Termbases.Add(termbase);
			return termbase;
		}

		public IEnumerable<KeyValuePair<string, ITermbaseEntry>> SearchInTermbases(string text, string sourceLanguage, string targetLanguage) {
			return ReferenceTermbases.OrderByDescending(t => t.Rank).SelectMany(t => t.Search(text, sourceLanguage, targetLanguage)).ToList();
		}

		public void Dispose() { }
	}

	public static class TBXFile {
		public const string Extension = "tbx";
	}

	/// <summary>A termbase and a TBX file.</summary>
	public class TbxController : Controller {
		public Termbase Termbase { get; set; }
		public IUrl Url { get; set; }
	}

	/// <summary>Writes a termbase to a TBX file.</summary>
	public class TBXExportController : TbxController {
		public void Export() {
			Termbase.Save(Url);
		}
	}
}
