// A stand-in for the maker's kit TELTATRO.XmlKit: the sentence segmenter. It wraps each sentence of the text blocks of
// an XML/XHTML document (paragraphs, headings, list items, cells...) in a TorbeTra:segment element and writes the
// count as TorbeTra:segmentCount on the root. Sentences end at . ! ? followed by white space; a sentence is never cut
// inside an inline element.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit {
	public class XmlSegmenter {
		/// <summary>Elements whose text is one block (a translation unit).</summary>
		public static readonly string[] BlockElements = {
			"p", "h1", "h2", "h3", "h4", "h5", "h6", "li", "td", "th", "dt", "dd", "title", "caption", "figcaption",
			"div", "pre", "blockquote", "label", "option", "button", "legend", "summary"
		};
		static readonly Regex sSentenceEnd = new Regex(@"(?<=[.!?])\s+(?=\S)", RegexOptions.Compiled);

		readonly string mLanguage;
		readonly XmlNamespaceManager mNamespaceManager;

		XmlSegmenter(string language) {
			mLanguage = language;
			mNamespaceManager = new XmlNamespaceManager(new NameTable());
			mNamespaceManager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);
			mNamespaceManager.AddNamespace("MadCap", XmlDocumentWrapper.MadCapURI);
			mNamespaceManager.AddNamespace("xhtml", "http://www.w3.org/1999/xhtml");
		}

		/// <summary>A segmenter for the language and kind of file.</summary>
		public static XmlSegmenter Create(string language, IUrl url) {
			return new XmlSegmenter(language);
		}

		public static XmlSegmenter Create(string language) {
			return new XmlSegmenter(language);
		}

		public string Language { get { return mLanguage; } }

		/// <summary>Knows the prefixes TorbeTra, MadCap and xhtml.</summary>
		public XmlNamespaceManager NamespaceManager { get { return mNamespaceManager; } }

		/// <summary>True when the document already holds segment tags.</summary>
		public static bool IsSegmentedDocument(XmlDocument doc) {
			return doc.DocumentElement != null && doc.DocumentElement.SelectNodes("//*[local-name()='segment']").Cast<XmlElement>()
				.Any(e => e.NamespaceURI == XmlDocumentWrapper.TorbeTraURI || e.NamespaceURI == XmlDocumentWrapper.MadCapURI || e.Prefix == "TorbeTra" || e.Prefix == "MadCap");
		}

		/// <summary>Splits plain text into sentences (the white space between them dropped).</summary>
		public static IList<string> SplitSentences(string text) {
			return sSentenceEnd.Split(text ?? string.Empty).Where(s => s.Length > 0).ToList();
		}

		/// <summary>True for a block element that holds text of its own and no other block.</summary>
		public static bool IsLeafBlock(XmlElement element) {
			if (!BlockElements.Contains(element.LocalName.ToLowerInvariant()))
				return false;
			if (element.SelectNodes(".//*").Cast<XmlElement>().Any(e => BlockElements.Contains(e.LocalName.ToLowerInvariant())))
				return false;
			return element.InnerText.Trim().Length > 0;
		}

		/// <summary>Segments the document in place and returns it.</summary>
		public XmlDocument Segment(XmlDocument doc) {
			if (doc.DocumentElement == null || IsSegmentedDocument(doc))
				return doc;
			int count = 0;
			foreach (XmlElement block in doc.DocumentElement.SelectNodes("//*").Cast<XmlElement>().Where(IsLeafBlock).ToList())
				count += SegmentBlock(block);
			doc.DocumentElement.SetTorbeTraAttribute("segmentCount", count);
			return doc;
		}

		int SegmentBlock(XmlElement block) {
			XmlDocument doc = block.OwnerDocument;
			var groups = new List<List<XmlNode>>();
			var current = new List<XmlNode>();
			foreach (XmlNode child in block.ChildNodes.Cast<XmlNode>().ToList()) {
				var text = child as XmlText;
				if (text == null) {
					current.Add(child);
					continue;
				}
				string value = text.Value;
				int start = 0;
				foreach (Match boundary in sSentenceEnd.Matches(value)) {
					XmlText piece = doc.CreateTextNode(value.Substring(start, boundary.Index - start));
					block.InsertBefore(piece, child);
					current.Add(piece);
					groups.Add(current);
					current = new List<XmlNode>();
					block.InsertBefore(doc.CreateWhitespace(boundary.Value.Replace("\u00a0", " ")), child);
					start = boundary.Index + boundary.Length;
				}
				XmlText rest = doc.CreateTextNode(value.Substring(start));
				block.InsertBefore(rest, child);
				current.Add(rest);
				block.RemoveChild(child);
			}
			groups.Add(current);
			int count = 0;
			foreach (List<XmlNode> group in groups) {
				// leading and trailing white space stays outside the segment
				while (group.Count > 0 && group[0] is XmlText && group[0].Value.Trim().Length == 0)
					group.RemoveAt(0);
				while (group.Count > 0 && group[group.Count - 1] is XmlText && group[group.Count - 1].Value.Trim().Length == 0)
					group.RemoveAt(group.Count - 1);
				if (group.Count == 0 || string.Concat(group.Select(n => n.InnerText)).Trim().Length == 0)
					continue;
				XmlElement segment = doc.CreateElement("TorbeTra", "segment", XmlDocumentWrapper.TorbeTraURI);
				block.InsertBefore(segment, group[0]);
				foreach (XmlNode node in group)
					segment.AppendChild(node);
				count++;
			}
			return count;
		}
	}
}
