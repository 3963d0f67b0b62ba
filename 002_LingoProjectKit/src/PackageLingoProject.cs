/*
 * Exposes a file-archive package as a Lingo translation project whose source and target packages
 * are the pair taken from ProjectFiles in Cache. Keyword and concept data are built lazily by
 * ComputeIndex and ComputeConcepts. Each reads its cached file from TemporaryFolder, or parses
 * every collected source file and saves a new cache. The Source/Target file-list properties and
 * the Update*Cache methods trigger that computation on demand. Later calls reuse the data in
 * mIndexFile and mConceptSet. File additions are recorded in FilePropertyCache inside one
 * transaction per AddFiles call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.FilePackageKit;
using TELTATRO.AppKit;
using TELTATRO.CatapultD2HImportKit;
using TELTATRO.InDesignKit;
using TELTATRO.LingoProjectUserInterfaceKit;
using TELTATRO.MifKit;
using TELTATRO.HtmlKit;

namespace TELTATRO.LingoProjectKit {
  public class PackageLingoProject : LingoProject {

    LingoIndexFile mIndexFile;
    LingoConceptSet mConceptSet;
    List<IUrl> mTargetFilesWithConcepts;
    List<IUrl> mTargetFilesWithKeywords;
    IUrl mSourcePackage;
    IUrl mTargetPackage;
    IUrl mSourceRoot;
    IUrl mTargetRoot;
    /// <summary>
    /// Triggers ComputeConcepts on first use, so the returned keys are the source files that held
    /// at least one concept element.
    /// </summary>
    internal override ICollection<IUrl> SourceFilesWithConcepts {
      get {
        if (mConceptSet == null) {
          ComputeConcepts();
        }
        if (mConceptSet == null) { return new List<IUrl>(); }
        return mConceptSet.FilesWithConcepts.Keys;
      }
    }
    internal override ICollection<IUrl> SourceFilesWithKeywords {
      get {
        if (mIndexFile == null) {
          ComputeIndex();
        }
        if (mIndexFile == null) { return new List<IUrl>(); }
        return mIndexFile.FilesWithKeywords.Keys;
      }
    }
    /// <summary>
    /// Rebuilt on every call by moving each source file's SourceFolder prefix to TargetFolder,
    /// unlike TargetFilesWithKeywords, which caches its list.
    /// </summary>
    internal override ICollection<IUrl> TargetFilesWithConcepts {
      get {
        return SourceFilesWithConcepts.Select(u => u.ToReplacedPrefix(SourceFolder, TargetFolder)).ToList();
      }
    }
    internal override ICollection<IUrl> TargetFilesWithKeywords {
      get {
        // The mapped list is kept after the first call, so it reflects the index as it stood then.
        if (mTargetFilesWithKeywords != null) {
          return mTargetFilesWithKeywords;
        }
        mTargetFilesWithKeywords = SourceFilesWithKeywords.Select(u => u.ToReplacedPrefix(SourceFolder, TargetFolder)).ToList();
        return mTargetFilesWithKeywords;
      }
    }
    /// <summary>
    /// ComputeIndex runs first so IndexMap is filled from the freshly built or reloaded index
    /// before it is written out.
    /// </summary>
    public override void UpdateIndexCache(object obj) {
      ComputeIndex();
      LingoStringMap map = IndexMap;
      LoadIndexMap(map);
      map.Save();
    }
    public override void UpdateAlinkCache(object obj) {
      ComputeConcepts();
      LoadConceptMap(ConceptMap);
      ConceptMap.Save();
    }
    public override void LoadIndexMap(LingoStringMap map) {
      // If the index has not been computed yet, nothing is loaded into the map.
      if (mIndexFile == null) {
        return;
      }
      LoadIndexMap(map, mIndexFile.RootEntry);
    }
    public override void LoadConceptMap(LingoStringMap map) {
      if (mConceptSet == null) {
        return;
      }
      LoadConceptMap(map, mConceptSet.Entries);
    }
    public override void Load(IUrl url) {
      base.Load(url);
    }

    /// <summary>
    /// Runs at most once per instance, because mIndexFile is assigned before anything else and
    /// checked on entry.
    /// </summary>
    private void ComputeIndex() {
      if (mIndexFile != null) {
        return;
      }
      mIndexFile = new LingoIndexFile(this);
      var map = new Dictionary<IUrl, IUrl>();
      Int32 formatVersion = CatapultGlobalIndexFile.FileFormatVersion;
      // The cache file name carries the global index format version, so a cache written under
      // another format version is not picked up.
      String name = String.Format("Index v.{0}.lingoindex", formatVersion);
      IUrl indexUrl = TemporaryFolder.AddFileEscaped(name);
      // A successful load of the existing cache skips parsing entirely; if TryLoad fails, the
      // index is rebuilt from the source files and the cache is overwritten.
      if (indexUrl.DoesFileExist() && mIndexFile.TryLoad(indexUrl)) {
        return;
      }
      mIndexFile.SourceUrl = indexUrl;
      UrlList sourceFiles = CollectSourceFiles();
      foreach (Url u in sourceFiles) {
        // Each source URL maps to itself in SourceMap.
        map[u] = u;
        AddIndexEntries(u);
      }
      mIndexFile.SourceUrls = sourceFiles;
      mIndexFile.SourceMap = map;
      // The read-only flag is cleared so Save can overwrite a cache left over from a failed load.
      if (indexUrl.DoesFileExist()) {
        FileSystem.Shared.SetReadOnly(indexUrl, false);
      }
      mIndexFile.Save();
    }
    /// <summary>
    /// Mirrors ComputeIndex, but for concept elements, with its own versioned cache file name and
    /// its own once-only guard on mConceptSet.
    /// </summary>
    private void ComputeConcepts() {
      if (mConceptSet != null) {
        return;
      }
      mConceptSet = new LingoConceptSet(this);
      var map = new Dictionary<IUrl, IUrl>();
      Int32 formatVersion = CatapultGlobalIndexFile.FileFormatVersion;
      String name = String.Format("ConceptSet v.{0}.lingoconceptset", formatVersion);
      IUrl indexUrl = TemporaryFolder.AddFileEscaped(name);
      if (indexUrl.DoesFileExist() && mConceptSet.TryLoad(indexUrl)) {
        return;
      }
      mConceptSet.SourceUrl = indexUrl;
      UrlList sourceFiles = CollectSourceFiles();
      foreach (Url u in sourceFiles) {
        map[u] = u;
        AddConceptEntries(u);
      }
      mConceptSet.SourceUrls = sourceFiles;
      mConceptSet.SourceMap = map;
      if (indexUrl.DoesFileExist()) {
        FileSystem.Shared.SetReadOnly(indexUrl, false);
      }
      mConceptSet.Save();
    }
    /// <summary>
    /// Only topic, page layout and snippet files are parsed; any other file adds nothing and is not
    /// listed in FilesWithKeywords.
    /// </summary>
    private void AddIndexEntries(IUrl u) {
      if (!CanHaveKeywords(u)) {
        return;
      }
      // Index levels are ordered with a sorter for SourceLanguage, while link comparison below
      // ignores case under the invariant culture.
      StringComparer comparer = new TELTATRO.CoreKit.StringSorter(SourceLanguage);
      XmlDocument doc = new XmlDocument();
      doc.Load(u);
      XmlNodeList keywords = doc.DocumentElement.LookupDecendants("MadCap:keyword");
      var cacheEntries = new IndexCacheEntryCollection();
      foreach (XmlNode node in keywords) {
        IndexCacheEntry entry = CreateIndexCacheEntry(node);
        cacheEntries.Add(entry);
        IndexEntry indexEntry = mIndexFile.RootEntry;
        // Walks from the root down one entry per level, creating missing ones. For example, levels
        // ["A","B"] reach root→A→B, and the link to u is added at B.
        foreach (String level in entry.Levels) {
          indexEntry = indexEntry.AquireEntry(level, comparer, null);
        }
        indexEntry.AddLink(null, u, entry.Conditions, new StringList(), StringComparer.InvariantCultureIgnoreCase);
      }
      // Files without any keyword are left out of FilesWithKeywords.
      if (cacheEntries.Count > 0) {
        mIndexFile.FilesWithKeywords[u] = cacheEntries.ToString();
      }
    }
    private void AddConceptEntries(IUrl u) {
      if (!CanHaveKeywords(u)) {
        return;
      }
      var comparer = new CoreKit.StringSorter(SourceLanguage);
      XmlDocument doc = new XmlDocument();
      doc.Load(u);
      XmlNodeList concepts = doc.DocumentElement.LookupDecendants("MadCap:concept");
      var cacheEntries = new ConceptCacheEntryCollection();
      foreach (XmlNode node in concepts) {
        ConceptCacheEntry entry = CreateConceptCacheEntry(node);
        cacheEntries.Add(entry);
        // Concepts are flat, so each term maps straight to one entry in the set, with no level
        // walk as in the index.
        ConceptEntry conceptEntry = mConceptSet.AquireEntry(entry.Term);
        conceptEntry.AddLink(null, u, entry.Conditions, new StringList());
      }
      if (cacheEntries.Count > 0) {
        mConceptSet.FilesWithConcepts[u] = cacheEntries.ToString();
      }
    }
    /// <summary>
    /// True for topic, page layout and snippet extensions; it gates both keyword and concept
    /// parsing.
    /// </summary>
    private Boolean CanHaveKeywords(IUrl u) {
      return u.HasExtensionIn(CatapultTopicFile.ExtensionList) ||
        u.HasExtensionIn(CatapultPageLayoutFile.ExtensionList) ||
        u.HasExtensionIn(CatapultSnippetFile.ExtensionList);
    }
    /// <summary>
    /// Each attribute is looked up first without a prefix, then with "xhtml:", then with "MadCap:".
    /// A later name is tried only when the earlier ones gave an empty list or the -1 position
    /// default.
    /// </summary>
    private IndexCacheEntry CreateIndexCacheEntry(XmlNode node) {
      StringList levels = node.GetAttributeStringList("term", 'L');
      if (levels.Count == 0) {
        levels.AddRange(node.GetAttributeStringList("xhtml:term", 'L'));
        if (levels.Count == 0) {
          levels.AddRange(node.GetAttributeStringList("MadCap:term", 'L'));
        }
      }
      StringList conditions = node.GetAttributeStringList("conditions", ',');
      if (conditions.Count == 0) {
        conditions.AddRange(node.GetAttributeStringList("xhtml:conditions", ','));
        if (conditions.Count == 0) {
          conditions.AddRange(node.GetAttributeStringList("MadCap:conditions", ','));
        }
      }
      // Position stays -1 when none of the three attributes is present.
      Int32 position = node.GetAttributeInt("position", -1);
      if (position == -1) {
        position = node.GetAttributeInt("xhtml:position", -1);
        if (position == -1) {
          position = node.GetAttributeInt("MadCap:position", -1);
        }
      }
      return new IndexCacheEntry(levels, conditions, new StringList(), position);
    }
    /// <summary>
    /// Uses the same three-name fallback as CreateIndexCacheEntry, but reads a single term string
    /// instead of a level list.
    /// </summary>
    private ConceptCacheEntry CreateConceptCacheEntry(XmlNode node) {
      String term = node.GetAttributeString("term", String.Empty);
      if (String.IsNullOrEmpty(term)) {
        term = node.GetAttributeString("xhtml:term", String.Empty);
        if (String.IsNullOrEmpty(term)) {
          term = node.GetAttributeString("MadCap:term", String.Empty);
        }
      }
      StringList conditions = node.GetAttributeStringList("conditions", ',');
      if (conditions.Count == 0) {
        conditions.AddRange(node.GetAttributeStringList("xhtml:conditions", ','));
        if (conditions.Count == 0) {
          conditions.AddRange(node.GetAttributeStringList("MadCap:conditions", ','));
        }
      }
      Int32 position = node.GetAttributeInt("position", -1);
      if (position == -1) {
        position = node.GetAttributeInt("xhtml:position", -1);
        if (position == -1) {
          position = node.GetAttributeInt("MadCap:position", -1);
        }
      }
      return new ConceptCacheEntry(term, conditions, new StringList(), position);
    }

    /// <summary>
    /// Page number, page count and title have no value at package level and yield null. Time and
    /// date values come from the local clock at call time. Any name not listed yields a fixed
    /// placeholder text.
    /// </summary>
    public override string GetVariableValue(string longname) {
      if (longname == null) {
        return null;
      }
      switch (longname) {
      case "System.PageNumber":
        return null;
      case "System.PageCount":
        return null;
      case "System.Title":
        return null;
      case "System.GlossaryTitle":
        return "(Flare Variable)";
      case "System.SourceFile":
        // Returns the file system path of the source archive.
        return SourcePackage.ToFileSystemPath();
      case "System.ShortTime":
        return DateTime.Now.ToShortTimeString();
      case "System.LongTime":
        return DateTime.Now.ToLongTimeString();
      case "System.ShortDate":
        return DateTime.Today.ToShortDateString();
      case "System.LongDate":
        return DateTime.Today.ToLongDateString();
      default:
        return "<Unknown variable>";
      }
    }

    IUrl SourceManifest {
      [DebuggerStepThrough]
      get { return SourceFolder.AddFileEscaped("Manifest.limanifest"); }
    }
    IUrl TargetManifest {
      [DebuggerStepThrough]
      get { return TargetFolder.AddFileEscaped("Manifest.limanifest"); }
    }
    public override string DefaultFilter {
      [DebuggerStepThrough]
      get { return TranslationCandidatePatterns; }
    }
    /// <summary>
    /// Always true.
    /// </summary>
    public override Boolean HasSubfolders {
      get {
        return true;
      }
    }
    /// <summary>
    /// The target root folder is shown under the target package's name; every other file uses the
    /// base display name.
    /// </summary>
    public override string GetDisplayName(IUrl file) {
      if (!file.Equals(TargetRoot)) {
        return base.GetDisplayName(file);
      }
      return TargetPackage.Name;
    }
    /// <summary>
    /// The translation-candidate filter is added first, ahead of "All Files".
    /// </summary>
    public override void LoadFileFilters(DialogItemList filters) {
      filters.Add(new DialogItem(TranslationCandidatePatterns, "Translation Candidates"));
      filters.Add(new DialogItem("*.*", "All Files (*.*)"));
      filters.Add(new DialogItem(CatapultTopicFile.FilePatterns, String.Format("Topic Files ({0})", CatapultTopicFile.FilePatterns)));
      filters.Add(new DialogItem(CatapultCssFile.FilePatterns, String.Format("Stylesheet Files ({0})", CatapultCssFile.FilePatterns)));
      filters.Add(new DialogItem(ImagePatternList, String.Format("Image Files ({0})", ImagePatternList)));
    }
    /// <summary>
    /// Every file in the call gets the creation and last-write UTC times of the source archive
    /// located under originalRoot, not its own times.
    /// </summary>
    public override void AddFiles(IUrl originalRoot, IEnumerable<KeyValuePair<IUrl, Int32>> files, IDictionary<IUrl, StringList> tags, String language) {
      IUrl archive = SourcePackage.ToReplacedPrefix(SourceFolder, originalRoot);
      DateTime created = System.IO.File.GetCreationTimeUtc(archive.ToFileSystemPath());
      DateTime modified = System.IO.File.GetLastWriteTimeUtc(archive.ToFileSystemPath());
      try {
        FilePropertyCache.Connect();
        FilePropertyCache.BeginTransaction();
        foreach (KeyValuePair<IUrl, Int32> file in files) {
          IUrl basisUrl = GetTargetUrl(file.Key);
          // A property file is recorded under the file it describes, by dropping the property
          // extension.
          if (basisUrl.HasExtensionIn(FileSystem.PropertyFileExtension)) {
            basisUrl = basisUrl.RemoveExtension();
          }
          basisUrl.ToReplacedPrefix(TargetFolder, originalRoot);
          // tagValues stays null when no tags are given or the file has none.
          StringList tagValues = null;
          if (tags != null) {
            tags.TryGetValue(file.Key, out tagValues);
          }
          FilePropertyCache.AddFile(basisUrl, file.Value, created, modified, tagValues, language);
        }
        FilePropertyCache.CommitTransaction();
      }
      catch (Exception e) {
        ExecContext.LastException = e;
        FilePropertyCache.RollBackTransaction();
      }
      finally {
        FilePropertyCache.Close();
      }
    }
    /// <summary>
    /// Only cached translatable files under TargetFolder are returned, with that prefix swapped for
    /// the updated project location; possiblyUpdatedFiles is not consulted.
    /// </summary>
    public override IEnumerable<IUrl> GetUpdateCandidates(IUrl updatedProjectLocation, IEnumerable<IUrl> possiblyUpdatedFiles) {
      IEnumerable<IUrl> urlsInsideTargetLocation = FilePropertyCache.GetTranslatableFiles().Where(u => TargetFolder.IsPrefixOf(u));
      return urlsInsideTargetLocation.Select(t => t.ToReplacedPrefix(TargetFolder, updatedProjectLocation));
    }
    public override Boolean RequiresFolderOnExport {
      get {
        return false;
      }
    }
    IUrl SourcePackage {
      get { return mSourcePackage; }
    }
    IUrl TargetPackage {
      get { return mTargetPackage; }
    }
    /// <summary>
    /// Computed once from the archive's root name and kept, so SourcePackage must already be set by
    /// Cache before first use.
    /// </summary>
    IUrl SourceRoot {
      get {
        if (mSourceRoot == null) {
          String rootName = SourcePackage.GetFileArchiveRootName();
          mSourceRoot = SourceFolder.AddFileEscaped(rootName);
        }
        return mSourceRoot;
      }
    }
    IUrl TargetRoot {
      get {
        if (mTargetRoot == null) {
          String rootName = TargetPackage.GetFileArchiveRootName();
          mTargetRoot = TargetFolder.AddFileEscaped(rootName);
        }
        return mTargetRoot;
      }
    }
    public static String TranslationCandidatePatterns {
      [DebuggerStepThrough]
      get { return Url.ExtensionListToPatternList(TranslationCandidateExtensions); }
    }
    /// <summary>
    /// Joins topic, stylesheet, page layout, snippet, index-map and concept-map extensions with
    /// ';'. TranslationCandidatePatterns turns that list into file patterns for filters and
    /// DefaultFilter.
    /// </summary>
    public static String TranslationCandidateExtensions {
      [DebuggerStepThrough]
      get { return String.Join(";", new String[]{CatapultTopicFile.ExtensionList, CatapultCssFile.ExtensionList,
                                                  CatapultPageLayoutFile.ExtensionList, CatapultSnippetFile.ExtensionList,
                                                  LingoIndexStringMap.ExtensionList, LingoConceptStringMap.ExtensionList }); }
    }
    public override String ExportApplicationName {
      get {
        // Both mcdoc and mcdoct packages report "Contributor"; any other extension reports
        // "Output".
        if (SourcePackage.HasExtensionIn("mcdoc;mcdoct")) {
          return "Contributor";
        }
        return "Output";
      }
    }
    public override String ExportApplicationID {
      get {
        // Only the mcdoc extension selects the contributor ID; every other extension, mcdoct
        // included, gets the flare ID.
        if (SourcePackage.HasExtensionIn("mcdoc")) {
          return "b3-is-madcap-contributor";
        }
        return "b3-is-madcap-flare";
      }
    }
    public override Boolean SupportsKeywords {
      get {
        return true;
      }
    }

    /// <summary>
    /// Installs ShouldShowInFileList as the evaluator that decides which files appear in the file
    /// list.
    /// </summary>
    internal PackageLingoProject() {
      Evaluator = ShouldShowInFileList;
    }
    protected override void Cache() {
      base.Cache();

      // Each pair overwrites the fields, so with several entries the last one enumerated becomes
      // the package pair.
      foreach (KeyValuePair<IUrl, IUrl> file in ProjectFiles) {
        mSourcePackage = file.Key;
        mTargetPackage = file.Value;
      }
    }
    private Boolean ShouldShowInFileList(IUrl u) {
      // Names beginning with "_Meta" are hidden before the translatability check.
      if (u.Name.StartsWith("_Meta")) {
        return false;
      }
      return CanTranslate(u);
    }

    /// <summary>
    /// Both packages keep their folders and take the new file name. The old key is removed before
    /// the new pair is stored, so ProjectFiles does not end up holding both names. The property
    /// cache is renamed to match, and the project is then saved.
    /// </summary>
    public override void RenameBasisProject(string updatedName) {
      IUrl updatedSourcePackage = mSourcePackage.ToFolder().AddFileEscaped(updatedName);
      IUrl updatedTargetPackage = mTargetPackage.ToFolder().AddFileEscaped(updatedName);
      ProjectFiles.Remove(mSourcePackage);
      FilePropertyCache.RenameBasisProject(mSourcePackage, updatedSourcePackage);
      mSourcePackage = updatedSourcePackage;
      mTargetPackage = updatedTargetPackage;
      ProjectFiles[updatedSourcePackage] = updatedTargetPackage;
      Save();
    }
    /// <summary>
    /// Only file archives qualify.
    /// </summary>
    public static Boolean CanCreateFrom(IUrl u) {
      return u.IsFileArchive;
    }
  }
}
