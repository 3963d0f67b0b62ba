/*
 * Wraps a pair of CatapultProject objects, a source and a target project, so they can be used as a
 * LingoProject. Cache loads both from the ProjectFiles map, and most other members hand their work
 * to the target project, or to the source project for concept and keyword scans, falling back to
 * base behaviour where a null check exists. Files under the users, output and reports folders are
 * kept out of translation. Target lists, per-target file sets, concept and keyword file lists and
 * condition entries are built lazily, and neither Clear nor Cache resets them. Members without a
 * null check need Cache to have loaded both projects first.
 */
using System;
using System.Collections.Generic;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.SqlKit;
using TELTATRO.SQLiteKit;
using TELTATRO.AppKit;
using TELTATRO.XliffKit;
using TELTATRO.DitaKit;
using TELTATRO.MifKit;
using TELTATRO.HtmlKit;
using TELTATRO.DiffKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.CompressionKit;
using System.Windows.Forms;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.LingoProjectUserInterfaceKit;
using TELTATRO.XmlEditorKit;
using TELTATRO.XmlConditionsKit;
using System.Linq;
using TELTATRO.CatapultProjectKit;

namespace TELTATRO.LingoProjectKit {
  public class CatapultLingoProject : LingoProject, IFileTagProvider {
    /// <summary>
    /// Loaded by Cache from a ProjectFiles key (source side) and its value (target side); both stay
    /// null until Cache finds a non-null entry.
    /// </summary>
    private CatapultProject mCatapultSourceProject = null;
    private CatapultProject mCatapultProject = null;

    private IUrl SourceProject {
      get { return (mCatapultSourceProject == null) ? null : mCatapultSourceProject.SourceUrl; }
    }
    private IUrl TargetProject {
      get { return (mCatapultProject == null) ? null : mCatapultProject.SourceUrl; }
    }

    /// <summary>
    /// Reads mCatapultProject without a null check, so Cache must have loaded the target project
    /// first; the same holds for TargetProjectDataFolder.
    /// </summary>
    public IUrl TargetContentFolder {
      [System.Diagnostics.DebuggerStepThrough]
      get { return mCatapultProject.ContentFolder; }
    }
    public IUrl TargetProjectDataFolder {
      [System.Diagnostics.DebuggerStepThrough]
      get { return mCatapultProject.ProjectDataFolder; }
    }

    public override string ExportApplicationName {
      get { return "Flare"; }
    }

    public override bool HasSubfolders { get { return true; } }

    internal CatapultProject CatapultProject {
      get { return mCatapultProject; }
    }

    internal CatapultProject CatapultSourceProject {
      get { return mCatapultSourceProject; }
    }

    public override bool SupportsKeywords { get { return true; } }

    /// <summary>
    /// Prefix that marks filter items built by LoadFileFilters. CheckTarget tests for it, and
    /// TargetDisplay strips it by its length.
    /// </summary>
    readonly string mTargetFilter = "Target: ";

    internal CatapultLingoProject() {
      // The base class asks this delegate per URL, so ShouldTranslate's folder exclusions apply to
      // every translatability check.
      Evaluator = ShouldTranslate;
    }

    protected override void Clear() {
      base.Clear();
    }

