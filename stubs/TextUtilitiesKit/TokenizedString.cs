// A stand-in for the maker's kit TELTATRO.TextUtilitiesKit: a segment as text with inline tags. Each tag stands in
// the text as one marker character (TagHelpers.PlaceholderMarker) at its Location; the tag keeps its native code.
// Reads and writes TMX (bpt/ept/ph/it/ut/hi) and XLIFF (g/x/bx/ex/bpt/ept/ph/it/mrk) inline markup.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using TELTATRO.AppKit;

namespace TELTATRO.TextUtilitiesKit {
	public partial class TokenizedString : ITokenizedString {
		readonly string mText;
		readonly List<ITagToken> mTags;

		public static readonly TokenizedString Empty = new TokenizedString(string.Empty);

		public TokenizedString(string text) : this(text, null) { }

		public TokenizedString(string text, IList<ITagToken> tags) {
			mText = text ?? string.Empty;
			mTags = tags == null ? new List<ITagToken>() : tags.OrderBy(t => t.Location).ToList();
		}

		#region Factories
		/// <summary>Reads XLIFF inline markup (the inner XML of source, target or seg-source).</summary>
		public static ITokenizedString Create(string xliffInnerXml) {
			return Parse(xliffInnerXml, "id");
		}

		/// <summary>Reads TMX inline markup (the inner XML of seg).</summary>
		public static ITokenizedString CreateFromTmx(string tmxInnerXml) {
			return Parse(tmxInnerXml, "i");
		}

		/// <summary>Reads a TaggedString.</summary>
		public static ITokenizedString CreateFromTagged(string tagged) {
			return CreateFromTmx(tagged);
		}

		static ITokenizedString Parse(string innerXml, string idAttribute) {
			if (string.IsNullOrEmpty(innerXml))
				return new TokenizedString(string.Empty);
			var doc = new XmlDocument { PreserveWhitespace = true };
			try {
				doc.LoadXml("<seg>" + innerXml + "</seg>");
			} catch (XmlException) {
				return new TokenizedString(innerXml);
			}
			var text = new StringBuilder();
			var tags = new List<ITagToken>();
			int nextId = 1;
			ParseChildren(doc.DocumentElement, text, tags, idAttribute, ref nextId);
			return new TokenizedString(text.ToString(), tags);
		}

		static void ParseChildren(XmlNode parent, StringBuilder text, List<ITagToken> tags, string idAttribute, ref int nextId) {
			foreach (XmlNode node in parent.ChildNodes) {
				if (!(node is XmlElement)) {
					if (node is XmlCharacterData)
						text.Append(node.Value);
					continue;
				}
				var element = (XmlElement)node;
				int id = IdOf(element, idAttribute, ref nextId);
				switch (element.LocalName) {
					case "bpt":
						AddTag(text, tags, element.InnerText, TagType.Open, id);
						break;
					case "ept":
						AddTag(text, tags, element.InnerText, TagType.Close, id);
						break;
					case "ph":
					case "it":
					case "ut":
						AddTag(text, tags, element.InnerText, TagType.Placeholder, id);
						break;
					case "x":
						AddTag(text, tags, TagHelpers.StartTag(element, true), TagType.Placeholder, id);
						break;
					case "bx":
						AddTag(text, tags, TagHelpers.StartTag(element, true), TagType.Open, id);
						break;
					case "ex":
						AddTag(text, tags, TagHelpers.StartTag(element, true), TagType.Close, id);
						break;
					default: // g, mrk, hi and other paired elements: their start and end tags around the content
						AddTag(text, tags, TagHelpers.StartTag(element, false), TagType.Open, id);
						ParseChildren(element, text, tags, idAttribute, ref nextId);
						AddTag(text, tags, "</" + element.Name + ">", TagType.Close, id);
						break;
				}
			}
		}

		static int IdOf(XmlElement element, string idAttribute, ref int nextId) {
			foreach (string name in new[] { idAttribute, "id", "i", "x", "rid" }) {
				int value;
				if (int.TryParse(element.GetAttribute(name), out value)) {
					nextId = Math.Max(nextId, value + 1);
					return value;
				}
			}
			return nextId++;
		}

		static void AddTag(StringBuilder text, List<ITagToken> tags, string content, TagType type, int id) {
			tags.Add(new TagToken(text.Length, content, type, id));
			text.Append(TagHelpers.PlaceholderMarker);
		}
		#endregion

