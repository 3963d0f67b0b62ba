/*
 * Enumerates four segmentation granularities: sentence, paragraph, phrase and block.
 */
namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public enum SegmentationType
	{
		sentence,
		paragraph,
		phrase,
		block
	}
}
