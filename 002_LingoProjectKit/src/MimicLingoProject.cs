/*
 * Handles a project of miprj and mimov files. The Output folders under both the source and target
 * roots are excluded, and the file list also hides them and all target project files. Titles reads
 * every source project file as XML on first use. It maps each Section link, resolved against
 * TargetFolder, to its title. RenameBasisProject moves the first project file pair to the new name
 * and keeps its extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
    public class MimicLingoProject : LingoProject
    {
        public override string DefaultFilter
        {
            get
            {
                // The default filter is the same miprj and mimov pattern list used as the
                // translation candidates.
                return TranslationCandidatePatterns;
            }
        }

        public override bool HasSubfolders
        {
            get
            {
                return true;
            }
        }

        internal override IEnumerable<IUrl> ExcludedFolders
        {
            get
            {
                // The Output folder under both roots is yielded lazily, so the URLs are built
                // again on each enumeration.
                yield return SourceFolder.AddFolder("Output");
                yield return TargetFolder.AddFolder("Output");
            }
        }

        public override void LoadFileFilters(AppKit.DialogItemList filters)
        {
            // Three filter entries: both candidate types together, then movies only, then project
            // data only.
            DialogItem translationCandidates = new DialogItem(TranslationCandidatePatterns, "Translation Candidates");
            filters.Add(translationCandidates);

            DialogItem mimicMovieFiles = new DialogItem("*.mimov", "Mimic Movies");
            filters.Add(mimicMovieFiles);

            DialogItem mimicProjectFiles = new DialogItem("*.miprj", "Mimic Project Data");
            filters.Add(mimicProjectFiles);
        }

        public override void RenameBasisProject(string updatedName)
        {
            IUrl sourceIni = ProjectFiles.Keys.First();
            IUrl targetIni = ProjectFiles[sourceIni];

            // Both new URLs keep the old source file's extension.
            IUrl sourceUrl = SourceFolder.AddFileEscaped( updatedName).ToExtension(sourceIni.Extension);
            IUrl targetUrl = TargetFolder.AddFileEscaped(updatedName).ToExtension(sourceIni.Extension);

            // The old key is removed and the file is moved only when the name changes, and only if
            // the file exists. The new pair is stored either way.
            if (!sourceIni.Name.Equals(updatedName))
            {
                if (sourceIni.DoesFileExist())
                {
                    FileSystem.Shared.MoveFile(sourceIni, sourceUrl);
                }

                ProjectFiles.Remove(sourceIni);
            }
            ProjectFiles[sourceUrl] = targetUrl;

            // The target is a value in ProjectFiles, so only its file on disk is moved.
            if (!targetIni.Name.Equals(updatedName))
            {
                if (targetIni.DoesFileExist())
                {
                    FileSystem.Shared.MoveFile(targetIni, targetUrl);
                }
            }

            FilePropertyCache.RenameBasisProject(sourceIni, sourceUrl);

            Save();
        }

        /// <summary>
        /// Built on first read from SourceProjectFiles and kept for later reads.
        /// </summary>
        IDictionary<IUrl, string> mTitles;
        private IDictionary<IUrl, string> Titles
        {
            get
            {
                if (mTitles != null)
                {
                    return mTitles;
                }

                mTitles = new Dictionary<IUrl, string>();
                foreach (IUrl u in SourceProjectFiles)
                {
                    XmlDocument doc = new XmlDocument();
                    XmlDocumentWrapper.Load(doc, u);
                    // The nodes are found by LookupDescendantsWithAttribute with "Section" and
                    // "Link".
                    XmlNodeList nodes = doc.DocumentElement.LookupDescendantsWithAttribute("Section", "Link");

                    foreach (XmlNode n in nodes)
                    {
                        // A missing Title or Link attribute falls back to an empty string.
                        string title = n.GetAttributeString("Title", string.Empty);
                        string link  = n.GetAttributeString("Link", string.Empty);
                        Url linkUrl  = new Url(TargetFolder, link);

                        // When a link occurs more than once, the later title overwrites the
                        // earlier one.
                        mTitles[linkUrl] = title;
                    }
                }

                return mTitles;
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
                return "miprj" + ";" + "mimov"; 
            }
        }

        public override string ExportApplicationName
        {
            get
            {
                return "Mimic";
            }
        }

        internal MimicLingoProject()
        {
            // The checks run in order. Target project files are hidden first. Folders are shown
            // unless named "Output". Files are left to CanTranslate.
            Evaluator = (u) =>
            {
                if (TargetProjectFiles.Contains(u))
                {
                    return false;
                }

                if (u.IsFolderPath)
                {
                    if (u.Name == "Output")
                    {
                        return false;
                    }
                    return true;
                }
                return CanTranslate(u);
            };
        }

        public static bool CanCreateFrom(IUrl u)
        {
            // Accepts only files with the miprj or mimov extension.
            return u.HasExtensionIn(TranslationCandidateExtensions);
        }

        public override string GetVariableValue(string longname)
        {
            return null;
        }
    }
}
