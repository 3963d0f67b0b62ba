// A stand-in for the maker's kit TELTATRO.TextUtilitiesKit: inline tags of a segment.
using System;
using System.Security;
using System.Text;
using System.Xml;

namespace TELTATRO.TextUtilitiesKit {
	public enum TagType : short {
		Open = 0,
		Close = 1,
		Placeholder = 2,
		SubTag = 3
	}

	public interface ITagToken {
		int Location { get; set; }
		string Content { get; }
		TagType Type { get; }
		int ID { get; }
		string Marker { get; }
	}

	/// <summary>
	/// An inline tag: where it stands in the segment's text (the index of its marker), its native code, its kind
	/// and its id (the TMX i/x attribute, the XLIFF id).
	/// </summary>
	public partial class TagToken : ITagToken {
		public TagToken(int location, string content, TagType type, int id) {
			Location = location;
			Content = content ?? string.Empty;
			Type = type;
			ID = id;
		}

		public int Location { get; set; }
		public string Content { get; private set; }
		public TagType Type { get; private set; }
		public int ID { get; private set; }
		public string Marker { get { return TagHelpers.PlaceholderMarker; } }

		public override string ToString() {
			return string.Format("{0}#{1}@{2}:{3}", Type, ID, Location, Content);
		}
	}

	public static class TagHelpers {
		/// <summary>The start tag of an inline element as native code (namespace declarations left out).</summary>
		public static string StartTag(XmlElement element, bool empty) {
			var sb = new StringBuilder("<").Append(element.Name);
			foreach (XmlAttribute a in element.Attributes)
				if (a.Name != "xmlns" && a.Prefix != "xmlns")
					sb.Append(' ').Append(a.Name).Append("=\"").Append(SecurityElement.Escape(a.Value)).Append('"');
			return sb.Append(empty ? "/>" : ">").ToString();
		}

		/// <summary>The marker of a tag in a segment's text.</summary>
		public const string PlaceholderMarker = "\uE000";
		/// <summary>The marker of an atomic (non-core) tag, which a TM matches as a placeholder too.</summary>
		public const string AtomicMarker = "\uE001";

		public static bool IsMarker(char c) {
			return c == PlaceholderMarker[0] || c == AtomicMarker[0];
		}

		/// <summary>The text without tag markers.</summary>
		public static string StripTokenMarkers(this string text) {
			if (text == null)
				return null;
			var sb = new StringBuilder(text.Length);
			foreach (char c in text)
				if (!IsMarker(c))
					sb.Append(c);
			return sb.ToString();
		}
	}

	/// <summary>The edit distance of two strings (Levenshtein, as Berghel and Roach compute it).</summary>
	public class BerghelDistance {
		public int Compute(string first, string second) {
			first = first ?? string.Empty;
			second = second ?? string.Empty;
			if (first.Length == 0) return second.Length;
			if (second.Length == 0) return first.Length;
			int[] previous = new int[second.Length + 1];
			int[] current = new int[second.Length + 1];
			for (int j = 0; j <= second.Length; j++)
				previous[j] = j;
			for (int i = 1; i <= first.Length; i++) {
				current[0] = i;
				for (int j = 1; j <= second.Length; j++) {
					int cost = first[i - 1] == second[j - 1] ? 0 : 1;
					current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
				}
				int[] swap = previous; previous = current; current = swap;
			}
			return previous[second.Length];
		}
	}
}
