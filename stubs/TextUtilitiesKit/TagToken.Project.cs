// A stand-in for the maker's kit TELTATRO.TextUtilitiesKit: the tag constructor the project kit calls
// (a keyword's inline MIF tags).
namespace TELTATRO.TextUtilitiesKit {
	public partial class TagToken {
		/// <summary>A tag with its XLIFF ctype and kind (neither is kept: no caller reads them).</summary>
		public TagToken(int location, string content, string ctype, string kind, TagType type, int id)
			: this(location, content, type, id) {
		}
	}
}
