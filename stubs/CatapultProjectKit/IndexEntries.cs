// A stand-in for the maker's kit TELTATRO.CatapultProjectKit: index keywords and concepts of a Flare project. The
// global index is a tree of entries (a keyword "a:b" is entry b below a) with the files that link to each; the
// global concept set is a list of concepts with their files. The computers fill both from the project's topics,
// snippets and master pages (MadCap:keyword and MadCap:concept term attributes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultProjectKit {
	/// <summary>One entry of an index: a term, its subentries and the files that link to it.</summary>
	public class IndexEntry {
		public IndexEntry(string term, IndexEntry parent) {
			Term = term;
			Parent = parent;
		}

		public string Term { get; private set; }
		public IndexEntry Parent { get; private set; }
		public List<IndexEntry> Subentries { get; } = new List<IndexEntry>();
		public UrlList Links { get; } = new UrlList();

		/// <summary>The subentry with the term, made (in sorted place) when there is none.</summary>
		public IndexEntry AquireEntry(string term, IComparer<string> comparer, object tag) {
			comparer = comparer ?? StringComparer.InvariantCultureIgnoreCase;
			IndexEntry entry = Subentries.FirstOrDefault(e => comparer.Compare(e.Term, term) == 0);
			if (entry != null)
				return entry;
			entry = new IndexEntry(term, this);
			int at = Subentries.FindIndex(e => comparer.Compare(e.Term, term) > 0);
			Subentries.Insert(at < 0 ? Subentries.Count : at, entry);
			return entry;
		}

		public void AddLink(object tag, IUrl url, StringList conditions, StringList sortAs, StringComparer comparer) {
			Links.AddUnique(url);
		}

		/// <summary>Reads &lt;IndexEntry Term="..."&gt;&lt;Link Url="..."/&gt;&lt;IndexEntry .../&gt;&lt;/IndexEntry&gt;.</summary>
		public void LoadXml(XmlNode node, IUrl baseUrl, StringComparer comparer) {
			Term = node.GetAttributeString("Term", Term);
			foreach (XmlNode link in node.LookupChildren("Link"))
				Links.AddUnique(link.GetAttributeUrl("Url", baseUrl, null));
			foreach (XmlNode child in node.LookupChildren("IndexEntry")) {
				var entry = new IndexEntry(null, this);
				entry.LoadXml(child, baseUrl, comparer);
				Subentries.Add(entry);
			}
		}

		public XmlNode ToXml(XmlNode parent, IUrl baseUrl) {
			XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
			XmlElement node = doc.CreateElement("IndexEntry");
			if (Term != null)
				node.SetAttribute("Term", Term);
			foreach (IUrl link in Links)
				node.AppendChild(doc.CreateElement("Link")).SetAttribute("Url", baseUrl, link);
			foreach (IndexEntry entry in Subentries)
				node.AppendChild(entry.ToXml(node, baseUrl));
			return node;
		}
	}

	/// <summary>A concept (an A-link name) and the files that hold it.</summary>
	public class ConceptEntry {
		public ConceptEntry(string term, string definition) {
			Term = term;
			Definition = definition;
		}

		public string Term { get; private set; }
		public string Definition { get; private set; }
		public UrlList Links { get; } = new UrlList();

		public void AddLink(object tag, IUrl url, StringList conditions, StringList sortAs) {
			Links.AddUnique(url);
		}

		public void LoadXml(XmlNode node, IUrl baseUrl) {
			Term = node.GetAttributeString("Term", Term);
			foreach (XmlNode link in node.LookupChildren("Link"))
				Links.AddUnique(link.GetAttributeUrl("Url", baseUrl, null));
		}

		public XmlNode ToXml(XmlNode parent, IUrl baseUrl) {
			XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
			XmlElement node = doc.CreateElement("Concept");
			node.SetAttribute("Term", Term ?? string.Empty);
			foreach (IUrl link in Links)
				node.AppendChild(doc.CreateElement("Link")).SetAttribute("Url", baseUrl, link);
			return node;
		}
	}

	/// <summary>A keyword as found in a file: its levels, conditions, sort-as values and position.</summary>
	public class IndexCacheEntry {
		public IndexCacheEntry(StringList levels, StringList conditions, StringList sortAs, int position) {
			Levels = levels;
			Conditions = conditions;
			SortAs = sortAs;
			Position = position;
		}

		public StringList Levels { get; set; }
		public StringList Conditions { get; set; }
		public StringList SortAs { get; set; }
		public int Position { get; set; }

		public override string ToString() { return string.Join(":", Levels); }
	}

	public class ConceptCacheEntry {
		public ConceptCacheEntry(string term, StringList conditions, StringList sortAs, int position) {
			Term = term;
			Conditions = conditions;
			SortAs = sortAs;
			Position = position;
		}

		public string Term { get; set; }
		public StringList Conditions { get; set; }
		public StringList SortAs { get; set; }
		public int Position { get; set; }

		public override string ToString() { return Term; }
	}

	/// <summary>The keywords of a file; ToString gives them ';'-separated (as kept in the cache).</summary>
	public class IndexCacheEntryCollection : List<IndexCacheEntry> {
		public override string ToString() { return string.Join(";", this.Select(e => e.ToString())); }
	}

	public class ConceptCacheEntryCollection : List<ConceptCacheEntry> {
		public override string ToString() { return string.Join(";", this.Select(e => e.ToString())); }
	}

	/// <summary>A project's index: the root entry and, per file, its keywords.</summary>
	public class CatapultGlobalIndex {
		internal CatapultGlobalIndex(CatapultProject project) {
			Project = project;
		}

		public CatapultProject Project { get; private set; }
		public IndexEntry RootEntry { get; internal set; } = new IndexEntry(null, null);
		public Dictionary<IUrl, string> FilesWithKeywords { get; } = new Dictionary<IUrl, string>();
		internal bool Computed { get; set; }
	}

	/// <summary>A project's concepts: the entries and, per file, its concepts.</summary>
	public class CatapultGlobalConceptSet {
		internal CatapultGlobalConceptSet(CatapultProject project) {
			Project = project;
		}

		public CatapultProject Project { get; private set; }
		public List<ConceptEntry> Entries { get; } = new List<ConceptEntry>();
		public Dictionary<IUrl, string> FilesWithALinkNames { get; } = new Dictionary<IUrl, string>();
		internal bool Computed { get; set; }
	}

	/// <summary>Fills a global index from the project's content files.</summary>
	public class GlobalIndexComputer {
		readonly CatapultGlobalIndex mIndex;

		public GlobalIndexComputer(CatapultGlobalIndex index) {
			mIndex = index;
		}

		public ExecContext ExecContext { get; set; } = new ExecContext();

		public void ComputeGlobalIndex() {
			mIndex.RootEntry = new IndexEntry(null, null);
			mIndex.FilesWithKeywords.Clear();
			foreach (CatapultFile file in mIndex.Project.LoadContentFiles()) {
				var entries = new IndexCacheEntryCollection();
				foreach (XmlElement keyword in file.KeywordLinkNodes.Cast<XmlElement>()) {
					foreach (string term in keyword.GetAttribute("term").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
						var levels = new StringList(term, ':');
						entries.Add(new IndexCacheEntry(levels, keyword.GetAttributeStringList("MadCap:conditions", ','), new StringList(), -1));
						IndexEntry entry = mIndex.RootEntry;
						foreach (string level in levels)
							entry = entry.AquireEntry(level, StringComparer.InvariantCultureIgnoreCase, null);
						entry.AddLink(null, file.SourceUrl, null, null, null);
					}
				}
				if (entries.Count > 0)
					mIndex.FilesWithKeywords[file.SourceUrl] = entries.ToString();
			}
			// index link files (Project/Advanced/*.flixl: <IndexLink Term="..."/>) hold keywords too
			foreach (IUrl url in new FileSystem().CollectFiles(mIndex.Project.ProjectDataFolder, "*." + CatapultIndexLinkFile.ExtensionList, FileTreeOperation.Recursive)) {
				var links = new CatapultIndexLinkFile(mIndex.Project);
				links.Load(url);
				var terms = links.XmlRoot == null ? new List<string>() : links.XmlRoot.SelectNodes("//*[@Term]").Cast<XmlElement>().Select(e => e.GetAttribute("Term")).ToList();
				if (terms.Count > 0)
					mIndex.FilesWithKeywords[url] = string.Join(";", terms);
			}
			mIndex.Computed = true;
		}
	}

	/// <summary>Fills a global concept set from the project's content files.</summary>
	public class GlobalConceptSetComputer {
		readonly CatapultGlobalConceptSet mSet;

		public GlobalConceptSetComputer(CatapultGlobalConceptSet set) {
			mSet = set;
		}

		public ExecContext ExecContext { get; set; } = new ExecContext();

		public void Compute() {
			mSet.Entries.Clear();
			mSet.FilesWithALinkNames.Clear();
			foreach (CatapultFile file in mSet.Project.LoadContentFiles()) {
				var terms = new ConceptCacheEntryCollection();
				foreach (XmlElement concept in file.ConceptLinkNodes.Cast<XmlElement>()) {
					foreach (string term in concept.GetAttribute("term").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
						terms.Add(new ConceptCacheEntry(term, new StringList(), new StringList(), -1));
						ConceptEntry entry = mSet.Entries.FirstOrDefault(e => string.Equals(e.Term, term, StringComparison.OrdinalIgnoreCase));
						if (entry == null)
							mSet.Entries.Add(entry = new ConceptEntry(term, null));
						entry.AddLink(null, file.SourceUrl, null, null);
					}
				}
				if (terms.Count > 0)
					mSet.FilesWithALinkNames[file.SourceUrl] = terms.ToString();
			}
			mSet.Entries.Sort((a, b) => string.Compare(a.Term, b.Term, StringComparison.OrdinalIgnoreCase));
			mSet.Computed = true;
		}
	}
}
