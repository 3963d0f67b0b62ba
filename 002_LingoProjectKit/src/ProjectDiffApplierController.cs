/*
 * Carries detected changes from a project's source folder over to its target folder. The
 * parameterless ApplyDiff first copies .skl and .props files that have no target yet. It then
 * walks the project's updated files, and for each file and language it does one of three things:
 * saves a regenerated XLIFF beside the target, copies the file unchanged, or merges the revised
 * XML structure into the existing target through the project's XmlDiffController. mChangeCount is
 * reset only by the parameterless ApplyDiff, and the list overload adds to it. On the XML merge
 * path, targets whose translation status code is "bundled" are listed in BundledUpdatedFiles and
 * keep their status instead of being reset to Untranslated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Ionic.Zip;
using TELTATRO.AppKit;
using TELTATRO.CatapultD2HImportKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CompressionKit;
using TELTATRO.CoreKit;
using TELTATRO.DiffKit;
using TELTATRO.DitaKit;
using TELTATRO.HtmlKit;
using TELTATRO.InDesignKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.MifKit;
using TELTATRO.ReplicatedFileSystemKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
    /// <summary>
    ///                 Applies designated changes to Origin Files.
    /// </summary>
    public class ProjectDiffApplierController : Controller
    {
        /// <summary>
        /// Total changes counted by the current run; ApplyDiff and DoThreadedJob both return it.
        /// </summary>
        private int mChangeCount;
        private LingoProject mLingoProject;
        /// <summary>
        /// While true, every merge drops deleted elements. When false, only TOC and browse-sequence
        /// files get deletions removed (see ShouldRemoveDeleted). The constructor always sets it to
        /// true.
        /// </summary>
        private bool mRemoveDeleted = true;


        /// <summary>
        /// Yields null without a project, but ApplyDiff uses it without a check, so the controller
        /// needs a project that has an XmlDiffController.
        /// </summary>
        protected XmlDiffController XmlDiffController
        {
            get { return mLingoProject == null ? null : mLingoProject.XmlDiffController; }
        }


        /// <summary></summary>
        /// <param name="project"></param>
        public ProjectDiffApplierController(LingoProject project)
        {
            mLingoProject = project;
            mRemoveDeleted = true;
            BundledUpdatedFiles = new List<IUrl>();
        }

        /// <summary></summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public override object DoThreadedJob(object argument)
        {
            // Threaded entry point; the change count is returned boxed as the job result.
            ApplyDiff();
            return mChangeCount;
        }

        /// <summary>
        ///             Applies the XML structural differences between this project's source files
        ///             and their target files.
        /// </summary>
        public int ApplyDiff()
        {
            mChangeCount = 0;
            // The diff controller shares this controller's execution context, so its log entries
            // and its LastException (read after a failed merge) land in the same place.
            XmlDiffController.ExecContext = ExecContext;
            // Progress bounds stay at -1 while the file list is built and are set to 0..count just
            // before the per-file loop.
            SetProgress2(-1, -1);
            ExecContext.LogStandard("Collecting files to apply differences on...");
            // Materialised so its Count can size the progress range before the loop.
            List<IUrl> srcList = mLingoProject.GetUpdatedFiles().ToList();
            /*
             *	Copies skeleton and property files that have no counterpart in the target folder yet
             */
            var filesWithoutTarget = from extra in FileSystem.Shared.CollectFiles(mLingoProject.SourceFolder, "*.skl;*.props", FileTreeOperation.DepthFirst).Cast<IUrl>()
                              select new {extra, tgt = mLingoProject.GetTargetUrl(extra)} into a
                              where !a.tgt.DoesFileExist()
                              select new {Diffed = a.extra, Target = a.tgt};

            // Only sources whose target path does not exist yet are copied, so existing targets
            // are never overwritten here; the target folder is created first when it is missing.
            foreach (var file in filesWithoutTarget)
            {
                if (!file.Target.ToFolder().DoesDirectoryExist())
                {
                    FileSystem.Shared.CreateDirectory(file.Target.ToFolder());
                }
                FileSystem.Shared.CopyFile(file.Diffed, file.Target);
            }
            ExecContext.LogStandard("Applying differences files...");
            SetProgress2(0, srcList.Count);
            ApplyDiff(srcList);
            return mChangeCount;
        }

        /// <summary>
        /// Handles each updated file as follows. It counts one change when the target URL is the
        /// file itself, copies invalid XML unchanged with a logged warning, and otherwise runs the
        /// per-language XLIFF or XML merge logic. The count adds to mChangeCount without resetting
        /// it.
        /// </summary>
        public void ApplyDiff(IEnumerable<IUrl> sourceFileList)
        {
            foreach (IUrl fileUrl in sourceFileList)
            {
                ThrowOnAborted();
                IncProgress2();
                IUrl srcUrl = mLingoProject.GetSourceUrl(fileUrl);
                IUrl tgtUrl = mLingoProject.GetTargetUrl(fileUrl);
                // Diff status is stored per target URL, so it is looked up with tgtUrl rather than
                // the source URL.
                XmlDiffStatus diffStatus = mLingoProject.GetFileDiffStatus(tgtUrl);
                // Source and target resolve to the same URL, so nothing is copied or merged; the
                // file only adds one to the count.
                if (tgtUrl.Equals(fileUrl))
                {
                    mChangeCount++;
                }
                else if (diffStatus == XmlDiffStatus.Invalid)
                {
                    var ent =
                        new LogEntry
                        {
                            Message = string.Format("Copying invalid XML file {0} to target folder, must be fixed later in order to translate.", fileUrl.Name),
                            Subsystem = "Diff Applier", File = fileUrl.ToFileSystemPath()
                        };
                    ExecContext.LogException(ent);
                    // The file is copied with no language handling, so every language receives the
                    // same invalid target.
                    FileSystem.Shared.CopyFile(fileUrl, tgtUrl);
                }
                else
                {
                    foreach (String lang in mLingoProject.Languages)
                    {
                        FileTranslationStatus beforeStatus = mLingoProject.GetTranslationStatus(tgtUrl, lang);
                        // A language argument is passed only when the project has more than one
                        // language; single-language projects look up the XLIFF without one.
                        XliffFile xliff = XliffFile.GetXliff(fileUrl, (mLingoProject.Languages.Count > 1 ? lang : null));
                        if (xliff != null)
                        {
                            // A changed file whose status code was "bundled" before any update is
                            // remembered for later handling. Its status may still be moved to
                            // InProgress further down.
                            if (diffStatus != XmlDiffStatus.None && beforeStatus?.Code == "bundled") {
                                BundledUpdatedFiles.Add(tgtUrl);
                            }
                            xliff.UseAlternatesWithThreshold(100);
                            // The XLIFF is placed in the target's folder under the source XLIFF's
                            // file name.
                            var xliffUrl = tgtUrl.ToFolder().AddFileEscaped(xliff.SourceUrl.Name);
                            // If the XLIFF is internal, or the target is not the XLIFF file
                            // itself, the XLIFF is saved and the target is replaced by a copy of
                            // the untouched source. Otherwise the target is the XLIFF and only a
                            // copy of it is saved.
                            if (xliffUrl.IsInternalXliff() || !tgtUrl.Equals(xliffUrl))
                            {
                                xliff.SaveTo(xliffUrl, mLingoProject.Languages.Count > 1);
                                FileSystem.Shared.DeleteFile(tgtUrl);
                                fileUrl.SafeCopyTo(tgtUrl);			// copy the untouched sourcefile to the targetfile location.
                            }
                            else
                            {
                                xliff.SaveCopyTo(xliffUrl);
                            }
                            // Status is read again after saving. Null means the project has no
                            // entry for this target and language, so one is added with the XLIFF's
                            // unit count.
                            var afterStatus = mLingoProject.GetTranslationStatus(tgtUrl, lang);
                            if (afterStatus == null)
                            {
                                mLingoProject.AddFile(null, tgtUrl, xliff.Count, null, lang);
                            }
                            else
                            {
                                mLingoProject.SetFileProperty(tgtUrl, "segmentCount", xliff.Count, lang);
                                // A finished status is reopened only when the file really differs.
                                // For example, Reviewed with diff status Changed becomes
                                // InProgress, while Reviewed with status None stays Reviewed.
                                if (
                                    (afterStatus.Equals(FileTranslationStatus.Completed) ||
                                     afterStatus.Equals(FileTranslationStatus.Reviewed) ||
                                     afterStatus.Equals(FileTranslationStatus.Approved))
                                     && diffStatus != XmlDiffStatus.None)
                                {
                                    mLingoProject.SetTranslationStatus(tgtUrl, FileTranslationStatus.InProgress, lang);
                                }
                            }
                        }
                        else if (!fileUrl.AddExtension(XliffFile.Extension).DoesFileExist()
                                 && !fileUrl.ToExtension(XliffFile.Extension).DoesFileExist())
                        {
                            // Reached only when no XLIFF was returned and none exists under either
                            // the appended or the replaced extension. Non-XML files are then
                            // copied as they are, when present, and the next language is handled.
                            if (!fileUrl.IsXmlDiffCandidate())
                            {
                                if (fileUrl.DoesFileExist()) {
                                    FileSystem.Shared.CopyFile(fileUrl, tgtUrl);
                                }
                                continue;
                            }
                            // The segmenter is built for the project's source language. It can be
                            // null, so each use below checks for that.
                            XmlSegmenter segmenter = XmlSegmenter.Create(mLingoProject.SourceLanguage, tgtUrl);
                            #region  if there are structural (XML) differences, apply them
                            // Unchanged files keep their existing target and status for this
                            // language.
                            if (diffStatus == XmlDiffStatus.None)
                            {
                                continue;
                            }
                            // Bundled targets keep their status and are listed; any other target
                            // is reset to Untranslated for this language before the merge starts.
                            if (beforeStatus?.Code == "bundled")
                            {
                                BundledUpdatedFiles.Add(tgtUrl);
                            }
                            else
                            {
                                mLingoProject.SetTranslationStatus(tgtUrl, FileTranslationStatus.Untranslated, lang);
                            }
                            ThrowOnAborted();
                            XmlDocument revisedDoc = new XmlDocument();
                            // A revised file that fails to parse is skipped for this language. The
                            // status change above has already been made by then.
                            try
                            {
                                XmlDocumentWrapper.Load(revisedDoc, fileUrl);
                            }
                            catch (XmlException)
                            {
                                continue;
                            }
                            // A new file has no target to merge into. The source is segmented,
                            // saved back over the source file itself, and then copied to the
                            // target. Its segment count is read from the segmented root, and
                            // nothing is added to mChangeCount.
                            if (diffStatus == XmlDiffStatus.NewFile)
                            {
                                if (segmenter != null)
                                    revisedDoc = segmenter.Segment(revisedDoc);
                                XmlDocumentWrapper.Save(revisedDoc, fileUrl);
                                mLingoProject.SetFileProperty(tgtUrl, "segmentCount", revisedDoc.DocumentElement.GetTorbeTraAttributeInt("segmentCount"), lang);
                                FileSystem.Shared.CopyFile(fileUrl, tgtUrl);
                                continue;
                            }
                            XmlDocument originalDoc = new XmlDocument();
                            // The current target is the merge base; diff-status markers are
                            // stripped and it is segmented before TryApply changes it in place.
                            XmlDocumentWrapper.Load(originalDoc, tgtUrl);
                            originalDoc.RemoveDiffStatus();
                            if (segmenter != null)
                                originalDoc = segmenter.Segment(originalDoc);

                            bool ok = XmlDiffController.TryApply(revisedDoc, originalDoc, ShouldRemoveDeleted(tgtUrl));
                            int changeCount = XmlDiffController.ChangeCount;
                            // If the merge fails, the target's content is replaced wholesale by
                            // the revised document and marked NewFile. The change count is forced
                            // to at least 1 so the replacement is saved.
                            if (!ok)
                            {
                                LogEntry ent = new LogEntry
                                {
                                    Message = String.Format("Structure has changed too much in target file. Have to treat {0} as a new topic.", tgtUrl.Name),
                                    Subsystem = "Diff Applier", File = tgtUrl.ToFileSystemPath(), LongMessage = ExecContext.LastException.Message
                                };
                                ExecContext.LogException(ent);
                                originalDoc.InnerXml = revisedDoc.InnerXml;
                                mLingoProject.SetFileDiffStatus(tgtUrl, XmlDiffStatus.NewFile);
                                ok = true;
                                changeCount = Math.Max(1, XmlDiffController.ChangeCount);
                            }
                            // The target is rewritten only when something changed; XHTML targets
                            // go through SaveAsXhtml so their XHTML form is kept.
                            if (ok && changeCount > 0) {
                                if (XmlDocumentWrapper.IsXhtml(originalDoc)) {
                                    XmlDocumentWrapper.SaveAsXhtml(originalDoc, tgtUrl);
                                } else {
                                    XmlDocumentWrapper.Save(originalDoc, tgtUrl);
                                }
                            }
                            // The segment count is taken from the revised document's root
                            // attribute, not from the merged target.
                            mLingoProject.SetFileProperty(tgtUrl, "segmentCount", revisedDoc.DocumentElement.GetTorbeTraAttributeInt("segmentCount"), lang);
                            mChangeCount += changeCount;
                            #endregion
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With mRemoveDeleted false, only URLs whose extension appears in the TOC or
        /// browse-sequence extension lists (joined with semicolons) return true.
        /// </summary>
        private bool ShouldRemoveDeleted(IUrl url)
        {
            if (mRemoveDeleted) return true;
            string exclusions = string.Join(";", CatapultTocFile.ExtensionList, CatapultBrowseSequenceFile.ExtensionList);
            return url.HasExtensionIn(exclusions);
        }

        private void UpdateLanguage(IUrl file)
        {
        }

        /// <summary>
        /// ApplyDiff never clears this list, and it can hold the same target once per language.
        /// </summary>
        public IList<IUrl> BundledUpdatedFiles { get; set; }

        public BundleType UpdatedBundleType { get; set; }
    }
}