    protected override void Cache() {
      // Each pair maps a source path (key) to a target path (value). Because every iteration
      // overwrites the fields, whichever non-null key and value are enumerated last end up loaded.
      base.Cache();
      foreach (KeyValuePair<IUrl, IUrl> pair in ProjectFiles) {
        if (pair.Key != null) {
          // The project file opened is the path with its extension replaced by FlareExtension. The
          // read-only flag is cleared first so that the Save below can write the file.
          FileSystem.Shared.SetReadOnly(pair.Key.RemoveExtension().AddExtension(CatapultProject.FlareExtension), false);
          mCatapultSourceProject = new CatapultProject();
          mCatapultSourceProject.Load(pair.Key.RemoveExtension().AddExtension(CatapultProject.FlareExtension));
          if (mCatapultSourceProject.SourceControlBound) {
            // A project bound to source control has every binding field cleared and is saved at
            // once, so the copy on disk is no longer bound.
            mCatapultSourceProject.SourceControlBound = false;
            mCatapultSourceProject.SourceControlDatabase = null;
            mCatapultSourceProject.SourceControlDatabaseRoot = null;
            mCatapultSourceProject.SourceControlProvider = null;
            mCatapultSourceProject.SourceControlProviderType = null;
            mCatapultSourceProject.Save();
          }
        }
        if (pair.Value != null) {
          FileSystem.Shared.SetReadOnly(pair.Value.RemoveExtension().AddExtension(CatapultProject.FlareExtension), false);
          mCatapultProject = new CatapultProject();
          mCatapultProject.Load(pair.Value.RemoveExtension().AddExtension(CatapultProject.FlareExtension));
          if (mCatapultProject.SourceControlBound) {
            mCatapultProject.SourceControlBound = false;
            mCatapultProject.SourceControlDatabase = null;
            mCatapultProject.SourceControlDatabaseRoot = null;
            mCatapultProject.SourceControlProvider = null;
            mCatapultProject.SourceControlProviderType = null;
            mCatapultProject.Save();
          }
        }
      }
    }

    private bool ShouldTranslate(IUrl u) {
      // Uses the target project's users, reports and output folders. Any URL under one of them is
      // refused before CanTranslate is consulted.
      if (CatapultProject.UsersFolder.IsPrefixOf(u)) return false;
      if (CatapultProject.ReportsFolder.IsPrefixOf(u)) return false;
      if (CatapultProject.OutputFolder.IsPrefixOf(u)) return false;
      return CanTranslate(u);
    }

    // Rename an existing project.
    public override void RenameBasisProject(string updatedName) {
      // Loading here guarantees that both CatapultSourceProject and CatapultProject are non-null
      // for the rest of the rename.
      if (CatapultSourceProject == null)
        Cache();
      IUrl sourceUrl = CatapultSourceProject.SourceUrl;
      IUrl updatedSourceUrl = SourceFolder.AddFileEscaped(updatedName).ToExtension(sourceUrl.Extension);

      IUrl targetUrl = CatapultProject.SourceUrl;
      // The target's new name also takes the source file's extension, not the target file's.
      IUrl updatedTargetUrl = TargetFolder.AddFileEscaped(updatedName).ToExtension(sourceUrl.Extension);
      // The new key is written before the old one is removed. If the name is unchanged, the keys
      // are equal, so the entry just gets the new value and is kept.
      ProjectFiles[updatedSourceUrl] = updatedTargetUrl;
      if (!sourceUrl.Equals(updatedSourceUrl))
        ProjectFiles.Remove(sourceUrl);

      // The loaded project objects are disposed before their files move. The final Cache call
      // reloads them from the renamed paths now held in ProjectFiles.
      CatapultSourceProject.Dispose();
      CatapultProject.Dispose();
      if (sourceUrl.DoesFileExist()) {
        // An existing file at the new path is deleted first so the move can take its place.
        if (updatedSourceUrl.DoesFileExist())
          FileSystem.Shared.DeleteFile(updatedSourceUrl);
        FileSystem.Shared.MoveFile(sourceUrl, updatedSourceUrl);
      }
      if (targetUrl.DoesFileExist()) {
        if (updatedTargetUrl.DoesFileExist())
          FileSystem.Shared.DeleteFile(updatedTargetUrl);
        FileSystem.Shared.MoveFile(targetUrl, updatedTargetUrl);
      }
      // Lets stored file properties follow the project from the old source path to the new one.
      FilePropertyCache.RenameBasisProject(sourceUrl, updatedSourceUrl);

      // ProjectFiles is saved before Cache re-reads it to load the renamed projects.
      Save();
      Cache();
    }

