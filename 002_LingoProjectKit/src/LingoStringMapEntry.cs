/*
 * Holds one string-map entry: a source string, its current and new target text, a segment status
 * and a diff status. It is read from and written as an "Entry" element with Key, OldValue and
 * NewValue children. The tokenized views of the source and the new target replace tag-like runs
 * with token markers, and each is built lazily and cached. LingoStringMapComparer and Equals both
 * treat entries as equal when SourceValue matches exactly, so hashed collections keep one entry
 * per source string.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

using TELTATRO.AppKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
	public class LingoStringMapComparer : IEqualityComparer<LingoStringMapEntry>
	{
		#region Implementation of IEqualityComparer<LingoStringMapEntry>

		public bool Equals(LingoStringMapEntry e1, LingoStringMapEntry e2)
		{
			// Ordinal string equality; a null SourceValue makes GetHashCode throw.
			if (e1.SourceValue == e2.SourceValue)
				return true;
			return false;
		}

		public int GetHashCode(LingoStringMapEntry e)
		{
			return e.SourceValue.GetHashCode();
		}

		#endregion
	}

	public class LingoStringMapEntry : IEquatable<LingoStringMapEntry>
	{
		private ITokenizedString mTargetTokenizedString;
		private ITokenizedString mSourceTokenizedString;

		public SegmentStatus Status { get; set; }
		public XmlDiffStatus DiffStatus { get; set; }

		public string SourceValue { get; protected set; }
		public string CurrentTargetValue { get; set; }
		public string NewTargetValue { get; set; }

		public bool HasChanged
		{
			// True until Update copies the new target over the current one.
			get { return CurrentTargetValue != NewTargetValue; }
		}

		public ITokenizedString TargetTokenizedString
		{
			get
			{
				if (mTargetTokenizedString != null)
					return mTargetTokenizedString;
				// Cached after the first read, so later assignments to NewTargetValue do not
				// refresh the tokens; the setter below updates both together.
				mTargetTokenizedString = Tokenize(NewTargetValue);
				return mTargetTokenizedString;
			}

			set
			{
				mTargetTokenizedString = value;
				NewTargetValue = value.TaggedString;
			}
		}

		public ITokenizedString SourceTokenizedString
		{
			get
			{
				if (mSourceTokenizedString != null)
					return mSourceTokenizedString;
				mSourceTokenizedString = Tokenize(SourceValue);
				return mSourceTokenizedString;
			}
		}

		protected static Regex FormatterRegex { get; set; }

		public LingoStringMapEntry(XmlNode n)
		{
			Parse(n);
		}

		public LingoStringMapEntry(string key, string value)
		{
			SourceValue = key;
			// The current target starts as the key itself. ("Save","Speichern") gives Translated
			// with HasChanged true, while a value equal to the key gives NeedsTranslation.
			CurrentTargetValue = key;
			NewTargetValue = value;
			Status = key == value? SegmentStatus.NeedsTranslation : SegmentStatus.Translated;
		}

		public override string ToString()
		{
			return string.Format("S: {0} C: {1} N: {2} ({3}, {4})", SourceValue, CurrentTargetValue, NewTargetValue, Status, DiffStatus);
		}

		private void Parse(XmlNode n)
		{
			// Only "Entry" elements are accepted; a missing Key, OldValue or NewValue child makes
			// the InnerText reads throw.
			if (n.Name != "Entry")
				throw new ArgumentException();
			XmlNode KeyNode = XmlNodeWrapper.LookupChild(n, "Key");
			XmlNode OldValueNode = XmlNodeWrapper.LookupChild(n, "OldValue");
			XmlNode NewValueNode = XmlNodeWrapper.LookupChild(n, "NewValue");
			SourceValue = KeyNode.InnerText;
			CurrentTargetValue = OldValueNode.InnerText;
			NewTargetValue = NewValueNode.InnerText;
			DiffStatus = XmlNodeWrapper.GetDiffStatus(n);
			Status = XmlNodeWrapper.GetAttributeEnum<SegmentStatus>(n, "Status", SegmentStatus.NeedsTranslation);
		}

		public void Update()
		{
			CurrentTargetValue = NewTargetValue;
		}

		public string ToXmlText()
		{
			XNamespace ns = XmlDocumentWrapper.TorbeTraURI;
			XElement e = new XElement("Entry", new XElement("Key", SourceValue), new XElement("OldValue", CurrentTargetValue), new XElement("NewValue", NewTargetValue));
			// The TorbeTra namespace declaration and diff attribute are written only when there is
			// a diff status; Status is always written.
			if (DiffStatus != XmlDiffStatus.None)
			{
				e.SetAttributeValue(XNamespace.Xmlns + "TorbeTra", ns);
				e.SetAttributeValue(ns + "diff", DiffStatus);
			}
			e.SetAttributeValue("Status", Status);
			return e.ToString();
		}

		private ITokenizedString Tokenize(string text)
		{
			List<ITagToken> Tags = new List<ITagToken>();
			if (FormatterRegex == null)
				FormatterRegex = new Regex(@"<(?<tagContent>(?<tagName>\$|/|\w+)[^>]*)>");
			string ts = FormatterRegex.Replace(text,
			                                   m =>
			                                   {
			                                   	string kind = m.Groups["tagName"].Value;
			                                   	if (kind == "$")
			                                   		kind = "Variable";
			                                   	else if (kind == "/")
			                                   		kind = "End";

			                                   	int i = m.Index;
			                                   	// Ids count from 1 in match order, and the index is
			                                   	// the match position in the original text. The type
			                                   	// becomes "x-mif-" plus the lowercased kind, for
			                                   	// example "x-mif-variable".
			                                   	TagToken t = new TagToken(i, m.Value, string.Format("x-mif-{0}", kind.ToLower()), kind, TagType.SubTag, Tags.Count + 1);
			                                   	Tags.Add(t);
			                                   	return t.Marker;
			                                   });
			return new TokenizedString(ts, Tags);
		}

		public bool Equals(LingoStringMapEntry other)
		{
			if(other == null)
			{
				return false;
			}

			// Ordinal comparison of source values only; target text and statuses are ignored.
			return SourceValue.Equals(other.SourceValue);
		}
	}
}
