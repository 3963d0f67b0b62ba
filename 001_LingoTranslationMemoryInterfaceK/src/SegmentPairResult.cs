namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
    /// <summary>
    /// A value representing a source->target pair retrieved from a translation memory
    /// </summary>
    class SegmentPairResult
    {
        public int SuggestionID { get; set; }
        public string SourceSegment { get; set; }
        public string TargetSegment { get; set; }
        public int SourceID { get; set; }
        public int TargetID { get; set; }
        public string Context { get; set; }

        public override string ToString()
        {
            // Context is left out of the output. An example result is: 7: [3: "Hello"] => [4:
            // "Hallo"]
            return string.Format("{0}: [{1}: \"{2}\"] => [{3}: \"{4}\"]", 
                SuggestionID, SourceID, SourceSegment, TargetID, TargetSegment);
        }
    }
}