    public override UrlList CollectSourceFiles(FileSystem fs) {
      // The exclusions are added to the caller's FileSystem before collecting, so the CollectFiles
      // calls below skip them. They stay registered on fs after this returns.
      UrlList list = new UrlList();
      fs.ExcludeFolders.AddUnique(CatapultSourceProject.UsersFolder.ToUrl());
      fs.ExcludeFolders.AddUnique(CatapultSourceProject.OutputFolder.ToUrl());
      fs.ExcludeFolders.AddUnique(CatapultSourceProject.ReportsFolder.ToUrl());
      // Always exclude source control (CVS, .hg etc.) folders.
      fs.ExcludeFolders.AppendUnique(fs.CollectFolders(SourceFolder, SourceControlFolderFilter, FileTreeOperation.File | FileTreeOperation.RecurseTree));

      // Only the source project's content and project-data trees are gathered, recursively and
      // with every file name.
      fs.CollectFiles(CatapultSourceProject.ContentFolder, list, "*", FileTreeOperation.File | FileTreeOperation.RecurseTree);
      fs.CollectFiles(CatapultSourceProject.ProjectDataFolder, list, "*", FileTreeOperation.File | FileTreeOperation.RecurseTree);
      return list;
    }

    public static bool CanCreateFrom(IUrl u) {
      // True when the extension is in either the project or the package extension list.
      return u.HasExtensionIn(CatapultProject.FlareExtensionList) ||
      u.HasExtensionIn(CatapultProject.FlarePackageExtensionList);
    }

    public void SetProjectLanguage(string lang) {
      // Writes xml:lang on the target project and saves it immediately; does nothing when no
      // target project is loaded.
      if (mCatapultProject != null) {
        mCatapultProject.SetProjectProperty("xml:lang", lang);
        mCatapultProject.Save();
      }
    }

    #region ========================================= IFileTagProvider implementation
    public IUrl FileTagSetFolder { get { return CatapultProject.FileTagSetFolder; } }
    #endregion ====================================== IFileTagProvider implementation

    #region ================================================== Indicator Annotations
    private UrlList CatapultTargets {
      get {
        // Collected once from the target project, then reused by every LoadFileFilters call.
        if (mCatapultTargets == null)
          mCatapultTargets = CatapultProject.CollectTargets();
        return mCatapultTargets;
      }
    }
    private UrlList mCatapultTargets = null;
    /// <summary>
    /// Maps a target file URL to the set of files that target includes. TargetDisplay fills it and
    /// never recomputes an entry.
    /// </summary>
    private Dictionary<Url, UrlDictionary> TargetFiles {
      get {
        if (mTargetFiles == null)
          mTargetFiles = new Dictionary<Url, UrlDictionary>();
        return mTargetFiles;
      }
    }
    private Dictionary<Url, UrlDictionary> mTargetFiles = null;

    public override IEnumerable<IUrl> RootFolders {
      get {
        // Yields the target content folder first, then the target project-data folder.
        yield return TargetContentFolder;
        yield return TargetProjectDataFolder;
      }
    }
    /// <summary>
    /// Six folders: backups, output and users of the source project, then the same three of the
    /// target. Both projects must be loaded.
    /// </summary>
    internal override IEnumerable<IUrl> ExcludedFolders {
      get {
        yield return CatapultSourceProject.BackupsFolder;
        yield return CatapultSourceProject.OutputFolder;
        yield return CatapultSourceProject.UsersFolder;
        yield return CatapultProject.BackupsFolder;
        yield return CatapultProject.OutputFolder;
        yield return CatapultProject.UsersFolder;
      }
    }

    public override bool IsFileProperty(IUrl file, string prop) {
      if (base.IsFileProperty(file, prop))
        return true;
      // True if the base class or the loaded target project recognises the property; false when
      // neither does.
      return (mCatapultProject == null) ? false : mCatapultProject.IsFileProperty(file, prop);
    }

    /// <summary>
    /// A value inherited in the target project wins. The base lookup, the only one that gets the
    /// language, is used when no value is found or no target is loaded.
    /// </summary>
    public override object LookupInheritedFileProperty(IUrl file, string prop, string language) {
      if (CatapultProject == null)
        return base.LookupInheritedFileProperty(file, prop, language);

      object value = CatapultProject.LookupInheritedFileProperty(file, prop);
      if (value != null) return value;

      return base.LookupInheritedFileProperty(file, prop, language);
    }
    #endregion === Indicator Annotations

