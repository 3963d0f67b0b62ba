// A stand-in for the maker's kit TELTATRO.XliffKit: the filters between original files and XLIFF units.
// XML/XHTML: each text block becomes a unit; its inline elements become bpt/ept (paired) and ph (empty) codes that
// carry their markup; the skeleton holds the document with <TorbeTra:tu id="N"/> in each block. Index keywords and
// concepts (MadCap:keyword/concept term attributes, DITA indexterm) become untranslatable units, restored into the
// terms; a Flare TOC entry's Title becomes a unit, marked {TorbeTra:tu:N} in the skeleton's attribute.
// MIF: each <String `...'> becomes a unit; the skeleton has `TorbeTra:tu:N' in its place.
// Plain text: each paragraph becomes a unit; the skeleton has {TorbeTra:tu:N} in its place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit {
	static class XliffFilters {
		const string TextExtensions = "txt;properties;strings;sql;text";
		static readonly Regex sMifString = new Regex(@"<String `((?:[^'\\]|\\.)*)'>", RegexOptions.Compiled);
		static readonly Regex sTextPlaceholder = new Regex(@"\{TorbeTra:tu:(\d+)\}", RegexOptions.Compiled);
		static readonly Regex sMifPlaceholder = new Regex(@"`TorbeTra:tu:(\d+)'", RegexOptions.Compiled);

		/// <summary>One piece of a block: text, or an inline code with its markup.</summary>
		class Piece {
			public string Text;     // text, or null for a code
			public string Native;   // the code's markup
			public TagType Type;
			public int Id;
		}

		#region Extract
		public static void Extract(XliffFile xliff, IUrl file) {
			if (file.HasExtensionIn("mif")) {
				ExtractMif(xliff, file);
			} else if (file.HasExtensionIn(TextExtensions) || !XmlDocumentWrapper.IsXmlFile(file)) {
				if (!file.HasExtensionIn(TextExtensions))
					throw new NotSupportedException("There is no filter for " + file.Name + ": it is neither XML, MIF nor plain text.");
				ExtractText(xliff, file);
			} else {
				ExtractXml(xliff, file);
			}
		}

		static void ExtractXml(XliffFile xliff, IUrl file) {
			xliff.SetDataType("xml");
			var doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, file);
			bool xhtml = XmlDocumentWrapper.IsXhtml(doc);
			// reference units: index keywords and concepts (a term attribute holds several, separated by ';')
			foreach (XmlElement element in doc.SelectNodes("//*").Cast<XmlElement>()) {
				string restype = ReferenceType(element);
				if (restype == null)
					continue;
				string term = element.LocalName == "indexterm" ? element.InnerText.Trim() : element.GetAttribute("term");
				foreach (string part in element.LocalName == "indexterm" ? new[] { term } : term.Split(';'))
					if (part.Trim().Length > 0)
						xliff.AddUnit(Reference(part.Trim(), restype));
			}
			// Flare TOC entries: each title is a unit, marked in the skeleton's attribute
			foreach (XmlElement entry in doc.SelectNodes("//TocEntry[normalize-space(@Title)!='']").Cast<XmlElement>()) {
				TranslationUnit unit = MakeUnit(new List<Piece> { new Piece { Text = entry.GetAttribute("Title") } });
				xliff.AddUnit(unit);
				entry.SetAttribute("Title", "{TorbeTra:tu:" + unit.ID + "}");
			}
			var blocks = FindBlocks(doc.DocumentElement, xhtml);
			foreach (XmlElement block in blocks) {
				var pieces = new List<Piece>();
				int nextId = 1;
				ReadPieces(block, pieces, ref nextId);
				TranslationUnit unit = MakeUnit(pieces);
				xliff.AddUnit(unit);
				while (block.HasChildNodes)
					block.RemoveChild(block.FirstChild);
				XmlElement mark = doc.CreateElement("TorbeTra", "tu", XmlDocumentWrapper.TorbeTraURI);
				mark.SetAttribute("id", unit.ID);
				block.AppendChild(mark);
			}
			XmlDocumentWrapper.Save(doc, xliff.Skeleton);
		}

		/// <summary>The restype of the reference units an element's terms become; null for other elements.</summary>
		static string ReferenceType(XmlElement element) {
			return element.LocalName == "keyword" ? "x-keyword" : element.LocalName == "concept" ? "x-concept" : element.LocalName == "indexterm" ? "x-index" : null;
		}

		static TranslationUnit Reference(string term, string restype) {
			var text = new TokenizedString(term);
			return new TranslationUnit {
				IsExcluded = true, Restype = restype,
				Source = new TranslatableContent { Segments = { new Segment(text) } },
				SegSource = new TranslatableContent { Segments = { new Segment(text) { ID = "1" } } },
				Target = new TranslatableContent { Segments = { new Segment(text) } },
				Gaps = new List<string> { string.Empty, string.Empty }
			};
		}

		/// <summary>The elements whose content is one unit: leaf blocks of XHTML, else (and for text outside blocks) the
		/// outermost elements with text of their own.</summary>
		static List<XmlElement> FindBlocks(XmlElement root, bool xhtml) {
			var blocks = new List<XmlElement>();
			Visit(root, xhtml, blocks);
			return blocks;
		}

		static bool HasOwnText(XmlElement element) {
			return element.ChildNodes.Cast<XmlNode>().Any(n => (n is XmlText || n is XmlCDataSection) && n.Value.Trim().Length > 0);
		}

		static void Visit(XmlElement element, bool xhtml, List<XmlElement> blocks) {
			string name = element.LocalName.ToLowerInvariant();
			if (name == "script" || name == "style" || element.GetAttribute("translate") == "no")
				return;
			bool block = xhtml ? XmlSegmenter.IsLeafBlock(element) : HasOwnText(element);
			if (!block && xhtml && HasOwnText(element) && !element.SelectNodes(".//*").Cast<XmlElement>().Any(XmlSegmenter.IsLeafBlock))
				block = true;
			if (block) {
				blocks.Add(element);
				return;
			}
			foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>().ToList())
				Visit(child, xhtml, blocks);
		}

		static void ReadPieces(XmlNode parent, List<Piece> pieces, ref int nextId) {
			foreach (XmlNode node in parent.ChildNodes) {
				if (node is XmlText || node is XmlWhitespace || node is XmlSignificantWhitespace || node is XmlCDataSection) {
					pieces.Add(new Piece { Text = node.Value });
					continue;
				}
				var element = node as XmlElement;
				if (element == null) {
					pieces.Add(new Piece { Native = node.OuterXml, Type = TagType.Placeholder, Id = nextId++ });
					continue;
				}
				int id = nextId++;
				if (!element.HasChildNodes) {
					pieces.Add(new Piece { Native = TagHelpers.StartTag(element, true), Type = TagType.Placeholder, Id = id });
					continue;
				}
				pieces.Add(new Piece { Native = TagHelpers.StartTag(element, false), Type = TagType.Open, Id = id });
				ReadPieces(element, pieces, ref nextId);
				pieces.Add(new Piece { Native = "</" + element.Name + ">", Type = TagType.Close, Id = id });
			}
		}

		/// <summary>A unit of the pieces: its source, and its seg-source cut at sentence ends outside inline elements.</summary>
		static TranslationUnit MakeUnit(List<Piece> pieces) {
			var segments = new List<List<Piece>>();
			var gaps = new List<string>();
			var current = new List<Piece>();
			int depth = 0;
			foreach (Piece piece in pieces) {
				if (piece.Text == null) {
					depth += piece.Type == TagType.Open ? 1 : piece.Type == TagType.Close ? -1 : 0;
					current.Add(piece);
					continue;
				}
				if (depth > 0) {
					current.Add(piece);
					continue;
				}
				List<string> sentences = SplitKeepingSpace(piece.Text);
				for (int i = 0; i < sentences.Count; i += 2) {
					current.Add(new Piece { Text = sentences[i] });
					if (i + 1 < sentences.Count) {
						segments.Add(current);
						current = new List<Piece>();
						gaps.Add(sentences[i + 1]);
					}
				}
			}
			segments.Add(current);
			// white space before the first and after the last segment is a gap of its own
			var result = new TranslatableContent();
			var allGaps = new List<string>();
			string lead = TakeSpace(segments.First(), true);
			allGaps.Add(lead);
			for (int i = 0; i < segments.Count; i++) {
				string trail = TakeSpace(segments[i], false);
				if (i > 0)
					allGaps[allGaps.Count - 1] += TakeSpace(segments[i], true);
				if (segments[i].Count == 0 || segments[i].All(p => p.Text != null && p.Text.Length == 0)) {
					allGaps[allGaps.Count - 1] += trail + (i < gaps.Count ? gaps[i] : string.Empty);
					continue;
				}
				result.Segments.Add(new Segment(ToTokenized(segments[i])) { ID = (result.Count + 1).ToString() });
				allGaps.Add(trail + (i < gaps.Count ? gaps[i] : string.Empty));
			}
			return new TranslationUnit {
				Source = new TranslatableContent { Segments = { new Segment(ToTokenized(pieces)) } },
				SegSource = result,
				Target = new TranslatableContent(),
				Gaps = allGaps
			};
		}

		static List<string> SplitKeepingSpace(string text) {
			var parts = new List<string>();
			int start = 0;
			foreach (Match boundary in Regex.Matches(text, @"(?<=[.!?])\s+(?=\S)")) {
				parts.Add(text.Substring(start, boundary.Index - start));
				parts.Add(boundary.Value);
				start = boundary.Index + boundary.Length;
			}
			parts.Add(text.Substring(start));
			return parts;
		}

		/// <summary>Takes the white space off the start (or end) of a segment's pieces and returns it.</summary>
		static string TakeSpace(List<Piece> pieces, bool atStart) {
			var taken = new StringBuilder();
			while (pieces.Count > 0) {
				Piece piece = atStart ? pieces[0] : pieces[pieces.Count - 1];
				if (piece.Text == null)
					break;
				string trimmed = atStart ? piece.Text.TrimStart() : piece.Text.TrimEnd();
				string space = atStart ? piece.Text.Substring(0, piece.Text.Length - trimmed.Length) : piece.Text.Substring(trimmed.Length);
				if (atStart) taken.Append(space); else taken.Insert(0, space);
				if (trimmed.Length > 0) {
					piece.Text = trimmed;
					break;
				}
				pieces.Remove(piece);
			}
			return taken.ToString();
		}

		static ITokenizedString ToTokenized(List<Piece> pieces) {
			var text = new StringBuilder();
			var tags = new List<ITagToken>();
			foreach (Piece piece in pieces) {
				if (piece.Text != null) {
					text.Append(piece.Text);
				} else {
					tags.Add(new TagToken(text.Length, piece.Native, piece.Type, piece.Id));
					text.Append(TagHelpers.PlaceholderMarker);
				}
			}
			return new TokenizedString(text.ToString(), tags);
		}

		static void ExtractMif(XliffFile xliff, IUrl file) {
			xliff.SetDataType("mif");
			string mif = File.ReadAllText(file.ToFileSystemPath());
			string skeleton = sMifString.Replace(mif, match => {
				string text = MifKit.MifCharCodeConverter.ToUnicodeString(match.Groups[1].Value, MifKit.MifCharSet.Unicode);
				if (text.Trim().Length == 0)
					return match.Value;
				TranslationUnit unit = MakeUnit(new List<Piece> { new Piece { Text = text } });
				xliff.AddUnit(unit);
				return "<String `TorbeTra:tu:" + unit.ID + "'>";
			});
			WriteText(xliff.Skeleton, skeleton);
		}

		static void ExtractText(XliffFile xliff, IUrl file) {
			xliff.SetDataType("plaintext");
			string text = File.ReadAllText(file.ToFileSystemPath());
			var skeleton = new StringBuilder();
			foreach (string part in Regex.Split(text, @"(\r?\n\s*\r?\n)")) {
				if (part.Trim().Length == 0 || Regex.IsMatch(part, @"^\r?\n\s*\r?\n$")) {
					skeleton.Append(part);
					continue;
				}
				string lead = part.Substring(0, part.Length - part.TrimStart().Length);
				string trail = part.Substring(part.TrimEnd().Length);
				TranslationUnit unit = MakeUnit(new List<Piece> { new Piece { Text = part.Trim() } });
				xliff.AddUnit(unit);
				skeleton.Append(lead).Append("{TorbeTra:tu:").Append(unit.ID).Append('}').Append(trail);
			}
			WriteText(xliff.Skeleton, skeleton.ToString());
		}

		static void WriteText(IUrl url, string text) {
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			FileSystem.Shared.TrySetReadOnly(url, false);
			File.WriteAllText(url.ToFileSystemPath(), text, new UTF8Encoding(false));
		}
		#endregion

		#region Restore
		/// <summary>The translated content of a unit as native markup (XML) or text.</summary>
		static string Translated(TranslationUnit unit, bool markup) {
			TranslatableContent source = unit.SourceSegments;
			var sb = new StringBuilder();
			for (int i = 0; i < source.Count; i++) {
				sb.Append(i < unit.Gaps.Count ? unit.Gaps[i] : (i > 0 ? " " : string.Empty));
				Segment target = i < unit.Target.Count ? unit.Target[i] : null;
				ITokenizedString text = target == null || target.TokenizedString.IsEmpty ? source[i].TokenizedString : target.TokenizedString;
				sb.Append(markup ? ToNative(text) : text.DisplayString);
			}
			if (source.Count < unit.Gaps.Count)
				sb.Append(unit.Gaps[source.Count]);
			return sb.ToString();
		}

		/// <summary>Text escaped for XML with each inline code's own markup.</summary>
		static string ToNative(ITokenizedString text) {
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.LoadXml("<w>" + text.XliffString + "</w>");
			var sb = new StringBuilder();
			foreach (XmlNode node in doc.DocumentElement.ChildNodes) {
				if (node is XmlElement)
					sb.Append(node.InnerText);
				else
					sb.Append(SecurityElement.Escape(node.Value));
			}
			return sb.ToString();
		}

		public static void Restore(XliffFile xliff, IUrl destination) {
			var units = xliff.AllUnits.Where(u => !u.IsExcluded).ToDictionary(u => u.ID);
			string data = xliff.DataType ?? "xml";
			if (data == "xml") {
				var doc = new XmlDocument();
				XmlDocumentWrapper.Load(doc, xliff.Skeleton);
				var ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);
				foreach (XmlElement mark in doc.SelectNodes("//TorbeTra:tu", ns).Cast<XmlElement>().ToList()) {
					TranslationUnit unit;
					XmlNode parent = mark.ParentNode;
					if (units.TryGetValue(mark.GetAttribute("id"), out unit)) {
						foreach (XmlNode node in Parse(parent, Translated(unit, true)))
							parent.InsertBefore(node, mark);
					}
					parent.RemoveChild(mark);
				}
				// keyword and concept terms take their reference units' targets; marked attributes their units' text
				var terms = new Dictionary<string, string>();
				foreach (TranslationUnit unit in xliff.AllUnits.Where(u => u.IsExcluded && u.Translation.Length > 0))
					terms[unit.Restype + ":" + unit.Original] = unit.Translation;
				foreach (XmlElement element in doc.SelectNodes("//*[@term]").Cast<XmlElement>()) {
					string restype = ReferenceType(element);
					if (restype != null)
						element.SetAttribute("term", string.Join(";", element.GetAttribute("term").Split(';')
							.Select(t => terms.TryGetValue(restype + ":" + t.Trim(), out string translated) ? translated : t)));
				}
				foreach (XmlAttribute attribute in doc.SelectNodes("//@*").Cast<XmlAttribute>())
					attribute.Value = sTextPlaceholder.Replace(attribute.Value, m => units.TryGetValue(m.Groups[1].Value, out TranslationUnit unit) ? Translated(unit, false) : string.Empty);
				XmlDocumentWrapper.Save(doc, destination);
			} else {
				string skeleton = File.ReadAllText(xliff.Skeleton.ToFileSystemPath());
				Regex placeholder = data == "mif" ? sMifPlaceholder : sTextPlaceholder;
				string result = placeholder.Replace(skeleton, match => {
					TranslationUnit unit;
					if (!units.TryGetValue(match.Groups[1].Value, out unit))
						return string.Empty;
					string text = Translated(unit, false);
					return data == "mif" ? "`" + MifKit.MifCharCodeConverter.ToMifString(text) + "'" : text;
				});
				WriteText(destination, result);
			}
		}

		/// <summary>Markup parsed in the namespace context of <paramref name="context"/>, as nodes of its document.</summary>
		static List<XmlNode> Parse(XmlNode context, string markup) {
			var declarations = new StringBuilder();
			var seen = new HashSet<string>();
			for (XmlNode n = context; n != null && n.Attributes != null; n = n.ParentNode)
				foreach (XmlAttribute attribute in n.Attributes)
					if ((attribute.Name == "xmlns" || attribute.Prefix == "xmlns") && seen.Add(attribute.Name))
						declarations.Append(' ').Append(attribute.Name).Append("=\"").Append(SecurityElement.Escape(attribute.Value)).Append('"');
			if (!seen.Contains("xmlns") && !string.IsNullOrEmpty(context.NamespaceURI) && string.IsNullOrEmpty(context.Prefix))
				declarations.Append(" xmlns=\"").Append(SecurityElement.Escape(context.NamespaceURI)).Append('"');
			var wrapper = new XmlDocument { PreserveWhitespace = true };
			wrapper.LoadXml("<TorbeTraWrapper" + declarations + ">" + markup + "</TorbeTraWrapper>");
			return wrapper.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => context.OwnerDocument.ImportNode(n, true)).ToList();
		}
		#endregion
	}
}
