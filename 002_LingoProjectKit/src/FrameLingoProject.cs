/*
 * Handles MIF, book and fm sources. Each candidate source file is parsed with import objects left
 * unextracted, and a file counts as carrying keywords when it has at least one marker. The
 * SourceFilesWithKeywords getter and ComputeIndex share mSourceFilesWithKeywords. A null or empty
 * list makes ComputeIndex rebuild from every candidate; otherwise it parses only the listed files
 * again. TargetFilesWithKeywords moves those source URLs under the target folder.
 * RenameBasisProject copies the per-language XLIFF under the new name and moves the main file.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using TELTATRO.CoreKit;
using TELTATRO.MifKit;
using TELTATRO.XliffKit;

namespace TELTATRO.LingoProjectKit
{
    public class FrameLingoProject : LingoProject
    {
        /// <summary>
        /// ComputeIndex also reads and fills this list, treating null or empty as the cue for a
        /// full rebuild.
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

                mSourceFilesWithKeywords = new List<IUrl>();

                // Only files with a mif, book or fm extension are parsed.
                IEnumerable<IUrl> urls = CollectSourceFiles().Where(u => u.HasExtensionIn(TranslationCandidateExtensions));
                Parser parser = new Parser();
                parser.Settings.ExtractImportObjects = false;
                foreach (Url url in urls)
                {
                    MifDocument mifDoc = new MifDocument();
                    parser.Parse(url, mifDoc);
                    // Only whether a marker exists matters here; the first marker found qualifies
                    // the file.
                    MifNode marker = mifDoc.Markers().FirstOrDefault();
                    if (marker != null)
                    {
                        mSourceFilesWithKeywords.Add(url);
                    }
                }
                return mSourceFilesWithKeywords;
            }
        }

        List<IUrl> mTargetFilesWithKeywords;
        internal override ICollection<IUrl> TargetFilesWithKeywords
        {
            get
            {
                if (mTargetFilesWithKeywords != null)
                {
                    return mTargetFilesWithKeywords;
                }

                // Each source URL has its SourceFolder prefix swapped for TargetFolder, for
                // example Source/ch1.mif becomes Target/ch1.mif. Reading this getter first
                // triggers the source scan if it has not yet run.
                mTargetFilesWithKeywords = SourceFilesWithKeywords.Select(u => u.ToReplacedPrefix(SourceFolder, TargetFolder)).ToList();
                return mTargetFilesWithKeywords;
            }
        }

        public override void UpdateIndexCache(object file)
        {
            // A Windows Forms control as the argument leaves the index untouched. Any other value,
            // null included, goes on to recompute, save and record the index.
            if (file is System.Windows.Forms.Control)
            {
                return;
            }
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
            bool indexMapUpdatedFromScratch = mSourceFilesWithKeywords == null || mSourceFilesWithKeywords.Count == 0;

            // If we're updating the index, then we'll use the cached list of files already established
            IEnumerable<IUrl> urls;
            if (indexMapUpdatedFromScratch)
            {
                mSourceFilesWithKeywords = new List<IUrl>();
                urls = CollectSourceFiles().Where(u => u.HasExtensionIn(TranslationCandidateExtensions));
            }
            else
            {
                urls = mSourceFilesWithKeywords;
            }

            // Marks that the current file was recorded, so it is added once however many markers
            // it has.
            bool found = false;
            // Now collect the files if the Index is coming from scratch
            Parser parser = new Parser();
            parser.Settings.ExtractImportObjects = false;
            foreach (IUrl url in urls)
            {
                MifDocument mifDoc = new MifDocument();
                parser.Parse(url, mifDoc);

                // Extract all the index entries
                foreach (MifNode node in mifDoc.Markers())
                {
                    // Each marker's Unicode value is converted with the Unicode character set and
                    // split into terms. Every term is then added as both key and value.
                    foreach (string chunk in MifCharCodeConverter.ToUnicodeString(node.ValueInUnicode, TELTATRO.MifKit.MifCharSet.Unicode).SplitTerms())
                    {
                        IndexMap.AddKey(chunk, chunk);
                    }

                    // A file is added only during a full rebuild, at its first marker.
                    if (indexMapUpdatedFromScratch && !found)
                    {
                        mSourceFilesWithKeywords.Add(url);
                        found = true;
                    }
                }
                // Reset for each file, so the next file can be recorded.
                found = false;
            }

            if( indexMapUpdatedFromScratch )
            {
                // ReflectUpdate follows only a full rebuild; an incremental pass only adds keys.
                IndexMap.ReflectUpdate();
            }
        }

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
                return "mif" + ";" + "book" + ";" + "fm";
            }
        }

        public override string ExportApplicationName
        {
            get
            {
                return "FrameMaker";
            }
        }

        public override string ExportApplicationID
        {
            get
            {
                return null;
            }
        }

        public override bool SupportsKeywords
        {
            get
            {
                return true;
            }
        }

        internal FrameLingoProject()
        {
            // The file list shows candidate extensions, images and the index map file; everything
            // else is hidden.
            Evaluator = (u) =>
                {    
                    if (u.HasExtensionIn(TranslationCandidateExtensions))
                    {
                        return true;
                    }
                    if (u.HasExtensionIn(LingoProject.ImageExtensionList))
                    {
                        return true;
                    }

                    if( u.Equals( IndexMapUrl) )
                    {
                        return true;
                    }

                    return false;
                };
        }

        public static bool CanCreateFrom(IUrl u)
        {
            // A .book file is always accepted. A .mif file is read whole and accepted only if its
            // text starts with "<Book", ignoring case.
            if (u.HasExtensionIn("book"))
            {
                return true;
            }
            if (u.HasExtensionIn("mif"))
            {
                string content = FileSystem.Shared.ReadStringFromDisk(u);
                if (content.StartsWith("<Book", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public override string GetVariableValue(string longname)
        {
            return null;
        }

        public override void RenameBasisProject(string updatedName)
        {
            // The first ProjectFiles key is taken as the main file, and only that pair is renamed.
            IUrl sourceMifUrl = ProjectFiles.Keys.First();
            IUrl targetMifUrl = ProjectFiles[sourceMifUrl];

            IUrl sourceUrl = SourceFolder.AddFileEscaped( updatedName).ToExtension(sourceMifUrl.Extension);
            IUrl targetUrl = TargetFolder.AddFileEscaped(updatedName).ToExtension(sourceMifUrl.Extension);

            if (!sourceMifUrl.Name.Equals(updatedName))
            {
                // Unless the main file is itself XLIFF, each language's XLIFF is saved beside the
                // new source name. The second SaveTo argument is true when the project has more
                // than one language.
                if (!sourceMifUrl.HasExtensionIn(XliffFile.ExtensionList))
                {
                    foreach (string language in Languages)
                    {
                        XliffFile xliff = XliffFile.GetXliff(sourceMifUrl, language);
                        if (xliff != null)
                        {
                            xliff.SaveTo(sourceUrl.AddExtension(XliffFile.Extension), Languages.Count > 1);
                        }
                    }
                }

                if (sourceMifUrl.DoesFileExist())
                {
                    FileSystem.Shared.MoveFile(sourceMifUrl, sourceUrl);
                }

                // The old key is removed only when the name changes; the assignment below then
                // stores the new pair.
                ProjectFiles.Remove(sourceMifUrl);
            }
            ProjectFiles[sourceUrl] = targetUrl;

            // The target gets the same XLIFF copy and move, without the check that the file is not
            // XLIFF.
            if (!targetMifUrl.Name.Equals(updatedName))
            {
                foreach (string language in Languages)
                {
                    XliffFile xliff = XliffFile.GetXliff(targetMifUrl, language);
                    if (xliff != null)
                    {
                        xliff.SaveTo(targetUrl.AddExtension(XliffFile.Extension), Languages.Count > 1);
                    }
                }

                if (targetMifUrl.DoesFileExist())
                {
                    FileSystem.Shared.MoveFile(targetMifUrl, targetUrl);
                }
            }

            // The property cache is re-keyed to the new source URL, then Save writes the project.
            FilePropertyCache.RenameBasisProject(sourceMifUrl, sourceUrl);

            Save();
        }
    }
}