    // Windows properties and dialogs:
    public override void SetupPropertiesDialog(PropertiesDialog dialog, UrlList urls) {
      // Stays true only if every URL has a translation-candidate or image extension. One other
      // file hides the Translation page, while an empty list keeps it.
      bool doTranslation = true;
      foreach (Url u in urls) {
        if (!u.HasExtensionIn(TranslationCandidateExtensions) && !u.HasExtensionIn(ImageExtensionList)) {
          doTranslation = false;
          break;
        }
      }
      dialog.HelpSystemCSHID = "Properties_Dialog_Generic";
      if (doTranslation) {
        TranslationPropertiesDialogPage translationPage = new TranslationPropertiesDialogPage();
        translationPage.HelpSystemCSHID = "Properties_Dialog_Generic_Translation_Tab";
        dialog.AddPage(translationPage, "Translation", "Translation");
      }
      FileTagsDialogPage tagsPage = new FileTagsDialogPage();
      // The tags page reads tag types, sets and names back through this object's IFileTagProvider
      // members.
      tagsPage.TagProvider = this;
      tagsPage.HelpSystemCSHID = "CSHIDXXX";
      dialog.AddPage(tagsPage);

      BasicFilePropertyDialogPage basicPage = new BasicFilePropertyDialogPage(false);
      basicPage.HelpSystemCSHID = "Properties_Dialog_Generic_Basic_Tab";
      dialog.AddPage(basicPage);
    }

    // Namespaces/Udpates
    public override IEnumerable<IUrl> GetUpdateCandidates(IUrl updatedProjectLocation, IEnumerable<IUrl> possiblyUpdatedFiles) {
      // Filter "known" uninteresting namespaces (XLIFF files and XLIFF skeleton files and Catapult project files).
      string ignoredExtensions = String.Format("{0};{1};{2}", XliffFile.ExtensionList, XliffFile.SkeletonExtension, CatapultProject.ExtensionList);
      // Drops files whose extension is in the joined XLIFF, skeleton or project list before the
      // base class examines them.
      IEnumerable<IUrl> filteredFiles = possiblyUpdatedFiles.Where(u => !u.HasExtensionIn(ignoredExtensions));

      // Collect files that are not indexed by default namespaces. 
      // They will be re-indexed only in the case they are "affected" by one of the namespaces found above.
      UrlList files = FileSystem.Shared.CollectFiles(updatedProjectLocation, String.Join(";", CatapultTargetFile.FilePatterns, CatapultVariableSetFile.FilePatterns), FileTreeOperation.File | FileTreeOperation.RecurseTree);
      // Union removes duplicates. Target and variable-set files under the location are returned
      // whether or not they were in possiblyUpdatedFiles.
      return base.GetUpdateCandidates(updatedProjectLocation, filteredFiles).Union(files.Cast<IUrl>());
    }

    #region ====================== IFileTagProvider implementation
    /// <summary>
    /// Each tag-provider member forwards to the target project and returns null when none is
    /// loaded.
    /// </summary>
    public virtual StringList CollectFileTagNames(string tagType, string setName) {
      if (CatapultProject != null)
        return CatapultProject.CollectFileTagNames(tagType, setName);
      return null;
    }
    public virtual UrlList CollectFileTagSets(string tagType) {
      if (CatapultProject != null)
        return CatapultProject.CollectFileTagSets(tagType);
      return null;
    }
    public virtual string LookupFileTagComment(IUrl tagSet, string tagName) {
      if (CatapultProject != null)
        return CatapultProject.LookupFileTagComment(tagSet, tagName);
      return null;
    }

    public virtual StringList GetFileTagTypes() {
      if (CatapultProject != null)
        return CatapultProject.GetFileTagTypes();
      return null;
    }

    public override void SetFileTagsForFile(IUrl file, StringList fileTags) {
      if (CatapultProject != null)
        CatapultProject.SetFileTagsForFile(file, fileTags);
      // Tags go to the target project when one is loaded and are always also stored through the
      // base class.
      base.SetFileTagsForFile(file, fileTags);
    }
    #endregion === IFileTagProvider implementation

