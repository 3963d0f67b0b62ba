namespace TELTATRO.LingoProjectKit
{
    /// <summary>
    /// Represents a segment's status.
    /// </summary>
    public enum SegmentStatus
    {
        /// <summary>
        /// Implicit value 0, so default(SegmentStatus) is Untranslated.
        /// </summary>
        Untranslated,
        ExactMatch,
        FuzzyMatch,
        Accepted,
        Loading,
    }
}
