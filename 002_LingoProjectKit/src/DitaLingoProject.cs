/*
 * Handles DITA sources. The source file list is built by finding every .ditamap under the source
 * folder and taking each file that map can reach. A keyword index is built from the untranslatable
 * units in each file's XLIFF for the first project language. The files that carry keywords are
 * held in two lists: one of source URLs and one of target URLs. ComputeIndex shares the target
 * list with the TargetFilesWithKeywords getter, and a null or empty list makes it rebuild from
 * every collected file. Cache loads ditamaps into Ditamaps, and Clear empties that list before the
 * base clear runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.DitaKit;
using TELTATRO.XliffKit;

namespace TELTATRO.LingoProjectKit
{
    public class DitaLingoProject : LingoProject
    {
        /// <summary>
        /// Filled on first read and kept; nothing in this class clears it, so it reflects the
        /// keyword files found at that moment.
        /// </summary>
        List<IUrl> mSourceFilesWithKeywords;
        internal override ICollection<IUrl> SourceFilesWithKeywords
        {
            get
            {
                if (mSourceFilesWithKeywords != null)
                {
                    return mSourceFilesWithKeywords;
                }
                // ToList runs the deferred FilesWithKeywords query once and maps each qualifying
                // file through GetSourceUrl.
                mSourceFilesWithKeywords = FilesWithKeywords.Select(u => GetSourceUrl(u)).ToList();
                return mSourceFilesWithKeywords;
            }
        }
        
        /// <summary>
        /// ComputeIndex also reads and fills this list, so either the getter or the index
        /// computation may be the first to populate it.
        /// </summary>
        List<IUrl> mTargetFilesWithKeywords;
        internal override ICollection<IUrl> TargetFilesWithKeywords
        {
            get
            {
                if (mTargetFilesWithKeywords != null)
                {
                    return mTargetFilesWithKeywords;
                }
                mTargetFilesWithKeywords = FilesWithKeywords.Select(u => GetTargetUrl(u)).ToList();
                return mTargetFilesWithKeywords;
            }
        }

        /// <summary>
        /// This is a deferred query, so each read collects files and loads XLIFF again. A file is
        /// yielded only when its XLIFF for Languages[0] exists and has more than zero
        /// untranslatable units. For example, take three files: one has no XLIFF, one has zero
        /// untranslatable units and one has two. Only the third is yielded.
        /// </summary>
        IEnumerable<IUrl> FilesWithKeywords
        {
            get 
            { 
                return CollectFiles().Cast<IUrl>()
                    .Select(u => new { u, xliff = GetXliffFile(u, Languages[0]) })
                    .Where(a => a.xliff != null && a.xliff.UntranslatableCount > 0)
                    .Select(a => a.u);
            }
        }

        public override void UpdateIndexCache(object file)
        {
            // The index is computed and saved first. Its entry count is then recorded once for
            // every project language against IndexMapUrl.
            ComputeIndex();
            
            // Write out the Index to disk
            IndexMap.Save();
            
            // Now add the index to the file list
            foreach (string language in Languages)
            {
                FilePropertyCache.AddFile(IndexMapUrl, IndexMap.Count, language);
            }
        }

        private void ComputeIndex()
        {
            // First we need to determine if we're putting together a new Index from scratch, or
            // if we have been made aware of just one or a few files that need to be considered.
            // We determine this by seeing if we have no files in our list.
            bool indexMapUpdatedFromScratch = mTargetFilesWithKeywords == null || mTargetFilesWithKeywords.Count == 0;

            // If we're updating the index, then we'll use the cached list of files already established
            IEnumerable<IUrl> urls;
            if (indexMapUpdatedFromScratch)
            {
                // A new list is made before the loop, so the loop can add each file that turns out
                // to have untranslatable units.
                mTargetFilesWithKeywords = new List<IUrl>();
                urls = CollectFiles();
            }
            else
            {
                urls = mTargetFilesWithKeywords;
            }

            // Set after the current file is recorded, so a file with several untranslatable units
            // enters the list only once.
            bool found = false;

            // Now collect the files if the Index is coming from scratch

            foreach (IUrl url in urls)
            {
                // Keywords come only from the first language's XLIFF; a file with no XLIFF is
                // skipped.
                XliffFile xliff = GetXliffFile(url, Languages[0]);
                if (xliff != null)
                {
                    foreach (TranslationUnit unit in xliff.UntranslatableUnits)
                    {
                        foreach (Segment seg in unit.SegSource)
                        {
                            // Each segment's source text is split by SplitTerms, and every term is
                            // added with itself as both key and value.
                            foreach (string chunk in seg.Content.SplitTerms())
                            {
                                IndexMap.AddKey(chunk, chunk);
                            }
                        }
                        
                        // A file is added only during a full rebuild. It is added at its first
                        // untranslatable unit, even if that unit yields no terms.
                        if (indexMapUpdatedFromScratch && !found)
                        {
                            // The target URL is stored, which matches what TargetFilesWithKeywords
                            // returns, so the list keeps one kind of URL.
                            mTargetFilesWithKeywords.Add(GetTargetUrl(url));
                            found = true;
                        }
                    }
                }
                // Reset for each file, so the next file can be recorded.
                found = false;
            }

            if( indexMapUpdatedFromScratch )
            {
                // ReflectUpdate runs only after a full rebuild; an incremental pass only adds
                // keys.
                IndexMap.ReflectUpdate();
            }
        }

        public override void LoadFileFilters(AppKit.DialogItemList filters)
        {
            // One entry joins the DITA, image and index-map patterns with semicolons.
            DialogItem translationCandidates = new DialogItem(string.Join(";", new string[]
                { 
                        DitaLingoProject.TranslationCandidatePatterns, 
                        LingoProject.ImagePatternList, 
                        LingoIndexStringMap.ExtensionList
                }),
                "Translation Candidates");
            filters.Add(translationCandidates);

            // Allow all file types (useful at times given XML files might not have .xml ext.
            DialogItem anyFileTypes = new DialogItem("*.*", "All Files (*.*)");
            filters.Add(anyFileTypes);
        }

        /// <summary>
        /// Holds the ditamaps loaded by Cache; emptied by Clear.
        /// </summary>
        internal List<DitamapDitaXmlFile> Ditamaps { get; private set; }

        public static string TranslationCandidatePatterns
        {
            get
            {
                return Url.ExtensionListToPatternList(TranslationCandidateExtensions);
            }
        }

        public static string TranslationCandidateExtensions
        {
            get
            {
                // The raw extension list "dita;ditamap;xml", which TranslationCandidatePatterns
                // turns into file patterns.
                return "dita" + ";" + "ditamap" + ";" + "xml";
            }
        }

        public override bool HasSubfolders
        {
            get
            {
                return true;
            }
        }

        public override string ExportApplicationName
        {
            get
            {
                return "folder";
            }
        }

        public override string ExportApplicationID
        {
            get
            {
                return string.Empty;
            }
        }

        public override bool SupportsKeywords
        {
            get
            {
                return true;
            }
        }

        internal DitaLingoProject()
        {
            Ditamaps = new List<DitamapDitaXmlFile>();

            // Images always appear in the file list; any other file appears only if CanTranslate
            // accepts it.
            Evaluator = (u) =>
                {
                    if (u.HasExtensionIn(LingoProject.ImageExtensionList))
                    {
                        return true;
                    }
                    return CanTranslate(u);
                };
        }

        protected override void Clear()
        {
            Ditamaps.Clear();
            base.Clear();
        }
        
        protected override void Cache()
        {
            base.Cache();
            // Target project files whose URL equals the SourceUrl of a map already in Ditamaps are
            // skipped, so a repeated Cache call does not load the same ditamap again.
            foreach (IUrl u in TargetProjectFiles.Except(Ditamaps.Select(map => map.SourceUrl)))
            {
                if (u.HasExtensionIn("ditamap"))
                {
                    var ditamap = new DitamapDitaXmlFile();
                    ditamap.Load(u);
                    Ditamaps.Add(ditamap);
                }
            }
        }

        /// <summary>
        /// Gets the value of the <paramref name="longname"/> variable.
        /// <para>A DITA map keeps no variable sets of the kind Flare has,
        /// so there is no value to give.</para>
        /// </summary>
        /// <param name="longname">The variable's name, set and name.</param>
        /// <returns>Always null.</returns>
        public override string GetVariableValue(string longname)
        {
            return null;
        }

        public override void RenameBasisProject(string updatedName)
        {
            // Only a project with one project-file entry can be renamed. With more than one, it
            // throws before any file is moved or any record is changed.
            if (ProjectFiles.Count > 1)
            {
                throw new ApplicationException("Can't do project updating with multi-file DITA projects at this time.");
            }

            IUrl sourceIni = ProjectFiles.Keys.First();
            IUrl targetIni = ProjectFiles[sourceIni];

            // Both new URLs keep the old source file's extension. For example, renaming a project
            // with a .ditamap file to "manual" gives manual.ditamap in both the source and target
            // folders.
            IUrl sourceUrl = SourceFolder.AddFileEscaped( updatedName).ToExtension(sourceIni.Extension);
            IUrl targetUrl = TargetFolder.AddFileEscaped(updatedName).ToExtension(sourceIni.Extension);

            // When the name changes, the old key is removed and the file is moved only if it
            // exists on disk. The assignment that follows then adds the new pair, or overwrites
            // the same key when the name is unchanged.
            if (!sourceIni.Name.Equals(updatedName))
            {
                if (sourceIni.DoesFileExist())
                {
                    FileSystem.Shared.MoveFile(sourceIni, sourceUrl);
                }

                ProjectFiles.Remove(sourceIni);
            }
            ProjectFiles[sourceUrl] = targetUrl;

            // The target is a value in ProjectFiles, not a key, so only the file on disk is moved.
            if (!targetIni.Name.Equals(updatedName))
            {
                if (targetIni.DoesFileExist())
                {
                    FileSystem.Shared.MoveFile(targetIni, targetUrl);
                }
            }

            // The property cache is re-keyed from the old source URL to the new one before Save
            // writes the project.
            FilePropertyCache.RenameBasisProject(sourceIni, sourceUrl);

            Save();
        }

        public static bool CanCreateFrom(IUrl u)
        {
            return u.HasExtensionIn("ditamap");
        }

        public override UrlList CollectSourceFiles(FileSystem fs)
        {
            UrlList urls = new UrlList();

            // Each .ditamap found under SourceFolder, files only, is loaded and all its reachable
            // files are added. A file reached from two maps is added twice, because nothing here
            // removes duplicates.
            var reachableFiles = from maproot in fs.CollectFiles(SourceFolder, "*.ditamap", FileTreeOperation.FilesOnly)
                    let map = new DitamapDitaXmlFile(maproot)
                    from reached in map.ReachableFiles
                    select reached.ToUrl();

            urls.AddRange(reachableFiles);

            return urls;
        }
    }
}