    #region ====================================== File preview related methods
    public override void LoadFileFilters(DialogItemList filters) {
      // Adds one filter per target that loads. A target at relative path P with type PDF gives
      // pattern "P.*" and label "Target: P (PDF)", and type WebHelp2 is labelled HTML5. A target
      // that throws is skipped silently, and base filters are appended last.
      foreach (Url u in CatapultTargets) {
        try {
          CatapultTargetFile targetFile = CatapultProject.TryLoadTarget(u);
          if (targetFile == null)
            continue;
          IUrl relativeUrl = u.ToRelative(CatapultProject.TargetFolder).RemoveExtension();
          filters.Add(new DialogItem(relativeUrl.ToFileSystemPath() + ".*", mTargetFilter + relativeUrl.ToFileSystemPath() + " (" + ((targetFile.Type == "WebHelp2") ? "HTML5" : targetFile.Type) + ")"));
        } catch {
        }
      }
      base.LoadFileFilters(filters);
    }

    public override bool CheckTarget(string filter) {
      return filter.StartsWith(mTargetFilter);
    }

    public override bool TargetDisplay(IUrl file, string filter) {
      // Rebuilds the target path from a label. "Target: Main/Web (PDF)" loses the prefix to give
      // "Main/Web (PDF)"; the last '(' is at index 9, and Substring(0, 8) also drops the space,
      // giving "Main/Web".
      string targetName = filter.Remove(0, mTargetFilter.Length);
      Url targetUrl = CatapultProject.TargetFolder.AddFile(targetName.Substring(0, targetName.LastIndexOf('(') - 1), CatapultTargetFile.Extension) as Url;
      // A target's included files are computed once and then answered from the cache.
      if (TargetFiles.ContainsKey(targetUrl))
        return TargetFiles[targetUrl].Contains(file);

      Dictionary<Url, Url> referenceMap = new Dictionary<Url, Url>();

      CatapultTargetFile targetFile = CatapultProject.TryLoadTarget(targetUrl);
      CatapultTocFile toc = null;
      // If LoadMasterToc throws, including when targetFile is null, the project's own master TOC
      // is used instead.
      try {
        toc = targetFile.LoadMasterToc();
      } catch {
        IUrl tocFileUrl = CatapultProject.GetMasterTocUrl();
        toc = CatapultProject.TryLoadToc(tocFileUrl);
      }
      // Without a TOC or a target file there is nothing to filter by, so every file is shown.
      if (toc == null || targetFile == null)
        return true;

      CatapultProjectKit.ExportProjectController exportProject = new CatapultProjectKit.ExportProjectController(CatapultProject, null, null, null, null);

      // Conditions come from the target's ConditionTagExpression attribute, evaluated against the
      // project's condition tags.
      ConditionApplyer hcXmlCondition = new ConditionApplyer(targetFile.LookupAttribute("ConditionTagExpression"), CatapultProject.GetConditionTags());
      hcXmlCondition.ExecContext = ExecContext;

      // The TOC is filtered by conditions before its order is collected, so excluded entries add
      // no files.
      CatapultTocFile applyedConditionsTocFile = exportProject.ApplyConditions(toc, hcXmlCondition);
      UrlList tocOrderList = exportProject.CollectTocOrder(applyedConditionsTocFile.Document.DocumentElement, null, null);

      UrlDictionary includedFiles = new UrlDictionary();

      using (DependencyComputer comp = new DependencyComputer(CatapultProject)) {
        // The set starts with the target file itself. References, referenced content and the
        // condition-filtered TOC files are then added while comp is alive; it is disposed at the
        // end of the using block.
        includedFiles.AddUnique((Url)targetFile.SourceUrl);
        comp.CollectReferences((Url)targetFile.SourceUrl, includedFiles, hcXmlCondition);
        exportProject.CollectReferencedContent(targetFile, comp, includedFiles, hcXmlCondition);
        exportProject.AddFiles(tocOrderList, includedFiles, referenceMap, comp, hcXmlCondition);
      }
      // The index and concept map files count as included for every target, so they always show in
      // the preview.
      includedFiles.AddUnique(IndexMapUrl as Url);
      includedFiles.AddUnique(ConceptMapUrl as Url);
      // Add cannot hit a duplicate key here, because the ContainsKey check above returned early
      // for cached targets.
      TargetFiles.Add(targetUrl, includedFiles);

      return includedFiles.Contains(file);
    }
    #endregion === File preview related methods

