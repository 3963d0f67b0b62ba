// A stand-in for the maker's kit TELTATRO.AppKit: what the project kit's tag check asks of a segment's tags.
namespace TELTATRO.AppKit {
	public partial interface ITokenizedString {
		/// <summary>True when every closing tag closes the innermost open tag (same id) and no tag is left open.</summary>
		bool IsWellFormed { get; }
		/// <summary>True when the other segment has the same tags (kind and id), in any order.</summary>
		bool MatchesTagsWith(ITokenizedString other);
	}
}
