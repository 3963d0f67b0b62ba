// A stand-in for the maker's kit TELTATRO.HtmlKit: HTML read with HtmlAgilityPack (the NuGet package) and handed on
// as well-formed XML.
using System;
using System.IO;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.HtmlKit {
	public class HtmlException : Exception {
		public HtmlException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>An HTML document (HtmlAgilityPack's) that can be turned into XML.</summary>
	public class HtmlDocument {
		readonly HtmlAgilityPack.HtmlDocument mDocument = new HtmlAgilityPack.HtmlDocument { OptionOutputAsXml = true, OptionFixNestedTags = true };

		public void Load(IUrl url, Encoding encoding) {
			try {
				mDocument.Load(url.ToFileSystemPath(), encoding);
			} catch (Exception e) {
				throw new HtmlException("Cannot read " + url.Name + ": " + e.Message, e);
			}
		}

		/// <summary>The document as XML (HtmlAgilityPack's XML output).</summary>
		public XmlDocument ToXmlDocument() {
			try {
				var text = new StringWriter();
				mDocument.Save(text);
				var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
				using (var reader = XmlReader.Create(new StringReader(text.ToString()), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
					doc.Load(reader);
				return doc;
			} catch (XmlException e) {
				throw new HtmlException("The HTML does not make well-formed XML: " + e.Message, e);
			}
		}
	}

	/// <summary>Extension lists of HTML and Doc-To-Help files.</summary>
	public static class FileExtensions {
		public const string HtmlFile = "htm;html";
		public const string DocToHelpXmlTopics = "xhtml;xml";
	}
}
