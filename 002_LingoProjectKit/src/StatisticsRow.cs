/*
 * Names row kinds, from Duplicate through NoMatch, plus Total, MAX and ContextMatch.
 */
namespace TELTATRO.LingoProjectKit
{
	public enum StatisticsRow
	{
		Duplicate,
		Translated,
		ExactMatch,
		AlmostMatch,
		GoodFuzzy,
		BarelyFuzzy,
		OKFuzzy,
		NoMatch,
		Total,
		MAX,
		ContextMatch
	}
}