		#region Properties
		public IEnumerable<TagToken> Tags { get { return mTags.OfType<TagToken>(); } }
		public bool IsEmpty { get { return mText.Length == 0; } }
		public int Length { get { return mText.Length; } }
		public string DisplayString { get { return mText.StripTokenMarkers(); } }
		public string ComparisonString { get { return mText; } }
		public string TaggedString { get { return TmxString; } }
		public string TmxString { get { return Write(false); } }
		public string XliffString { get { return Write(true); } }
		#endregion

		#region Methods
		string Write(bool xliff) {
			var sb = new StringBuilder();
			var byLocation = mTags.ToLookup(t => t.Location);
			for (int i = 0; i < mText.Length; i++) {
				char c = mText[i];
				bool marker = TagHelpers.IsMarker(c);
				if (!marker)
					sb.Append(c == '&' ? "&amp;" : c == '<' ? "&lt;" : c == '>' ? "&gt;" : c.ToString());
				foreach (ITagToken tag in byLocation[i])
					WriteTag(sb, tag, xliff);
			}
			foreach (ITagToken tag in mTags.Where(t => t.Location < 0 || t.Location >= mText.Length))
				WriteTag(sb, tag, xliff);
			return sb.ToString();
		}

		static void WriteTag(StringBuilder sb, ITagToken tag, bool xliff) {
			string content = tag.Content ?? string.Empty;
			if (xliff && IsXliffElement(content)) {
				sb.Append(content);
				return;
			}
			string escaped = content.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
			string id = tag.ID.ToString();
			switch (tag.Type) {
				case TagType.Open:
					sb.AppendFormat(xliff ? "<bpt id=\"{0}\">{1}</bpt>" : "<bpt i=\"{0}\">{1}</bpt>", id, escaped);
					break;
				case TagType.Close:
					sb.AppendFormat(xliff ? "<ept id=\"{0}\">{1}</ept>" : "<ept i=\"{0}\">{1}</ept>", id, escaped);
					break;
				default:
					sb.AppendFormat(xliff ? "<ph id=\"{0}\">{1}</ph>" : "<ph x=\"{0}\">{1}</ph>", id, escaped);
					break;
			}
		}

		static bool IsXliffElement(string content) {
			foreach (string start in new[] { "<g ", "<g>", "</g>", "<x ", "<x/>", "<bx ", "<ex ", "<mrk ", "<mrk>", "</mrk>" })
				if (content.StartsWith(start, StringComparison.Ordinal))
					return true;
			return false;
		}

		public ITokenizedString Trim() {
			int start = 0, end = mText.Length;
			while (start < end && char.IsWhiteSpace(mText[start]))
				start++;
			while (end > start && char.IsWhiteSpace(mText[end - 1]))
				end--;
			if (start == 0 && end == mText.Length)
				return this;
			var tags = mTags.Select(t => (ITagToken)new TagToken(t.Location - start, t.Content, t.Type, t.ID)).ToList();
			return new TokenizedString(mText.Substring(start, end - start), tags);
		}

		public ITokenizedString ReplaceText(string oldText, string newText) {
			if (string.IsNullOrEmpty(oldText))
				return this;
			var tags = mTags.Select(t => (ITagToken)new TagToken(t.Location, t.Content, t.Type, t.ID)).ToList();
			var result = new TokenizedString(mText.Replace(oldText, newText ?? string.Empty), tags);
			result.UpdateLocationsAfterSplit();
			return result;
		}

		/// <summary>Sets each tag's Location to its marker in the text, in order.</summary>
		public void UpdateLocationsAfterSplit() {
			int tag = 0;
			for (int i = 0; i < mText.Length && tag < mTags.Count; i++)
				if (TagHelpers.IsMarker(mText[i]))
					mTags[tag++].Location = i;
		}

		public int CompareTo(ITokenizedString other) {
			return other == null ? 1 : string.CompareOrdinal(TmxString, other.TmxString);
		}

		public override bool Equals(object obj) {
			var other = obj as ITokenizedString;
			return other != null && TmxString == other.TmxString;
		}

		/// <summary>A hash that is the same on every run and runtime (TMs store it).</summary>
		public override int GetHashCode() {
			unchecked {
				uint hash = 2166136261;
				foreach (char c in mText) {
					hash = (hash ^ c) * 16777619;
				}
				return (int)hash;
			}
		}

		public override string ToString() {
			return DisplayString;
		}
		#endregion
	}
}