    #region ======================================= Macro evaluation related methods
    public override Url GetVariableSetUrl(string set) {
      // Example: set "General" resolves to a file named "General" plus "." plus
      // CatapultVariableSetFile.Extension inside the target project's variable set folder.
      if (mCatapultProject == null) return null;

      string fileName = set + "." + CatapultVariableSetFile.Extension;
      Url u = mCatapultProject.VariableSetFolder.ToUrl();
      u.AppendFile(fileName);
      return u;
    }

    public override string GetVariableValue(string longname) {
      if (mCatapultProject == null) return null;
      return mCatapultProject.GetVariableValue(longname, true);
    }

    public override string GetVariableValue(string name, string set) {
      if (mCatapultProject == null) return null;
      return mCatapultProject.LookupVariable(set, name, true);
    }

    public override Registry GetProjectRegistry() {
      if (this.mCatapultProject == null) return null;
      return this.mCatapultProject.GetProjectRegistry();
    }

    #endregion === Macro evaluation related methods

    #region ========================================= Concept/keyword related methods
    /// <summary>
    /// Lazily built file lists. The source lists need the source project loaded, and each is filled
    /// on first read and then returned as is.
    /// </summary>
    private List<IUrl> mSourceFilesWithConcepts = null;
    private List<IUrl> mSourceFilesWithKeywords = null;
    private List<IUrl> mTargetFilesWithConcepts = null;

    internal override ICollection<IUrl> SourceFilesWithConcepts {
      get {
        if (mSourceFilesWithConcepts != null)
          return mSourceFilesWithConcepts;

        // Recomputes the global concept set so its file list is current before it seeds the
        // result.
        UpdateAlinkCache(null);
        mSourceFilesWithConcepts = new List<IUrl>(CatapultSourceProject.GlobalConceptSetFile.FilesWithALinkNames.Keys);

        UrlList list = CollectSourceFiles();

        IEnumerable<IUrl> htmlFiles = list.Cast<IUrl>().Where(u => u.HasExtensionIn(CatapultTopicFile.HtmlExtensionList) && !mSourceFilesWithConcepts.Contains(u));
        // Source topics, snippets and master pages not already listed are each loaded and
        // link-parsed. A file is added when it has at least one concept link node.
        foreach (IUrl f in htmlFiles) {
          CatapultTopicFile file = new CatapultTopicFile(mCatapultSourceProject);
          file.Load(f);
          file.CacheLinkSet();
          if (file.ConceptLinkNodes.Count > 0)
            mSourceFilesWithConcepts.Add(f);
        }

        IEnumerable<IUrl> snippetFiles = list.Cast<IUrl>().Where(u => u.HasExtensionIn(CatapultSnippetFile.ExtensionList) && !mSourceFilesWithConcepts.Contains(u));
        foreach (IUrl f in snippetFiles) {
          CatapultSnippetFile file = new CatapultSnippetFile(mCatapultSourceProject);
          file.Load(f);
          file.CacheLinkSet();
          if (file.ConceptLinkNodes.Count > 0)
            mSourceFilesWithConcepts.Add(f);
        }

        IEnumerable<IUrl> skinFiles = list.Cast<IUrl>().Where(u => u.HasExtensionIn(CatapultMasterPageFile.ExtensionList) && !mSourceFilesWithConcepts.Contains(u));
        foreach (IUrl f in skinFiles) {
          CatapultMasterPageFile file = new CatapultMasterPageFile(mCatapultSourceProject);
          file.Load(f);
          file.CacheLinkSet();
          if (file.ConceptLinkNodes.Count > 0)
            mSourceFilesWithConcepts.Add(f);
        }

        return mSourceFilesWithConcepts;
      }
    }

