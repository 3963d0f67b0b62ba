// A stand-in for the maker's kit TELTATRO.TextUtilitiesKit: the tag checks of a segment (the project kit's QA).
using System.Collections.Generic;
using System.Linq;
using TELTATRO.AppKit;

namespace TELTATRO.TextUtilitiesKit {
	public partial class TokenizedString {
		public bool IsWellFormed {
			get {
				var open = new Stack<int>();
				foreach (ITagToken tag in mTags) {
					if (tag.Type == TagType.Open)
						open.Push(tag.ID);
					else if (tag.Type == TagType.Close && (open.Count == 0 || open.Pop() != tag.ID))
						return false;
				}
				return open.Count == 0;
			}
		}

		public bool MatchesTagsWith(ITokenizedString other) {
			var theirs = other as TokenizedString;
			if (theirs == null)
				return !mTags.Any();
			return Keys(this).SequenceEqual(Keys(theirs));
		}

		static IEnumerable<string> Keys(TokenizedString s) {
			return s.mTags.Select(t => t.Type + "#" + t.ID).OrderBy(k => k);
		}
	}
}
