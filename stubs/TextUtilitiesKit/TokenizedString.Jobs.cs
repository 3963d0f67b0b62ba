// A stand-in for the maker's kit TELTATRO.TextUtilitiesKit: the segment members the project jobs call.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TELTATRO.AppKit;

namespace TELTATRO.TextUtilitiesKit {
	public partial class TokenizedString {
		/// <summary>The other string's text whose k-th marker carries this string's k-th tag; markers past this
		/// string's tags keep the other's tags, and tags of this string that the other has no marker for follow
		/// at the end (the result stays well formed).</summary>
		public ITokenizedString ApplyTokensTo(ITokenizedString other) {
			if (other == null)
				return null;
			string text = other.ComparisonString;
			var theirs = (other as TokenizedString)?.mTags ?? new List<ITagToken>();
			var tags = new List<ITagToken>();
			var sb = new StringBuilder();
			int k = 0;
			foreach (char c in text) {
				if (TagHelpers.IsMarker(c)) {
					ITagToken tag = k < mTags.Count ? mTags[k] : k < theirs.Count ? theirs[k] : null;
					if (tag != null)
						tags.Add(new TagToken(sb.Length, tag.Content, tag.Type, tag.ID));
					k++;
				}
				sb.Append(c);
			}
			for (; k < mTags.Count; k++) {
				tags.Add(new TagToken(sb.Length, mTags[k].Content, mTags[k].Type, mTags[k].ID));
				sb.Append(TagHelpers.PlaceholderMarker);
			}
			return new TokenizedString(sb.ToString(), tags);
		}
	}
}
