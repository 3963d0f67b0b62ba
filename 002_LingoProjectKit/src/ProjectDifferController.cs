/*
 * Compares a newer project against an older one and records the result in the newer project.
 * ComputeDiff, or ComputeDiffIDML for story files only, collects the newer source files. It maps
 * property and office XML files to the files they belong to, drops corrupted, missing and
 * out-of-condition files, and adds the index and concept maps. The ComputeDiff overload then
 * handles each file and language: it either merges the older XLIFF translations into the newer
 * XLIFF or compares the files directly. Along the way it updates ChangeCount, DiffFiles, NewFiles
 * and the newer project's diff status and properties. ChangeCount and DiffFiles rise only on the
 * first language, so a multilingual file counts once. The newer project is saved once at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using TELTATRO.CatapultD2HImportKit;
using TELTATRO.CoreKit;
using TELTATRO.DiffKit;
using TELTATRO.ReplicatedFileSystemKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
    /// <summary>
    /// Computes the differences between an older and a newer project.
    /// </summary>
    public class ProjectDifferController : Controller
    {
        /// <summary>
        /// Reset by ComputeDiff and ComputeDiffIDML but not by the ComputeDiff overload, which only
        /// adds to it.
        /// </summary>
        private int ChangeCount { get; set; }

        /// <summary>
        /// Optional; a listed file is skipped both while collecting and while comparing.
        /// </summary>
        public IList<IUrl> CorruptedFiles { get; set; }

        private IUrl Older
        {
            get
            {
                if (OlderProject == null)
                    return null;
                return OlderProject.SourceUrl;
            }
        }

        private IUrl Newer
        {
            get
            {
                if (NewerProject == null)
                    return null;
                return NewerProject.SourceUrl;
            }
        }

        /// <summary>
        ///     Gets the number of new files.
        /// </summary>
        /// <returns></returns>
        public int NewFileCount
        {
            get
            {
                if (NewFiles == null)
                    return 0;
                return NewFiles.Count;
            }
        }

        /// <summary>
        /// Maps each newer file that has no older counterpart to its segment count. That is the new
        /// XLIFF's unit count, or 0 for files compared directly.
        /// </summary>
        public IDictionary<IUrl, int> NewFiles { get; set; }

        /// <summary>
        /// Changed files counted once each; this controller never resets it.
        /// </summary>
        public int DiffFiles { get; set; }

        /// <summary>
        ///     Gets the number of new index map entries
        /// </summary>
        public int NewIndexEntries { get; set; }

        /// <summary>
        ///     Gets the number of new concept map entries
        /// </summary>
        public int NewConceptEntries { get; set; }

        /// <summary>
        /// Gets the directory to which the diffed files are written.
        /// </summary>
        public IUrl NewerFileLocation { get; set; }

        private LingoProject OlderProject { get; set; }
        private LingoProject NewerProject { get; set; }

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        /// <param name="older"></param>
        /// <param name="newer"></param>
        public ProjectDifferController(LingoProject older, LingoProject newer)
        {
            OlderProject = older;
            NewerProject = newer;
            NewFiles = new Dictionary<IUrl, int>();
        }

        /// <summary>
        /// Runs the comparison as a threaded job.
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public override object DoThreadedJob(object argument)
        {
            ComputeDiff();
            return ChangeCount;
        }

        /// <summary>
        /// Corrupted and missing files are always excluded. A file accepted by the tester is kept.
        /// Any other file is kept unless it is an internal XLIFF, so a plain file that fails the
        /// tester is still relevant.
        /// </summary>
        private bool IsRelevant(IUrl url, FileSystem.CollectorDelegate tester)
        {
            if (CorruptedFiles != null && CorruptedFiles.Contains(url))
                return false;
            if (!url.DoesFileExist())
                return false;
            if (tester(url))
                return true;
            return !url.IsInternalXliff();
        }


        /// <summary>
        /// Collects the newer project's files and compares them.
        /// </summary>
        /// <returns></returns>
        public int ComputeDiff()
        {
            ChangeCount = 0;
            SetProgress2(-1, -1);
            ExecContext.LogStandard("Collecting files to compare...");

            // Collect all the source and doc files
            FileSystem fileSystem = new FileSystem { ExecContext = ExecContext };
            // Files matching *.*scc are left out of the collection.
            fileSystem.SetExcludeFilter("*.*scc");
            // .skl files are dropped. Each remaining file is replaced by the file it belongs to
            // (GetNonPropsFile), so a property file and the file it describes collapse to one URL,
            // which Distinct keeps once.
            List<IUrl> newerList = (
                from IUrl file in NewerProject.CollectSourceFiles(fileSystem) // avoid parsing topic-content items
                where !file.HasExtensionIn("skl")
                select new { u = file, deprop = GetNonPropsFile(file) }
                into a
                where IsRelevant(a.deprop, NewerProject.Evaluator)   // restrict to specified conditions and manifestations
                select a.deprop
                    ).Distinct().ToList();



            // For Doc-To-Help projects the database is opened from the first source project file.
            // A file survives only if some project file's name, joined directly to the source
            // folder, equals it.
            if (NewerProject is DocToHelpLingoProject)
            {
                var d2h = new DatabaseWrapper(NewerProject.SourceProjectFiles.FirstOrDefault().ToFileSystemPath());
                var d2hProjectFiles = d2h.GetProjectFiles();
                // keep only newer files that belong to the Doc-To-Help project
                newerList = new List<IUrl>(newerList.Where(file => d2hProjectFiles.Where(d2hFile => NewerProject.SourceFolder.AddFile(d2hFile.Name).Equals(file)).Count() > 0));
            }

            // The index map and concept map are appended when the file exists, has entries and is
            // not already in the list.
            if (NewerProject.IndexMapUrl.DoesFileExist() && NewerProject.IndexMap.Count > 0
                && !newerList.Contains(NewerProject.IndexMapUrl))
            {
                newerList.Add(NewerProject.IndexMapUrl);
            }
            if (NewerProject.ConceptMapUrl.DoesFileExist() && NewerProject.ConceptMap.Count > 0
                && !newerList.Contains(NewerProject.ConceptMapUrl))
            {
                newerList.Add(NewerProject.ConceptMapUrl);
            }
            ExecContext.LogStandard("Finding differences among {0} files...", newerList.Count);
            ExecContext.SetStatus2("Comparing files...");
            SetProgress2(0, newerList.Count);
            ComputeDiff(newerList);
            return ChangeCount;
        }

        /// <summary>
        /// Same flow as ComputeDiff, but only files whose name without extension starts with
        /// "Story" are compared, and no Doc-To-Help filtering applies.
        /// </summary>
        public int ComputeDiffIDML()
        {
            ChangeCount = 0;
            SetProgress2(-1, -1);
            ExecContext.LogStandard("Collecting files to compare...");

            /* 	List of files to compare: only the story files
             */

            FileSystem fileSystem = new FileSystem { ExecContext = ExecContext };
            fileSystem.SetExcludeFilter("*.*scc");
            List<IUrl> newerList = (
                from IUrl file in NewerProject.CollectSourceFiles(fileSystem) // avoid parsing topic-content items
                where !file.HasExtensionIn("skl") && file.NameWithoutExtension.StartsWith("Story")
                select new { u = file, deprop = GetNonPropsFile(file) }
                into t
                where IsRelevant(t.deprop, NewerProject.Evaluator) // restrict to specified conditions and manifestations
                select t.deprop
            ).Distinct().ToList();

            if (NewerProject.IndexMapUrl.DoesFileExist() && NewerProject.IndexMap.Count > 0 && !newerList.Contains(NewerProject.IndexMapUrl))
            {
                newerList.Add(NewerProject.IndexMapUrl);
            }
            if (NewerProject.ConceptMapUrl.DoesFileExist() && NewerProject.ConceptMap.Count > 0 && !newerList.Contains(NewerProject.ConceptMapUrl))
            {
                newerList.Add(NewerProject.ConceptMapUrl);
            }
            ExecContext.LogStandard("Finding differences among {0} files...", newerList.Count);
            ExecContext.SetStatus2("Comparing files...");
            SetProgress2(0, newerList.Count);
            ComputeDiff(newerList);
            return ChangeCount;
        }

        /// <summary>
        /// Returns the file a property file or an office document's XML file belongs to,
        /// otherwise the file itself.
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        private static IUrl GetNonPropsFile(IUrl u)
        {
            // A property file maps to the name without its last extension.
            if (u.HasExtensionIn(FileSystem.PropertyFileExtension))
                return u.RemoveExtension();
            // For name.E.xml, where E is in OfficeDocumentExtensionList, the result is name.E; any
            // other .xml file is returned unchanged.
            if (u.HasExtensionIn("xml"))
            {
                IUrl baseUrl = u.RemoveExtension();
                if (baseUrl.HasExtensionIn(LingoProject.OfficeDocumentExtensionList))
                    return baseUrl;
            }
            return u;
        }

        /// <summary>
        /// Computes the differences for the given newer files.
        /// </summary>
        /// <param name="newerList">       </param>
        public void ComputeDiff(IEnumerable<IUrl> newerList)
        {
            // Each newer file is handled once per project language.
            foreach (var newer in newerList)
            {
                if (CorruptedFiles != null && CorruptedFiles.Contains(newer))
                    continue;

                // Languages are numbered from 1, so ChangeCount and DiffFiles change only when
                // langNumber is 1.
                int langNumber = 0;
                foreach (String lang in NewerProject.Languages)
                {
                    langNumber++;
                    ThrowOnAborted();
                    // The older source path is found by swapping the newer source folder prefix
                    // for the older one.
                    IUrl older = GetOlderSourceUrl(newer);
                    XliffFile newerXliff = XliffFile.GetXliff(newer, NewerProject.SourceLanguage,
                                                              (NewerProject.Languages.Count > 1 ? lang : null));
                    if (newerXliff != null)
                    {
                        // A newer file outside the source folder is taken to be under the target
                        // folder; that prefix is replaced with the source folder before mapping to
                        // the older target.
                        IUrl olderTarget = GetOlderTargetUrl(NewerProject.SourceFolder.IsPrefixOf(newer) ? newer : newer.ToReplacedPrefix(NewerProject.TargetFolder, NewerProject.SourceFolder));
                        // When the older base file is missing but its XLIFF exists, the newer file
                        // is copied in as the base so the older XLIFF can be read against it.
                        if (!olderTarget.DoesFileExist() && olderTarget.AddExtension(XliffFile.Extension).DoesFileExist())
                        {
                            FileSystem.Shared.CopyFile(newer, olderTarget);
                            string s = string.Format("Copying missing base file {0} because the XLIFF file was found...", olderTarget.Name);
                            LogEntry logEntry = new LogEntry("Differ", s, -1) { File = olderTarget.ToFileSystemPath() };
                            ExecContext.LogException(logEntry);
                        }
                        XliffFile oldXliff = null;
                        try
                        {
                            oldXliff = XliffFile.GetXliff(olderTarget, lang);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            FileSystem.Shared.DeleteFile(olderTarget, true);
                            FileSystem.Shared.CopyFile(newer, olderTarget);
                            string s = string.Format("Copying missing base file {0} because the XLIFF file was corrupted...", olderTarget.Name);
                            LogEntry logEntry = new LogEntry("Differ", s, -1) { File = olderTarget.ToFileSystemPath() };
                            ExecContext.LogException(logEntry);

                            if (langNumber == 1)
                            {
                                ChangeCount++;
                                DiffFiles++;
                            }
                            NewerProject.SetFileDiffStatus(newer, XmlDiffStatus.Changed);
                            newerXliff.Save();
                            continue;
                        }
                        if (oldXliff != null)
                        {
                            // When both XLIFFs are empty, nothing is merged and the newer XLIFF is
                            // not saved for this language.
                            if (newerXliff.Count + oldXliff.Count == 0)
                                continue;
                            int xliffChangedCount;
                            // Older translations are carried into the newer XLIFF using the older
                            // project's TM suggestion threshold, or 50 when it has no TM
                            // controller. The return value is the number of changed units.
                            if (OlderProject.ProjectTMController != null)
                            {
                                xliffChangedCount = newerXliff.ApplyOldXliff(oldXliff, OlderProject.ProjectTMController.SuggestionThreshold, false);
                            }
                            else
                            {
                                xliffChangedCount = newerXliff.ApplyOldXliff(oldXliff, 50, false);
                            }
                            // && binds tighter than ||. A file counts as changed if units changed,
                            // or, for non-PowerPoint files, DetailedBinaryDiff finds a difference.
                            // ChangeCount then grows by at least 1: with 0 changed units and
                            // differing content it adds 1, and with 7 changed units it adds 7.
                            if (xliffChangedCount > 0 || !older.HasExtensionIn(LingoProject.PowerPointExtensionList) && DetailedBinaryDiff(older, newer) != XmlDiffStatus.None)
                            {
                                if (langNumber == 1)
                                {
                                    ChangeCount += Math.Max(1, xliffChangedCount);
                                    DiffFiles++;
                                }
                                NewerProject.SetFileDiffStatus(newer, XmlDiffStatus.Changed);
                            }
                        }
                        else
                        {
                            // With no older XLIFF the file is treated as new, keyed by the newer
                            // URL with its unit count.
                            NewFiles[newer] = newerXliff.Count;
                        }
                        newerXliff.Save();
                        continue;
                    }
                    // Files without an XLIFF are compared directly.
                    XmlDiffStatus diff = FileDiffController.Compare(older, newer);
                    if (diff != XmlDiffStatus.None)
                    {
                        // A file with no older counterpart is recorded as new with 0 segments and
                        // counted once.
                        if (!older.DoesFileExist())
                        {
                            NewFiles[newer] = 0;
                            if (langNumber == 1)
                            {
                                ChangeCount++;
                            }
                            continue;
                        }
                        // The older file's "modified" property is carried over to the newer file
                        // for this language.
                        NewerProject.SetFileProperty(newer, "modified", OlderProject.LookupFileProperty(older, "modified", lang), lang);
                        // Non-XML files get their diff status set and are counted here. XML diff
                        // candidates only advance progress, and their diff status is not set in
                        // this method.
                        if (!newer.IsXmlDiffCandidate())
                        {
                            NewerProject.SetFileDiffStatus(newer, diff);
                            if (diff != XmlDiffStatus.None && langNumber == 1)
                            {
                                ChangeCount++;
                            }
                        }
                        else
                        {
                            IncProgress2();
                        }
                    }
                }
            }
            // One save after every file and language has been processed.
            NewerProject.Save();
        }


        /// <summary>
        /// Non-XML files return the plain comparison. XML files strip the root's attributes and
        /// reparse from the root element, which also drops anything before the root. Equal root
        /// text then yields None, so files that differ only in root attributes or prolog count as
        /// unchanged.
        /// </summary>
        private XmlDiffStatus DetailedBinaryDiff(IUrl older, IUrl newer)
        {
            XmlDiffStatus diff = FileDiffController.Compare(older, newer);
            if (!XmlDocumentWrapper.IsXmlFile(older))
                return diff;
            XDocument olderDoc = new XDocument().Load(older);
            XDocument newerDoc = new XDocument().Load(newer);
            olderDoc.Root.RemoveAttributes();
            newerDoc.Root.RemoveAttributes();
            olderDoc = XDocument.Parse(olderDoc.Root.ToString());
            newerDoc = XDocument.Parse(newerDoc.Root.ToString());
            if (olderDoc.Root.ToString().Equals(newerDoc.Root.ToString()))
            {
                diff = XmlDiffStatus.None;
            }
            else
            {
                diff = XmlDiffStatus.Changed;
            }
            return diff;
        }

        /// <exclude />		
        private IUrl GetNewerSourceUrl(IUrl older)
        {
            return older.ToReplacedPrefix(OlderProject.SourceFolder, NewerProject.SourceFolder);
        }

        /// <exclude />
        private IUrl GetOlderSourceUrl(IUrl newer)
        {
            return newer.ToReplacedPrefix(NewerProject.SourceFolder, OlderProject.SourceFolder);
        }

        /// <exclude />		
        private IUrl GetNewerTargetUrl(IUrl older)
        {
            IUrl newerSource = GetNewerSourceUrl(older);
            return NewerProject.GetTargetUrl(newerSource);
        }

        /// <exclude />
        private IUrl GetOlderTargetUrl(IUrl newer)
        {
            // Maps a newer path to the older project's source folder, then to that project's
            // target location.
            IUrl olderSource = GetOlderSourceUrl(newer);
            return OlderProject.GetTargetUrl(olderSource);
        }
    }
}