    internal override ICollection<IUrl> SourceFilesWithKeywords {
      get {
        if (mSourceFilesWithKeywords != null)
          return mSourceFilesWithKeywords;

        // Recomputes the global index so its file list is current before it seeds the result.
        UpdateIndexCache(null);
        mSourceFilesWithKeywords = new List<IUrl>(CatapultSourceProject.GlobalIndex.FilesWithKeywords.Keys);

        UrlList list = CollectSourceFiles();

        IEnumerable<IUrl> htmlFiles = list.Cast<IUrl>().Where(u => u.HasExtensionIn(CatapultTopicFile.HtmlExtensionList) && !mSourceFilesWithKeywords.Contains(u));
        // Same scan as for concepts, but a file qualifies when it has keyword link nodes.
        foreach (IUrl f in htmlFiles) {
          CatapultTopicFile file = new CatapultTopicFile(mCatapultSourceProject);
          file.Load(f);
          file.CacheLinkSet();
          if (file.KeywordLinkNodes.Count > 0)
            mSourceFilesWithKeywords.Add(f);
        }

        IEnumerable<IUrl> snippetFiles = list.Cast<IUrl>().Where(u => u.HasExtensionIn(CatapultSnippetFile.ExtensionList) && !mSourceFilesWithKeywords.Contains(u));
        foreach (IUrl f in snippetFiles) {
          CatapultSnippetFile file = new CatapultSnippetFile(mCatapultSourceProject);
          file.Load(f);
          file.CacheLinkSet();
          if (file.KeywordLinkNodes.Count > 0)
            mSourceFilesWithKeywords.Add(f);
        }

        IEnumerable<IUrl> skinFiles = list.Cast<IUrl>().Where(u => u.HasExtensionIn(CatapultMasterPageFile.ExtensionList) && !mSourceFilesWithKeywords.Contains(u));
        foreach (IUrl f in skinFiles) {
          CatapultMasterPageFile file = new CatapultMasterPageFile(mCatapultSourceProject);
          file.Load(f);
          file.CacheLinkSet();
          if (file.KeywordLinkNodes.Count > 0)
            mSourceFilesWithKeywords.Add(f);
        }

        IEnumerable<IUrl> indexFiles = list.Cast<IUrl>().Where(u => u.HasExtensionIn(CatapultIndexLinkFile.ExtensionList));
        // Every index link file is appended, without a link check and without testing whether it
        // is already listed.
        mSourceFilesWithKeywords.AddRange(indexFiles);
        return mSourceFilesWithKeywords;
      }
    }

    internal override ICollection<IUrl> TargetFilesWithConcepts {
      get {
        if (mTargetFilesWithConcepts != null)
          return mTargetFilesWithConcepts;

        mTargetFilesWithConcepts = new List<IUrl>();
        // Reading this builds SourceFilesWithConcepts first if needed, then maps each of its
        // entries to its target path.
        mTargetFilesWithConcepts.AddRange(SourceFilesWithConcepts.Select(u => GetTargetUrl(u)));
        return mTargetFilesWithConcepts;
      }
    }

    internal override ICollection<IUrl> TargetFilesWithKeywords {
      // Not cached; unlike the concept list, it reads the target project's own global index rather
      // than translating source paths.
      get { return CatapultProject.GlobalIndex.FilesWithKeywords.Keys; }
    }

    internal override IEnumerable<IUrl> TargetSearchFilterSets {
      get {
        // CatapultSearchFilterSetsFile.LoadFilters sets the filter file to search in.
        // Since source and target files are different for Flare we need to find them ourselves.
        // Preference is given to the skl files.
        return CatapultProject.CollectSearchFilterSets().Cast<Url>().Select(u => new { u = u, skel = u.AddExtension("skl") }).Select(a => a.skel.DoesFileExist() ? a.skel : a.u);
      }
    }

