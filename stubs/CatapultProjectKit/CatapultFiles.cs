// A stand-in for the maker's kit TELTATRO.CatapultProjectKit: the files of a Flare project, each an XML file read and
// written for real: topics, snippets, master pages and page layouts (XHTML with MadCap:keyword, MadCap:concept and
// MadCap:variable elements), targets, TOCs, variable sets, index link files, search filter sets, file tag sets, and
// the extension lists of the other kinds. A file's tags and conditions are kept in its property file ("x.htm.props").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultProjectKit {
	/// <summary>A Flare file: its XML document, loaded from a URL.</summary>
	public class CatapultFile : IDisposable {
		public CatapultFile() { }

		public CatapultFile(CatapultProject project) {
			Project = project;
		}

		public CatapultProject Project { get; private set; }
		public IUrl SourceUrl { get; private set; }
		public XmlDocument Document { get; private set; }
		public XmlElement XmlRoot { get { return Document == null ? null : Document.DocumentElement; } }
		/// <summary>What went wrong when the file was loaded; null when it loaded.</summary>
		public Exception XmlLoadException { get; private set; }

		public virtual void Load(IUrl url) {
			SourceUrl = url;
			XmlLoadException = null;
			try {
				var doc = new XmlDocument();
				XmlDocumentWrapper.Load(doc, url);
				Document = doc;
			} catch (Exception e) {
				XmlLoadException = e;
				Document = null;
			}
		}

		/// <summary>Takes a node as the file's content (a copy in a document of its own).</summary>
		public virtual void LoadNode(XmlNode node, IUrl url) {
			SourceUrl = url;
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.AppendChild(doc.ImportNode(node, true));
			Document = doc;
		}

		public virtual void Save() {
			if (Document != null)
				XmlDocumentWrapper.Save(Document, SourceUrl);
		}

		/// <summary>A property of the file: an attribute of its root (any prefix), the title element for "title", or a
		/// value in its property file.</summary>
		public string LookupFileProperty(string name, string defaultValue) {
			if (XmlRoot != null) {
				XmlAttribute attribute = XmlRoot.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.LocalName == name);
				if (attribute != null)
					return attribute.Value;
				if (name == "title") {
					XmlNode title = XmlRoot.LookupDecendants("title").Cast<XmlNode>().FirstOrDefault();
					if (title != null && title.InnerText.Trim().Length > 0)
						return title.InnerText.Trim();
				}
			}
			string value = CatapultProject.ReadFileProperty(SourceUrl, name);
			return value ?? defaultValue;
		}

		/// <summary>The file's tags ("Set.Tag"), from its property file.</summary>
		public StringList FileTags {
			get { return new StringList(CatapultProject.ReadFileProperty(SourceUrl, "FileTags"), ';'); }
		}

		#region Links
		public List<XmlNode> KeywordLinkNodes { get; private set; } = new List<XmlNode>();
		public List<XmlNode> ConceptLinkNodes { get; private set; } = new List<XmlNode>();
		/// <summary>The variables the file uses ("Set.Name"): MadCap:variable elements and [%=Set.Name%] references.</summary>
		public StringList Variables { get; private set; } = new StringList();

		/// <summary>Finds the file's keyword, concept and variable elements.</summary>
		public void CacheLinkSet() {
			KeywordLinkNodes = new List<XmlNode>();
			ConceptLinkNodes = new List<XmlNode>();
			Variables = new StringList();
			if (XmlRoot == null)
				return;
			foreach (XmlElement e in XmlRoot.SelectNodes("//*").Cast<XmlElement>()) {
				if (e.LocalName == "keyword" && e.Prefix == "MadCap")
					KeywordLinkNodes.Add(e);
				else if (e.LocalName == "concept" && e.Prefix == "MadCap")
					ConceptLinkNodes.Add(e);
				else if (e.LocalName == "variable" && e.Prefix == "MadCap")
					Variables.AddUnique(e.GetAttribute("name"));
			}
			// a TOC, a target or an attribute names a variable as [%=Set.Name%]
			foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(Document.OuterXml, @"\[%=([^%\]]+)%\]"))
				Variables.AddUnique(m.Groups[1].Value);
		}

		/// <summary>Renames keyword (or concept) terms below the node; returns how many terms changed.</summary>
		public int RenameIndexLink(XmlNode root, bool concepts, IDictionary<string, string> changes, bool ignoreCase) {
			int count = 0;
			foreach (XmlElement e in root.SelectNodes(".//*").Cast<XmlElement>().Where(x => x.Prefix == "MadCap" && x.LocalName == (concepts ? "concept" : "keyword"))) {
				var terms = e.GetAttribute("term").Split(';').ToList();
				for (int i = 0; i < terms.Count; i++) {
					string key = changes.Keys.FirstOrDefault(k => string.Equals(k, terms[i], ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
					if (key != null && changes[key] != terms[i]) {
						terms[i] = changes[key];
						count++;
					}
				}
				e.SetAttribute("term", string.Join(";", terms));
			}
			return count;
		}
		#endregion

		public void Dispose() {
			Document = null;
		}
	}

	public class CatapultTopicFile : CatapultFile {
		public const string HtmlExtensionList = "htm;html;xhtml";
		public const string DitaExtensionList = "dita";
		public const string ExtensionList = HtmlExtensionList + ";" + DitaExtensionList;
		public const string FilePatterns = "*.htm;*.html;*.xhtml;*.dita";
		public CatapultTopicFile(CatapultProject project) : base(project) { }
	}

	public class CatapultSnippetFile : CatapultFile {
		public const string ExtensionList = "flsnp";
		public const string FilePatterns = "*.flsnp";
		public CatapultSnippetFile(CatapultProject project) : base(project) { }
	}

	public class CatapultMasterPageFile : CatapultFile {
		public const string ExtensionList = "flmsp";
		public const string FilePatterns = "*.flmsp";
		public CatapultMasterPageFile(CatapultProject project) : base(project) { }
	}

	public class CatapultPageLayoutFile : CatapultFile {
		public const string ExtensionList = "flpgl";
		public const string FilePatterns = "*.flpgl";
		public CatapultPageLayoutFile(CatapultProject project) : base(project) { }
	}

	public class CatapultCssFile : CatapultFile {
		public const string ExtensionList = "css";
		public const string FilePatterns = "*.css";
		public CatapultCssFile(CatapultProject project) : base(project) { }
		/// <summary>A style sheet is no XML: only its URL is kept.</summary>
		public override void Load(IUrl url) { LoadNode(new XmlDocument().CreateElement("stylesheet"), url); }
	}

	public class CatapultPictureFile : CatapultFile {
		public const string ExtensionList = "png;jpg;jpeg;gif;bmp;tif;tiff;svg;emf;wmf";
		public const string FilePatterns = "*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.svg;*.emf;*.wmf";
		public CatapultPictureFile(CatapultProject project) : base(project) { }
		/// <summary>A picture is no XML: only its URL is kept.</summary>
		public override void Load(IUrl url) { LoadNode(new XmlDocument().CreateElement("picture"), url); }
	}

	/// <summary>A TOC: &lt;CatapultToc&gt; with &lt;TocEntry Link="/Content/x.htm" conditions="..."&gt; entries.</summary>
	public class CatapultTocFile : CatapultFile {
		public const string ExtensionList = "fltoc";
		public const string FilePatterns = "*.fltoc";
		public CatapultTocFile(CatapultProject project) : base(project) { }
	}

	/// <summary>A target: &lt;CatapultTarget Type="..." MasterToc="..." ConditionTagExpression="..."&gt; with variable
	/// overrides &lt;Variables&gt;&lt;Variable Name="Set.Name"&gt;value&lt;/Variable&gt;.</summary>
	public class CatapultTargetFile : CatapultFile {
		public const string Extension = "fltar";
		public const string ExtensionList = "fltar";
		public const string FilePatterns = "*.fltar";
		public CatapultTargetFile(CatapultProject project) : base(project) { }

		public string Type { get { return LookupAttribute("Type"); } }

		public string LookupAttribute(string name) {
			return XmlRoot == null ? null : XmlRoot.GetAttributeString(name, null);
		}

		public CatapultTocFile LoadMasterToc() {
			string toc = LookupAttribute("MasterToc");
			if (string.IsNullOrEmpty(toc))
				throw new InvalidOperationException("The target " + SourceUrl.Name + " names no master TOC.");
			return Project.TryLoadToc(Project.ResolveProjectPath(toc));
		}

		/// <summary>The target's value of a variable; the project's when the target does not override it.</summary>
		public string LookupVariable(string set, string name, bool evaluate) {
			string longName = FileTagSetFile.FormatLongFileTag(set, name);
			XmlNode variable = XmlRoot == null ? null : XmlRoot.LookupDescendantsWithAttribute("Variable", "Name", longName).Cast<XmlNode>().FirstOrDefault();
			if (variable != null)
				return variable.InnerText;
			return Project == null ? null : Project.LookupVariable(set, name, evaluate);
		}
	}

	/// <summary>A variable set: &lt;CatapultVariableSet&gt;&lt;Variable Name="..."&gt;value&lt;/Variable&gt;.</summary>
	public class CatapultVariableSetFile : CatapultFile {
		public const string Extension = "flvar";
		public const string ExtensionList = "flvar";
		public const string FilePatterns = "*.flvar";
		public CatapultVariableSetFile(CatapultProject project) : base(project) { }
	}

	/// <summary>An index link file: &lt;IndexLinks&gt;&lt;IndexLink Term="..."/&gt;.</summary>
	public class CatapultIndexLinkFile : CatapultFile {
		public const string ExtensionList = "flixl";
		public CatapultIndexLinkFile(CatapultProject project) : base(project) { }

		public int RenameIndexLinks(string oldTerm, string newTerm, StringComparer comparer) {
			int count = 0;
			if (XmlRoot == null)
				return 0;
			foreach (XmlElement e in XmlRoot.SelectNodes("//*[@Term]").Cast<XmlElement>())
				if (comparer.Equals(e.GetAttribute("Term"), oldTerm) && e.GetAttribute("Term") != newTerm) {
					e.SetAttribute("Term", newTerm);
					count++;
				}
			return count;
		}
	}

	/// <summary>A search filter set: &lt;SearchFilterSet&gt;&lt;Filter Concepts="a;b"/&gt;.</summary>
	public class CatapultSearchFilterSetFile : CatapultFile {
		public const string ExtensionList = "flsfs";
		public CatapultSearchFilterSetFile(CatapultProject project) : base(project) { }

		public int RenameConcepts(IDictionary<string, string> changes, bool ignoreCase) {
			int count = 0;
			if (XmlRoot == null)
				return 0;
			foreach (XmlElement e in XmlRoot.SelectNodes("//*[@Concepts]").Cast<XmlElement>()) {
				var concepts = e.GetAttribute("Concepts").Split(';').ToList();
				for (int i = 0; i < concepts.Count; i++) {
					string key = changes.Keys.FirstOrDefault(k => string.Equals(k, concepts[i], ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
					if (key != null && changes[key] != concepts[i]) {
						concepts[i] = changes[key];
						count++;
					}
				}
				e.SetAttribute("Concepts", string.Join(";", concepts));
			}
			return count;
		}
	}

	public class CatapultBrowseSequenceFile : CatapultFile { public const string ExtensionList = "flbrs"; }
	public class CatapultGlossaryFile : CatapultFile { public const string ExtensionList = "flglo"; }
	public class CatapultSkinFile : CatapultFile { public const string ExtensionList = "flskn"; }
	public class CatapultSynonymFile : CatapultFile { public const string ExtensionList = "flsyn"; }
	public class CatapultAutoIndexFile : CatapultFile { public const string ExtensionList = "flaix"; }

	public class CatapultGlobalIndexFile : CatapultFile {
		/// <summary>The format version of the global index files the project kit writes.</summary>
		public const int FileFormatVersion = 1;
	}

	/// <summary>A file tag set: &lt;CatapultFileTagSet Type="Status"&gt;&lt;FileTag Name="Draft" Comment="..."/&gt;.
	/// A tag's long name is "Set.Tag".</summary>
	public class FileTagSetFile : CatapultFile {
		public const string ExtensionList = "flfts";

		public static string FormatLongFileTag(string set, string name) {
			return string.IsNullOrEmpty(set) ? name : set + "." + name;
		}

		public static void SplitLongFileTag(string longName, out string set, out string name) {
			int dot = (longName ?? string.Empty).IndexOf('.');
			set = dot < 0 ? string.Empty : longName.Substring(0, dot);
			name = dot < 0 ? longName : longName.Substring(dot + 1);
		}
	}
}
