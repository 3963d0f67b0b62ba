/*
 * Rebuilds a translation project's derived data after its files change. Update segments the source
 * and target folders and stores each target file's segment count. It then runs cleanups chosen by
 * the project's previous file format version and regenerates XLIFF for both folders. Next it
 * copies source text into the matching target translation units. Files reset by the cleanups or
 * reported as corrupt are gathered on the way. Those not yet in the project are added with their
 * segment counts, and translation-memory suggestions are applied to them when a memory was
 * supplied. Status, progress and abort checks all go through ExecContext.
 */
namespace TELTATRO.LingoProjectKit {
    using TELTATRO.ApplicationFramework;
    using TELTATRO.CoreKit;
    using TELTATRO.DiffKit;
    using TELTATRO.IOKit;
    using TELTATRO.TextUtilitiesKit;
    using TELTATRO.XliffKit;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class UpdateProjectController : Controller {

        private LingoProject mProject;


        protected LingoProject Project { get => mProject; set => mProject = value; }

        /// <summary>
        /// Gets the TranslationMemory
        /// </summary>
        public AppKit.ITranslationMemoryController TranslationMemory { get; protected set; }

        /// <summary>
        /// tm may be null; in that case Update adds the reset files to the project but applies no
        /// translation-memory suggestions to them.
        /// </summary>
        public UpdateProjectController(LingoProject project, AppKit.ITranslationMemoryController tm) {
            this.Project = project;
            TranslationMemory = tm;
        }

        /// <summary>
        /// Runs the whole update on the worker thread and returns true whenever Update returns
        /// normally.
        /// </summary>
        public override object DoThreadedJob(object argument) {
            Update();
            return true;
        }


        public virtual void Update() {
            ExecContext.SetProgress2(-1, -1);

            // The version is read before TryToUpgradeProjectFile runs, so the migration steps
            // below are chosen by the version the project had on disk before this update.
            int oldVersion = Project.FileFormatVersion;
            var currentVersion = LingoProject.CurrentFileFormatVersion;

            Project.TryToUpgradeProjectFile();

            ExecContext.SetStatus2("Finding segments in files...");
            var ps = new ProjectSegmenterController(Project.SourceFolder, Project.SourceLanguage);
            ps.ExecContext = this.ExecContext;
            ps.ExcludeFolders = this.Project.ExcludedFolders;
            ps.Segment();

            // ps is reused for the target folder, so only the target segmenter's SegmentedFiles
            // feed the segment counts recorded below.
            ps = new ProjectSegmenterController(Project.TargetFolder, Project.Language);
            ps.ExecContext = this.ExecContext;
            ps.ExcludeFolders = this.Project.ExcludedFolders;
            ps.Segment();
            var doc = new System.Xml.XmlDocument();

            if (ps.SegmentedFiles.Count > 0) {
                ExecContext.SetStatus("Counting segments in files...");
                ExecContext.SetProgress(1, ps.SegmentedFiles.Count);

                foreach (var kvp in ps.SegmentedFiles) {
                    ThrowOnAborted();
                    var c = kvp.Value;
                    // Keys are mapped through GetTargetUrl before the count is stored, so the
                    // segmentCount property is always set on a target-folder URL.
                    var file = Project.GetTargetUrl(kvp.Key);

                    Project.SetFileProperty(file, "segmentCount", c);

                    IncProgress(1);
                }
            }

            var previouslyCorrupt = new List<IUrl>();

            // The version steps cascade: a version 1 project is shifted to 2 and then runs both
            // cleanups, a version 2 project runs both, a version 3 project runs only the RTF one,
            // and later versions run neither.
            if (oldVersion == 1) {
                oldVersion++;    //simply shift to next version
            }


            if (oldVersion == 2) {
                // The cleanup methods are iterators, so their deletions and copies happen only
                // because AddRange enumerates them here.
                previouslyCorrupt.AddRange(CleanupOldWordFiles());

                oldVersion++;
            }

            if (oldVersion == 3) {
                previouslyCorrupt.AddRange(CleanupOldPropsWithRTF());

                oldVersion++;
            }



            ExecContext.SetStatus("Updating non-topic source language files...");

            var sx = new XliffGeneratorController(Project.SourceFolder, Project.SourceLanguage, Project.Language);
            sx.ExecContext = ExecContext;
            sx.Generate();

            // Any corrupt files from source folder need to be handled in the target folder)
            if (sx.PreviouslyCorruptFiles.Count > 0)
                previouslyCorrupt.AddRange(CleanupCorruptionInTarget(sx.PreviouslyCorruptFiles));

            ExecContext.SetStatus("Updating non-topic target language files...");
            var tx = new XliffGeneratorController(Project.TargetFolder, Project.SourceLanguage, Project.Language);
            tx.ExecContext = ExecContext;
            tx.Generate();

            // Source and target XLIFFs are paired by their path relative to their own folder, so
            // Source/a/b.txt pairs with Target/a/b.txt through "a/b.txt". This is an inner join,
            // so a file present on only one side is not merged.
            var srcXligMap = from srcX in sx.GeneratedXliffs
                             select new { subpath = srcX.SourceUrl.ToRelative(Project.SourceFolder).ToString(), srcX };
            var tgtXligMap = from a in srcXligMap
                             join tgtX in tx.GeneratedXliffs on a.subpath equals tgtX.SourceUrl.ToRelative(Project.TargetFolder).ToString()
                             select new { a.srcX, tgtX };

            var nonEmpties = from a in tgtXligMap
                             where a.srcX.Count > 0 || a.tgtX.Count > 0
                             select new { src = a.srcX, tgt = a.tgtX };

            // merges is a deferred query, so Count() and the foreach below each evaluate the join
            // again.
            var merges = from a in nonEmpties
                         select new {
                             SourceXliff = a.src,
                             TargetXliff = a.tgt
                         };

            ExecContext.SetStatus("Merging non-topic files...");
            ExecContext.SetProgress(0, merges.Count());
            foreach (var mx in merges) {
                ThrowOnAborted();

                MergeXliff(mx.SourceXliff, mx.TargetXliff);
                IncProgress(1);
            }


            // Names are compared only when the two lists differ in length, and only by file name
            // without path, counting only non-empty XLIFFs. Equal-length lists holding different
            // files log nothing.
            if (sx.GeneratedXliffs.Count > tx.GeneratedXliffs.Count) {
                var missing = sx.GeneratedXliffs.Where(x => x.Count > 0).Select(x => x.SourceUrl.Name).Except(
                              tx.GeneratedXliffs.Where(x => x.Count > 0).Select(x => x.SourceUrl.Name));
                foreach (var file in missing)
                    ExecContext.LogStandard(string.Format("Found {0} in Source side only. Please check the project.", file));

            } else if (tx.GeneratedXliffs.Count > sx.GeneratedXliffs.Count) {
                var missing = tx.GeneratedXliffs.Where(x => x.Count > 0).Select(x => x.SourceUrl.Name).Except(
                              sx.GeneratedXliffs.Where(x => x.Count > 0).Select(x => x.SourceUrl.Name));
                foreach (var file in missing)
                    ExecContext.LogStandard(string.Format("Found {0} in Target side only. Please check the project.", file));

            }

            // The target generator's keys are added as they are, with no GetTargetUrl mapping,
            // unlike the source-side corruption entries.
            previouslyCorrupt.AddRange(tx.PreviouslyCorruptFiles.Keys);
            if (previouslyCorrupt.Count > 0) {
                // Maps a file to the URL an XLIFF would record as its Original. An image maps to
                // its property file, and an Office document maps to its name with "xml" appended.
                // Any other file maps to itself.
                Func<IUrl, IUrl> possiblator = u => u.HasExtensionIn(LingoProject.ImageExtensionList)
                                              ? FileSystem.Shared.GetFilePropertyFile(u)
                                              : (u.HasExtensionIn(LingoProject.OfficeDocumentExtensionList)
                                                          ? u.AddExtension("xml")
                                                          : u);
                // Keeps only files the project does not already list. CollectFiles is called again
                // for every candidate.
                var otherFiles = from d in previouslyCorrupt
                                 where !Project.CollectFiles().Contains(d)
                                 select new { d, possibleOriginal = possiblator(d) };

                // Joining on Original supplies the segment count. A file with no matching target
                // XLIFF is not added to the project.
                var joinedList = from a in otherFiles
                                 join x in tx.GeneratedXliffs on a.possibleOriginal equals x.Original
                                 select new { subpath = a.d, count = x.Count };
                Project.AddFiles(Project.OriginalProject, joinedList.Select(_ => new KeyValuePair<IUrl, int>(_.subpath, _.count)));

                if (this.TranslationMemory == null) return;

                ApplyTranslationsToPreviouslyCorruptedFiles(this.TranslationMemory, previouslyCorrupt);
            }




        }

        /// <summary>
        /// Lazily yields target image URLs. It takes source images that exist and whose property
        /// file contains an RTF header. For each one it deletes the target image's XLIFF and
        /// skeleton, copies the source image and property file over the target ones, and marks the
        /// image untranslated if the project lists it.
        /// </summary>
        private IEnumerable<IUrl> CleanupOldPropsWithRTF() {
            var images = ( from u in Project.CollectSourceFiles().Cast<IUrl>()
                           where u.HasExtensionIn(LingoProject.ImageExtensionList)
                                    && u.DoesFileExist()
                           select new { u = u, props = FileSystem.Shared.GetFilePropertyFile(u) } into package
                           where package.props.DoesFileExist()
                                    && package.props.FileContainsString("{\\rtf")
                           select new { SourceImage = package.u, SourceProps = package.props, TargetImage = Project.GetTargetUrl(package.u), TargetProps = Project.GetTargetUrl(package.props) } );

            foreach (var image in images) {
                var xlf = XliffFile.GetXliff(image.TargetImage);
                if (xlf != null) {
                    FileSystem.Shared.TryDeleteFile(xlf.SourceUrl);
                    FileSystem.Shared.TryDeleteFile(xlf.Skeleton);
                }
                FileSystem.Shared.CopyFile(image.SourceImage, image.TargetImage);
                FileSystem.Shared.CopyFile(image.SourceProps, image.TargetProps);
                if (Project.CollectFiles().Contains(image.TargetImage))
                    Project.SetTranslationStatus(image.TargetImage, FileTranslationStatus.StatusWithCode("untranslated"));
                yield return image.TargetImage;
            }
        }

        /// <summary>
        /// For each corrupt source file it yields the target URL first. Its related files are
        /// deleted in the target folder only when enumeration moves past that entry.
        /// </summary>
        private IEnumerable<IUrl> CleanupCorruptionInTarget(IDictionary<IUrl, IList<IUrl>> sourceCorruption) {
            foreach (var kvp in sourceCorruption) {
                yield return Project.GetTargetUrl(kvp.Key);
                foreach (var uu in kvp.Value) {
                    var u = Project.GetTargetUrl(uu);
                    FileSystem.Shared.TryDeleteFile(u);
                }
            }

        }

        /// <summary>
        /// Lazily yields target URLs of existing source Word documents. Each one's target XLIFF and
        /// skeleton are deleted and its translation status is reset to untranslated.
        /// </summary>
        private IEnumerable<IUrl> CleanupOldWordFiles() {
            var wordFiles = from u in Project.CollectSourceFiles().Cast<IUrl>()
                            where u.HasExtensionIn(LingoProject.WordDocumentExtensionList)
                                  && u.DoesFileExist()
                            select u;

            foreach (var wordFile in wordFiles) {
                var xlf = XliffFile.GetXliff(wordFile);
                var targetOfficeFile = Project.GetTargetUrl(wordFile);

                IUrl targetXliff, targetSkeleton;
                // When the source document has an XLIFF, that XLIFF and its skeleton are deleted
                // and their target counterparts are derived from their paths. Otherwise the XLIFF
                // is looked up beside the target document, and the file is skipped if none is
                // found.
                if (xlf != null) {
                    FileSystem.Shared.TryDeleteFile(xlf.SourceUrl);
                    FileSystem.Shared.TryDeleteFile(xlf.Skeleton);

                    targetXliff = Project.GetTargetUrl(xlf.SourceUrl);
                    targetSkeleton = Project.GetTargetUrl(xlf.Skeleton);
                } else {
                    // It they're identical
                    xlf = XliffFile.GetXliff(targetOfficeFile);
                    if (xlf == null) continue;
                    targetXliff = xlf.SourceUrl;
                    targetSkeleton = xlf.Skeleton;
                }

                Project.SetTranslationStatus(targetOfficeFile, FileTranslationStatus.StatusWithCode("untranslated"));

                FileSystem.Shared.TryDeleteFile(targetXliff);
                FileSystem.Shared.TryDeleteFile(targetSkeleton);
                yield return targetOfficeFile;
            }
        }

        private void ApplyTranslationsToPreviouslyCorruptedFiles(AppKit.ITranslationMemoryController tm, IList<IUrl> iList) {
            // The suggestion pass is limited to the given list of reset or corrupt files and
            // reports through this controller's ExecContext.
            var ctrlr = new ProjectSuggestionController(this.Project, tm, 100) {
                GatheredFiles = iList,
                ExecContext = this.ExecContext
            };
            ctrlr.Process();
        }

        private void MergeXliff(XliffFile s, XliffFile t) {
            // When unit counts differ, no text is copied, but the source is still cleaned up and
            // the target still saved.
            if (s.Count != t.Count) {
                s.Cleanup();
                t.Save();
                return;
            }

            SetProgress2(1, s.TranslationUnits.Count);

            // Units are matched only by position. With 5 units on each side, target unit i gets
            // the Source and SegSource of source unit i, and its own translation is left
            // untouched.
            for (var i = 0; i < s.TranslationUnits.Count; i++) {
                ThrowOnAborted();

                var srcU = s.TranslationUnits[i];
                var tgtU = t.TranslationUnits[i];

                tgtU.Source = srcU.Source;
                tgtU.SegSource = srcU.SegSource;
                IncProgress2(1);
            }

            s.Cleanup();
            t.Save();
        }

    }

}
