/*
 * Restricts the files gathered by the base suggestion controller to those whose project diff
 * status is neither None nor Processed, keeping the base order.
 */
using System.Collections.Generic;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
    public class
        DiffSuggestionController
        :
        ProjectSuggestionController
    {
        #region Constructor

        public
        DiffSuggestionController(
            LingoProject
            proj,
            ITranslationMemoryController
            tm
        )
        :
        base( proj, tm, true ) { }

        #endregion
        #region Overrides

        /// <summary>
        /// Each URL is paired with its status so GetFileDiffStatus is called once per file; files
        /// reporting None or Processed are dropped, and an empty base set yields an empty result.
        /// </summary>
        protected override
        IEnumerable<IUrl>
        GatherFiles() => base.GatherFiles()
                             .Select
                             (
                                 u => new { u, status = Project.GetFileDiffStatus( u ) }
                             )
                             .Where
                             (
                                 a => a.status != XmlDiffStatus.None
                                      && a.status != XmlDiffStatus.Processed
                             )
                             .Select( a => a.u );

        #endregion
    }
}
