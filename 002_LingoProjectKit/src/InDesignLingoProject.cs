/*
 * Handles a project built on one IDML package. Cache copies the source and target package URLs out
 * of ProjectFiles. SourceRoot and TargetRoot lazily point at designmap.xml inside a folder named
 * after the source package, under the source and target folders. Files whose names start with
 * "_Meta" are hidden from the file list, and CanTranslate decides the rest. RenameBasisProject
 * changes only the project records and the property cache, not files on disk.
 */
using System;
using System.Collections.Generic;

using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LingoProjectKit
{
    public class InDesignLingoProject : LingoProject
    {
        public override bool RequiresFolderOnExport 
        { 
            get 
            { 
                return false; 
            } 
        }

        public override bool HasSubfolders
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Null until Cache runs; reset by Cache and by RenameBasisProject.
        /// </summary>
        IUrl mSourcePackage;
        IUrl SourcePackage
        {
            get { return mSourcePackage; }
        }
        
        IUrl mTargetPackage;
        IUrl TargetPackage
        {
            get { return mTargetPackage; }
        }

        IUrl mSourceRoot;
        IUrl SourceRoot
        {
            get 
            {
                if (mSourceRoot == null)
                {
                    // Built once from the source package's file name plus "/designmap.xml" and
                    // cached, so a later rename leaves it as it was.
                    string subpathToRootXML = SourcePackage.GetFileName() + "/designmap.xml";
                    mSourceRoot = SourceFolder.AddFileEscaped(subpathToRootXML);
                }
                return mSourceRoot;
            }
        }

        IUrl mTargetRoot;
        IUrl TargetRoot
        {
            get
            {
                if (mTargetRoot == null)
                {
                    // The target root also takes the source package's file name, placed under
                    // TargetFolder.
                    string subpathToRootXML = SourcePackage.GetFileName() + "/designmap.xml";
                    mTargetRoot = TargetFolder.AddFileEscaped(subpathToRootXML);
                }
                return mTargetRoot;
            }
        }

        public static string TranslationCandidatePatterns
        {
            get
            {
                // Patterns come from PackageLingoProject's extension list, not from this class's
                // TranslationCandidateExtensions.
                return Url.ExtensionListToPatternList(PackageLingoProject.TranslationCandidateExtensions);
            }
        }

        public static string TranslationCandidateExtensions
        {
            get
            {
                // The Catapult topic, CSS, page layout, snippet, index-map and concept-map
                // extension lists are joined with semicolons.
                return string.Join(";",
                    new string[] 
                    { 
                        CatapultTopicFile.ExtensionList, 
                        CatapultCssFile.ExtensionList,
                        CatapultPageLayoutFile.ExtensionList,
                        CatapultSnippetFile.ExtensionList,
                        LingoIndexStringMap.ExtensionList,
                        LingoConceptStringMap.ExtensionList
                    });
            }
        }

        public static string InDesignExtensionList
        {
            get
            {
                return "idml";
            }
        }

        public override string ExportApplicationName
        {
            get
            {
                return "InDesign";
            }
        }

        public override string ExportApplicationID
        {
            get
            {
                return null;
            }
        }

        internal InDesignLingoProject()
        {
            Evaluator = ShouldShowInFileList;
        }

        protected override void Cache()
        {
            base.Cache();
            // With several entries, the last pair enumerated wins. With none, both fields keep
            // their earlier values.
            foreach (var pair in ProjectFiles)
            {
                mSourcePackage = pair.Key;
                mTargetPackage = pair.Value;
            }
        }

        bool ShouldShowInFileList(IUrl u)
        {
            // Names starting with "_Meta" are rejected before CanTranslate is asked.
            if (u.Name.StartsWith("_Meta"))
            {
                return false;
            }
            return CanTranslate(u); 
        }

        public override void RenameBasisProject(string updatedName)
        {
            // The new URLs sit in the same folders as the current packages, and updatedName is
            // used as given with no extension added.
            IUrl updatedSource = mSourcePackage.ToFolder().AddFileEscaped(updatedName);
            IUrl updatedTarget = mTargetPackage.ToFolder().AddFileEscaped(updatedName);
            
            // The old key is removed and the property cache re-keyed before the fields and the new
            // pair are set; Save then writes the project.
            ProjectFiles.Remove(mSourcePackage);
            FilePropertyCache.RenameBasisProject(mSourcePackage, updatedSource);

            mSourcePackage = updatedSource;
            mTargetPackage = updatedTarget;
            ProjectFiles[updatedSource] = updatedTarget;

            Save();
        }

        public override string GetVariableValue(string longname)
        {
            return null;
        }

        public static bool CanCreateFrom(IUrl u)
        {
            return u.HasExtensionIn(InDesignExtensionList);
        }
    }
}
