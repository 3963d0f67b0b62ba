// A stand-in for the maker's kit TELTATRO.AppKit: the segment members the project jobs (pre-translation, MT) call.
namespace TELTATRO.AppKit {
	public partial interface ITokenizedString {
		/// <summary>The other string's text with this string's tags in its tag markers, in order: a suggestion
		/// from a TM or an MT service takes the tags of the segment it translates.</summary>
		ITokenizedString ApplyTokensTo(ITokenizedString other);
	}
}
