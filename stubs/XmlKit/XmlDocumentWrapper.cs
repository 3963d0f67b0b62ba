// A stand-in for the maker's kit TELTATRO.XmlKit: loading and saving XML documents through URLs (XHTML with its
// doctype, without DTD fetching), URL lists (manifests), the kind of a Flare XML file, the text-level helpers that
// strip segment tags and CDATA, and the diff marks a diff leaves on nodes.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit {
	/// <summary>What a diff found for a node, file or entry.</summary>
	public enum XmlDiffStatus {
		None,
		/// <summary>The same as None ("no difference"): the differ compares with None, the property caches with Equal.</summary>
		Equal = None,
		New,
		NewItem,
		Added,
		Changed,
		NewFile,
		SameAsTarget,
		Processed,
		Invalid
	}

	/// <summary>Kinds of Flare XML files that are not content.</summary>
	public enum KnownXmlFileType {
		Unknown,
		Content,
		ProjectFolder,
		TocCollection,
		TocFolder,
		Resource
	}

	public static class XmlDocumentWrapper {
		/// <summary>The namespace of the program's own attributes and elements (prefix TorbeTra).</summary>
		public const string TorbeTraURI = "http://www.torbetra.example/Schemas/TorbeTra.xsd";
		/// <summary>The namespace of Flare's elements and attributes (prefix MadCap).</summary>
		public const string MadCapURI = "http://www.madcapsoftware.com/Schemas/MadCap.xsd";

		static XmlReaderSettings ReaderSettings {
			get { return new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }; }
		}

		/// <summary>Loads a document, keeping whitespace; a doctype is read but its DTD is not fetched.</summary>
		public static void Load(XmlDocument doc, IUrl url) {
			doc.PreserveWhitespace = true;
			doc.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(url.ToFileSystemPath(), ReaderSettings))
				doc.Load(reader);
		}

		/// <summary>Loads a document and drops its doctype.</summary>
		public static void LoadWithoutDocType(XmlDocument doc, IUrl url) {
			Load(doc, url);
			if (doc.DocumentType != null)
				doc.RemoveChild(doc.DocumentType);
		}

		public static void Save(XmlDocument doc, IUrl url) {
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			FileSystem.Shared.TrySetReadOnly(url, false);
			using (var writer = XmlWriter.Create(url.ToFileSystemPath(), new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
				doc.Save(writer);
		}

		/// <summary>Saves XHTML: empty elements that HTML does not allow to be empty are written with an end tag.</summary>
		public static void SaveAsXhtml(XmlDocument doc, IUrl url) {
			foreach (XmlElement element in doc.SelectNodes("//*").Cast<XmlElement>())
				if (!element.HasChildNodes && !IsVoidHtmlElement(element.LocalName))
					element.IsEmpty = false;
			Save(doc, url);
		}

		static bool IsVoidHtmlElement(string name) {
			return new[] { "br", "hr", "img", "meta", "link", "input", "col", "area", "base", "param" }.Contains(name.ToLowerInvariant());
		}

		/// <summary>Saves with a doctype for the root (an XHTML doctype for "html").</summary>
		public static void SaveWithDocType(XmlDocument doc, string rootName, IUrl url) {
			if (doc.DocumentType == null) {
				XmlDocumentType type = rootName == "html"
					? doc.CreateDocumentType("html", "-//W3C//DTD XHTML 1.0 Transitional//EN", "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd", null)
					: doc.CreateDocumentType(rootName, null, null, null);
				doc.InsertBefore(type, doc.DocumentElement);
			}
			SaveAsXhtml(doc, url);
		}

		public static MemoryStream SaveToMemory(XmlDocument doc) {
			return SaveToMemory(doc, new UTF8Encoding(false));
		}

		public static MemoryStream SaveToMemory(XmlDocument doc, Encoding encoding) {
			return doc.SaveToMemory(encoding);
		}

		/// <summary>True when the file is well-formed XML.</summary>
		public static bool IsXmlFile(IUrl url) {
			if (url == null || !url.DoesFileExist())
				return false;
			try {
				using (XmlReader reader = XmlReader.Create(url.ToFileSystemPath(), ReaderSettings))
					while (reader.Read()) { }
				return true;
			} catch (XmlException) {
				return false;
			}
		}

		public static bool IsXhtml(XmlDocument doc) {
			return doc.DocumentElement != null && doc.DocumentElement.LocalName.Equals("html", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The kind of a Flare XML file, from its root element.</summary>
		public static KnownXmlFileType GetFileType(IUrl url) {
			try {
				using (XmlReader reader = XmlReader.Create(url.ToFileSystemPath(), ReaderSettings)) {
					reader.MoveToContent();
					switch (reader.LocalName) {
						case "CatapultProject": return KnownXmlFileType.ProjectFolder;
						case "CatapultTocCollection": return KnownXmlFileType.TocCollection;
						case "CatapultToc": return KnownXmlFileType.TocFolder;
						case "CatapultResource": case "CatapultTarget": case "CatapultVariableSet": return KnownXmlFileType.Resource;
						case "html": return KnownXmlFileType.Content;
						default: return KnownXmlFileType.Unknown;
					}
				}
			} catch (XmlException) {
				return KnownXmlFileType.Unknown;
			}
		}

		/// <summary>Reads a list of URLs saved by SaveUrlList (relative ones stay relative).</summary>
		public static UrlList LoadUrlList(IUrl url) {
			var doc = new XmlDocument();
			Load(doc, url);
			return new UrlList(doc.DocumentElement.LookupChildren("Url").Select(n => (IUrl)new Url(n.InnerText)));
		}

		/// <summary>Writes URLs as &lt;UrlList&gt;&lt;Url&gt;path&lt;/Url&gt;...&lt;/UrlList&gt;.</summary>
		public static void SaveUrlList(UrlList list, IUrl url) {
			var doc = new XmlDocument();
			XmlElement root = doc.CreateElement("UrlList");
			doc.AppendChild(root);
			foreach (IUrl item in list)
				root.AddChild("Url").InnerText = item.PlainPath;
			Save(doc, url);
		}
	}

	/// <summary>Text-level helpers on XML markup.</summary>
	public static class XmlStringHelpers {
		static readonly Regex sSegmentTag = new Regex(@"</?(TorbeTra|MadCap):segment\b[^>]*>", RegexOptions.Compiled);
		static readonly Regex sSegmentAttribute = new Regex(@"\s(TorbeTra|MadCap):segmentCount=""[^""]*""", RegexOptions.Compiled);
		static readonly Regex sWhitespaceCData = new Regex(@"<!\[CDATA\[(\s*)\]\]>", RegexOptions.Compiled);
		static readonly Regex sCData = new Regex(@"<!\[CDATA\[(.*?)\]\]>", RegexOptions.Compiled | RegexOptions.Singleline);

		/// <summary>Removes segment tags (and the segment count) that the segmenter put in.</summary>
		public static string RemoveSegmentTags(string xml) {
			return sSegmentAttribute.Replace(sSegmentTag.Replace(xml ?? string.Empty, string.Empty), string.Empty);
		}

		/// <summary>CDATA sections that hold only whitespace become that whitespace.</summary>
		public static string ReplaceWhitespaceCDataWithText(string xml) {
			return sWhitespaceCData.Replace(xml ?? string.Empty, "$1");
		}

		/// <summary>Every CDATA section becomes escaped text.</summary>
		public static string ReplaceTextCDataWithText(string xml) {
			return sCData.Replace(xml ?? string.Empty, m => System.Security.SecurityElement.Escape(m.Groups[1].Value));
		}
	}
}
