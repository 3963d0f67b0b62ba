// A stand-in for the maker's kit TELTATRO.XliffKit: what the project jobs (statistics, pre-translation, MT, upload,
// QA) rely on: a target segment for every source segment.
using System.Linq;

namespace TELTATRO.XliffKit {
	public partial class XliffFile {
		/// <summary>Gives each unit a target segment for every source segment: the jobs index the target by the
		/// source segment's index. A missing target segment is empty and untranslated (restored as the source).</summary>
		void AlignTargets() {
			foreach (TranslationUnit unit in mUnits) {
				if (unit.Target.Count == 0)
					unit.Target.State = TargetState.New;
				while (unit.Target.Count < unit.SourceSegments.Count)
					unit.Target.Segments.Add(new Segment { ID = unit.SourceSegments[unit.Target.Count].ID, Status = SegmentStatus.Untranslated });
			}
		}
	}
}