    /// <summary>Updates the global index of the project.</summary>
    public override void UpdateIndexCache(object file) {
      if (mCatapultSourceProject == null) return;
      CatapultProjectKit.GlobalIndexComputer computer = new CatapultProjectKit.GlobalIndexComputer(mCatapultSourceProject.GlobalIndex);
      // Given a Control, the progress dialog runs the computation with that window. Only the other
      // branch, when no Control is passed, computes directly, reloads IndexMap and saves it.
      if (file is System.Windows.Forms.Control) {
        Control win = file as System.Windows.Forms.Control;
        new CatapultProjectUserInterfaceKit.ComputeGlobalIndexProgressDialog { GlobalIndexComputer = computer }.Run(win);
      }
      else {
        computer.ComputeGlobalIndex();
        LingoStringMap map = this.IndexMap;
        LoadIndexMap(map);
        map.Save();
      }
    }

    public override void UpdateAlinkCache(object file) {
      if (mCatapultSourceProject == null) return;
      CatapultProjectKit.GlobalConceptSetComputer computer = new CatapultProjectKit.GlobalConceptSetComputer(mCatapultSourceProject.GlobalConceptSetFile);
      // Same two paths as UpdateIndexCache, for the global concept set and ConceptMap.
      if (file is System.Windows.Forms.Control) {
        Control win = file as System.Windows.Forms.Control;
        new CatapultProjectUserInterfaceKit.ComputeGlobalConceptSetFileProgressDialog { Computer = computer }.Run(win);
      }
      else {
        computer.Compute();
        LoadConceptMap(ConceptMap);
        ConceptMap.Save();
      }
    }

    public override void LoadIndexMap(LingoStringMap map) {
      // Fills the map from the root entry of the source project's global index; does nothing when
      // it is not loaded.
      if (mCatapultSourceProject != null)
        LoadIndexMap(map, mCatapultSourceProject.GlobalIndex.RootEntry);
    }

    public override void LoadConceptMap(LingoStringMap map) {
      if (mCatapultSourceProject != null)
        LoadConceptMap(map, mCatapultSourceProject.GlobalConceptSetFile.Entries);
    }
    #endregion === Concept/keyword related methods

    public override System.Drawing.Color GetConditionTagBackgroundColor(string longname) {
      if (CatapultProject == null)
        return base.GetConditionTagBackgroundColor(longname);
      return CatapultProject.GetConditionTagBackgroundColor(longname);
    }

    /// <summary>
    /// Condition list of a file or folder, paired with the time it was read, so
    /// TryGetConditionsForFile can tell whether it is stale.
    /// </summary>
    class ConditionCacheEntry {
      public DateTime LoadTime;
      public StringList Conditions;
    }
    Dictionary<IUrl, ConditionCacheEntry> mConditionCache = new Dictionary<IUrl, ConditionCacheEntry>();

    public override StringList TryGetConditionsForFile(IUrl url) {
      if (CatapultProject == null)
        return base.TryGetConditionsForFile(url);

      ConditionCacheEntry entry;
      // A cached list is returned only if the file was last written before it was read. Read at
      // t=5 and written at t=3, it is reused; written at t=7, it is read again.
      if (mConditionCache.TryGetValue(url, out entry)) {
        // If the file has been written after we cached the conditions then we load the conditions again.
        if (url.TryGetLastWriteTime() < entry.LoadTime) {
          return entry.Conditions;
        }
      } else {
        // A new entry is stored before loading, so the assignments below fill the object the cache
        // already holds.
        entry = new ConditionCacheEntry();
        mConditionCache[url] = entry;
      }
      entry.LoadTime = DateTime.Now;
      // Folder URLs use the folder lookup; everything else uses the file lookup.
      entry.Conditions = url.IsFolderPath ? CatapultProject.TryGetConditionsForFolder(url) : CatapultProject.TryGetConditionsForFile(url);
      return entry.Conditions;
    }

    public override System.Drawing.Image CreateIndicatorImage(StringList sl) {
      // Indicator images come from the target project when it is loaded, otherwise from the base
      // class.
      if (CatapultProject == null)
        return base.CreateIndicatorImage(sl);
      return CatapultProject.CreateIndicatorImage(sl);
    }
  }
}
