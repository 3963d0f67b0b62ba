/*
 * Copies a set of source project files into a target folder, choosing a copy routine for each file
 * by its kind: packages, IDML, ditamaps, Frame books, help-project files, bundles and plain files.
 * The constructor works out one target URL for each original. Copy then walks the originals and
 * those targets in step, on a FileSystem instance it creates itself. Every copy routine shares
 * that FileSystem, the mCopiedFiles list and the BadXmlFiles map, where failures are recorded
 * instead of thrown. After all items are copied, Copy runs a spacing pass that rewrites the copied
 * XML and HTML files. The Copy* helpers use the FileSystem property, so they only work once Copy
 * has assigned it.
 */
namespace TELTATRO.LingoProjectKit
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Xml;
  using System.Xml.Linq;
  using System.Windows.Forms;
  using TELTATRO.CatapultD2HImportKit;
  using TELTATRO.CatapultProjectKit;
  using TELTATRO.CompressionKit;
  using TELTATRO.CoreKit;
  using TELTATRO.DitaKit;
  using TELTATRO.FramePluginKit;
  using TELTATRO.HtmlKit;
  using TELTATRO.InDesignKit;
  using TELTATRO.MifKit;
  using TELTATRO.XliffKit;
  using TELTATRO.XmlKit;

  /// <summary>
  /// Controller whose threaded entry point, DoThreadedJob, runs Copy. Options such as LeaveExisting
  /// and IgnoreXliffFiles have to be set before that call.
  /// </summary>
  public class CopyProjectController : Controller
  {
    private IUrl mOriginalFolder;
    /// <summary>
    /// Kept in input order; mTargetFiles matches it index by index until CopyLingoBundle rewrites
    /// the target list.
    /// </summary>
    private UrlList mOriginalFiles;
    private IUrl mTargetFolder;
    /// <summary>
    /// Target URL for each original, built in the constructor. CopyLingoBundle later swaps bundle
    /// entries for the files it unpacked.
    /// </summary>
    private UrlList mTargetFiles;
    private StringList mLanguages;
    /// <summary>
    /// Receives every output the routines report. Copy hands it to FileSystem.CopiedFiles, and the
    /// spacing pass and WriteManifest read it.
    /// </summary>
    private UrlList mCopiedFiles;
    private FramePlugin mPlugin;
    /// <summary>
    /// Set to "idml" by CopyIDML. UpdateSpacing then leaves xml:space unset, and UpdateDocToHelpXml
    /// passes the value on.
    /// </summary>
    private string mProjectType;
    /// <summary>
    /// Only the five-argument constructor sets this. It decides whether CopyFolder copies every
    /// file or just the named pattern plus skeletons.
    /// </summary>
    private bool mMaintainFiles;

    /// <summary>
    /// Chains to the main constructor with ignoreXliff false, then stores maintainFiles after that
    /// body has run.
    /// </summary>
    public CopyProjectController(IUrl sourceFolder, IEnumerable<Url> sourceFiles, IUrl targetFolder,
                                 StringList languages, bool maintainFiles)
      : this(sourceFolder, sourceFiles, targetFolder, false, languages)
    {
      mMaintainFiles = maintainFiles;
    }

    /// <summary>
    /// Maps each original to a target URL, then sets the default options: no bad files,
    /// LeaveExisting false and an empty project type.
    /// </summary>
    public CopyProjectController(IUrl sourceFolder, IEnumerable<Url> sourceFiles, IUrl targetFolder, bool ignoreXliff, StringList languages)
    {
      mCopiedFiles = new UrlList();
      mOriginalFiles = new UrlList(sourceFiles);
      mOriginalFolder = sourceFolder;
      mTargetFolder = targetFolder;
      mTargetFiles = new UrlList();
      foreach (Url original_url in mOriginalFiles)
      {
        IUrl target_url;

        if (sourceFolder.IsPrefixOf(original_url) &&
            !original_url.GetFileName().StartsWith("*"))
        {
          target_url = original_url.ToReplacedPrefix(sourceFolder, targetFolder);
        }
        else if (original_url.GetFileName().StartsWith("*"))
        {
          // A wildcard entry swaps the prefix two ToFolder steps up rather than one, so one more
          // folder level of the original path is carried into the target.
          target_url = original_url.ToReplacedPrefix(original_url.ToFolder().ToFolder(), targetFolder);
        }
        else
        {
          // A file outside sourceFolder drops its folders and lands directly in the target folder.
          target_url = original_url.ToReplacedPrefix(original_url.ToFolder(), targetFolder);
        }

        // Two originals that map to the same target, such as same-named files from different
        // folders, would overwrite each other. The later one is renamed instead.
        if (mTargetFiles.IndexOf(target_url) >= 0)
        {
          target_url = GenerateUniqueTargetFileName(target_url);
        }

        mTargetFiles.Add(target_url.ToUrl());
      }

      this.BadXmlFiles = new Dictionary<IUrl, System.Exception>();
      mLanguages = languages;
      this.IgnoreXliffFiles = ignoreXliff;
      this.LeaveExisting = false;
      mProjectType = "";
    }

    /// <summary>
    /// Builds a name that no earlier entry in mTargetFiles uses, by adding an increasing number to
    /// the base name. The result always sits directly in TargetFolder, whatever folder the
    /// candidate had. Only the planned target list is checked, not the disk.
    /// </summary>
    private IUrl GenerateUniqueTargetFileName(IUrl candidate)
    {
      string prefix = candidate.NameWithoutExtension;

      if (string.IsNullOrEmpty(prefix))
      {
        // An empty base name starts from "New1", which then goes through the same number handling
        // as any other name.
        prefix = "New1";
      }

      string name;
      string ext = candidate.Extension;
      int number = 1;

      // number starts at 1 and the helper may change it through the ref argument. If the helper
      // returns "intro" and leaves number at 1, "intro.htm" becomes "intro1.htm". If that is
      // taken, the loop tries "intro2.htm".
      prefix = StringHelpers.ExtractNumberSuffix(prefix, ref number);
      name = prefix + (number++);

      if (!string.IsNullOrEmpty(ext))
      {
        name += ("." + ext);
      }

      IUrl result = this.TargetFolder.AddFileEscaped(name);

      // Each pass uses the next number until the URL is not already planned. The post-increment
      // keeps numbers from repeating.
      while (mTargetFiles.IndexOf(result) >= 0)
      {
        name = prefix + (number++);

        if (ext != null)
        {
          name += ("." + ext);
        }

        result = this.TargetFolder.AddFileEscaped(name);
      }

      return result;
    }

    /// <summary>
    /// Null until Copy assigns a fresh instance. Each protected copy routine depends on it.
    /// </summary>
    protected FileSystem FileSystem { get; set; }
    public IUrl OriginalFolder { get { return mOriginalFolder; } }
    /// <summary>
    /// Manifest that lists the files a package is built from when the package does not exist yet.
    /// </summary>
    protected IUrl OriginalManifest { get { return this.OriginalFolder.AddFileEscaped("Manifest.limanifest"); } }
    public IEnumerable<Url> OriginalFiles { get { return mOriginalFiles; } }
    /// <summary>
    /// The rebuild branch maps every original straight into TargetFolder, without the folder rules
    /// the constructor applies.
    /// </summary>
    public IEnumerable<Url> TargetFiles
    {
      get
      {
        if (mTargetFiles == null)
        {
          mTargetFiles = new UrlList();

          foreach (Url u in this.OriginalFiles)
          {
            IUrl targetUrl = u.ToReplacedPrefix(u.ToFolder(), this.TargetFolder);
            mTargetFiles.Add(targetUrl.ToUrl());
          }

        }

        return mTargetFiles;
      }
    }
    public IUrl TargetFolder { get { return mTargetFolder; } }
    protected IUrl TargetManifest { get { return this.TargetFolder.AddFileEscaped("Manifest.limanifest"); } }
    public IDictionary<IUrl, Exception> BadXmlFiles { get; set; }
    public bool IgnoreXliffFiles { get; set; }
    public bool LeaveExisting { get; set; }
    /// <summary>
    /// Distinct is used because several routines add with AddRange, which can repeat URLs.
    /// </summary>
    public IEnumerable<IUrl> CopiedFiles { get { return mCopiedFiles.Distinct().Cast<IUrl>(); } }
    /// <summary>
    /// Created on first use and cached. If the check reports the plugin missing, it is installed at
    /// that point, so the first mif conversion may be slower.
    /// </summary>
    protected FramePlugin Plugin
    {
      get
      {
        if (mPlugin != null)
        {
          return mPlugin;
        }

        mPlugin = new FramePlugin();
        if (!mPlugin.CheckFrameMakerPluginInstalled())
        {
          mPlugin.InstallFrameMakerPlugin();
        }

        return mPlugin;
      }
    }

    /// <summary>
    /// Always returns true. Failures either land in BadXmlFiles or propagate as exceptions.
    /// </summary>
    public override object DoThreadedJob(object argument)
    {
      this.Copy();
      return true;
    }

    /// <summary>
    /// Copies the mcapp file only when the target is absent. Every .mcstrings file in the source
    /// Resources/Strings folder is then copied and overwritten, with no recursion into subfolders.
    /// </summary>
    protected void CopyMcapp(IUrl source, IUrl target)
    {
      IUrl sourceStringsFolder = source.ToFolder().AddFolder("Resources").AddFolder("Strings");
      IUrl targetResourcesFolder = target.ToFolder().AddFolder("Resources");
      IUrl targetStringsFolder = targetResourcesFolder.AddFolder("Strings");

      // The Strings folder is created first so the per-file copies below have somewhere to go.
      if (!targetStringsFolder.DoesDirectoryExist())
      {
        FileSystem.CreateDirectory(targetStringsFolder);
      }

      if (!target.DoesFileExist())
      {
        FileSystem.CopyFile(source, target);
      }

      FileSystem.SetIncludeFilter("*.mcstrings");
      UrlList mcstringsFiles = FileSystem.CollectFiles(sourceStringsFolder, FileTreeOperation.ThisFolderOnly);

      foreach (Url mcstringsUrl in mcstringsFiles)
      {
        FileSystem.CopyFileToFolder(mcstringsUrl, targetStringsFolder, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
      }
    }

    /// <summary>
    /// Unpacks a package into TargetFolder. If the package file is missing, a temporary one is
    /// first built from the files the manifest lists and removed again afterwards.
    /// </summary>
    protected virtual void CopyPackage(IUrl source)
    {
      //Build it on the fly

      bool sourceExisted = source.DoesFileExist();

      if (!sourceExisted)
      {
        //Put the package together
        using (IFilePackage package = this.FileSystem.CreatePackage(source))
        {
          package.ReferenceFolder = this.OriginalFolder;
          // ParseManifest may rebuild and save the manifest when it is empty or stale. See that
          // method.
          UrlList oldFiles = ParseManifest();

          foreach (Url u in oldFiles)
          {
            package.AddFile(u);
          }
        }
      }


      //Now, unpack that puppy into the target folder
      IFilePackage readingPackage = this.FileSystem.OpenReadOnlyPackage(source);

      // Dispose runs in finally so the package file is released before the temporary copy is
      // deleted below.
      try
      {
        readingPackage.Unpack(this.TargetFolder);
      }
      finally
      {
        if (readingPackage != null)
        {
          readingPackage.Dispose();
        }
      }

      //Generate a new manifest
      WriteManifest();

      // Only a package built above is deleted. A package that already existed is left in place.
      if (!sourceExisted)
      {
        FileSystem.DeleteFile(source);
      }
    }

    /// <summary>
    /// Copies an .idml file and supplies its expanded content next to the target. An
    /// already-expanded folder beside the source is copied if present; otherwise the content is
    /// extracted from the IDML.
    /// </summary>
    protected virtual void CopyIDML(IUrl source, IUrl target)
    {
      source.DoesFileExist();

      if (source.DoesFileExist())
      {
        // Marks the run as IDML, which later changes how UpdateSpacing treats whitespace.
        mProjectType = "idml";
        this.FileSystem.CopyFile(source, target, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal);

        // Records the target folder itself as a copied entry.
        mCopiedFiles.AddUnique(this.TargetFolder.ToUrl());

        IUrl expandedSource = this.TargetFolder.AddFolder(source.GetFileName());
        // Looks for a folder beside the source that is named exactly like the .idml file,
        // including its extension.
        IUrl extantFolder = source.ToFolder().AddFolder(source.GetFileName());

        if (extantFolder.DoesDirectoryExist())
        {
          // When IgnoreXliffFiles is set, the wider ExcludeFilter is used, so fewer translation
          // side files come along.
          string idmlFilter = this.IgnoreXliffFiles ? LingoProject.ExcludeFilter : LingoProject.BaseExcludeFilter;
          FileSystem.CopyContents(FileCopy.Local, extantFolder, expandedSource, "*.*", idmlFilter, FileTreeOperation.Recursion,
                                  FolderCopy.IncludeFoldersAndFiles, ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
        }
        else
        {
          IDMLDocument idmlDoc = new IDMLDocument();
          idmlDoc.ExtractContent(source, expandedSource);

          // Collects every file under TargetFolder recursively, including files that earlier items
          // of this run put there.
          UrlList files = FileSystem.CollectFiles(this.TargetFolder, "*", FileTreeOperation.Recursion);
          mCopiedFiles.AddRange(files);
        }
      }
      else
      {
        // A missing source is logged and skipped, and nothing is added to BadXmlFiles.
        ExecContext.LogException("Document [{0}] not found", source.ToString());
      }
    }

    /// <summary>
    /// Returns absolute URLs of the files listed in the original manifest. When the list is empty
    /// or its first entry no longer exists, the folder is rescanned and the manifest is saved
    /// again.
    /// </summary>
    private UrlList ParseManifest()
    {
      UrlList files = XmlDocumentWrapper.LoadUrlList(this.OriginalManifest).ToAbsolute(this.OriginalFolder);

      // Only the first entry is checked for existence, which keeps the check cheap. Later stale
      // entries are passed on as they are.
      if (files.Count == 0 || !files[0].DoesFileExist())
      {
        // The rescan leaves out the manifest itself and the originally selected files, which are
        // copied by their own routines.
        FileSystem.AddExcludeFilter(this.OriginalManifest.Name);
        StringList nameList = new StringList(';');
        nameList.AddRange(this.OriginalFiles.Select(u => u.Name));
        FileSystem.AddExcludeFilter(nameList.ToString());
        files = FileSystem.CollectFiles(this.OriginalFolder, "*", FileTreeOperation.Recursion);
        // The list is saved relative to OriginalFolder, so the manifest stays valid if the whole
        // folder is moved.
        XmlDocumentWrapper.SaveUrlList(files.ToRelative(this.OriginalFolder), this.OriginalManifest);
      }

      return files;
    }

    /// <summary>
    /// Main copy loop. It sets up a fresh FileSystem, copies each original with the routine for its
    /// kind, then runs the whitespace pass over the copied XML and HTML.
    /// </summary>
    public virtual void Copy()
    {
      ExecContext.SetProgress2(0, 0);

      // A new FileSystem each call means exclude filters and excluded folders from an earlier run
      // do not carry over. Within a run they accumulate.
      FileSystem = new FileSystem();
      FileSystem.CopiedFiles = mCopiedFiles;
      // Hidden files are unhidden while copying and have the attribute restored. CopyDocToHelp
      // switches this off for its own work.
      FileSystem.HiddenHandling = HiddenAttributeOperation.UnhideAndRetore;

      string exclusionFilter;

      if (!this.IgnoreXliffFiles)
      {
        exclusionFilter = LingoProject.BaseExcludeFilter;
      }
      else
      {
        exclusionFilter = LingoProject.ExcludeFilter;
      }

      FileSystem.SetExcludeFilter(exclusionFilter);
      // The target list is copied into a new List first. CopyLingoBundle can then edit
      // mTargetFiles without disturbing this enumeration. Targets are consumed one per original,
      // in order.
      IEnumerator<Url> targetEnumerator = new List<Url>(this.TargetFiles).GetEnumerator();

      foreach (IUrl original in this.OriginalFiles)
      {
        targetEnumerator.MoveNext();
        IUrl target = targetEnumerator.Current;

        if (!original.ToFolder().IsSpecialFolder && // This line ignores the _MACOSX folder when encountered in the project list.
            !(new Regex("^file:///[A-Z]:/$").IsMatch(original.ToFolderPath()))) // Check for any drive letter and don't index it.
        {
          // The second exclude filter is cleared first so the source-control folders are not
          // hidden from the collection. They are then added to ExcludeFolders, and the filter is
          // reinstated.
          FileSystem.SetExcludeFilter2(null);
          FileSystem.ExcludeFolders.AppendUnique(FileSystem.CollectFolders(original.ToFolder(), LingoProject.SourceControlFolderFilter, FileTreeOperation.Recursion));
          FileSystem.SetExcludeFilter2(LingoProject.SourceControlFolderFilter);
        }

        // Archives and .miprj projects are handled even when the original and target paths are
        // equal. Every other kind is copied only when the paths differ.
        if (original.IsFileArchive)
        {
          //When the file being copied is a zip archive from lingo, we want to unpack it as opposed to copying the .zip
          CopyPackage(original);
        }
        else if (original.HasExtensionIn("miprj"))
        {
          // Copies the whole OriginalFolder, not just this file.
          CopyMimic();
        }
        else if (original.ToString() != target.ToString())
        {
          if (original.GetFileName().StartsWith("*"))
          {
            CopyFolder(original, target);
          }
          else if (original.HasExtensionIn("idml"))
          {
            CopyIDML(original, target);
          }
          else if (original.HasExtensionIn(
                   CatapultProject.AllExtensionList + ";" +
                   CatapultProject.FlarePackageExtensionList + ";" +
                   CatapultProject.BlazePackageExtensionList))
          {
            CopyCatapult(original, target);
          }
          else if (original.HasExtensionIn(DocToHelpLingoProject.TranslationCandidateExtensions))
          {
            CopyDocToHelp(original, target);
          }
          else if (original.HasExtensionIn("ditamap"))
          {
            CopyDita(original, target);
          }
          else if (original.HasExtensionIn("book") || original.IsMifBook())
          {
            CopyFrame(original, target);
          }
          else if (original.HasExtensionIn("mimov"))
          {
            CopyMimicMovie(original, target);
          }
          else if (original.HasExtensionIn("zip"))
          {
            CopyLingoBundle(original, target);
          }
          else if (original.HasExtensionIn("mcapp"))
          {
            CopyMcapp(original, target);
          }
          else
          {
            // Anything not matched above, including Frame .fm and .mif files, goes through the
            // generic per-file copy.
            CopyQuantized(original, target);
          }
        }
      }

      // Extensions whose copied files get the whitespace pass, joined with ";" as HasExtensionIn
      // expects.
      string extensions = string.Join(";", new string[] {CatapultProject.AllExtensionList, CatapultTopicFile.ExtensionList,
                                                         CatapultSnippetFile.ExtensionList,
                                                         CatapultMasterPageFile.ExtensionList, MimicLingoProject.TranslationCandidateExtensions,
                                                         "props;liseg;xml", DitaLingoProject.TranslationCandidateExtensions});

      // Don't perform if original file is docx
      bool isDocToHelp = this.OriginalFiles.Count() == 1 && this.OriginalFiles.ElementAt(0).HasExtensionIn(DocToHelpLingoProject.TranslationCandidateExtensions);

      if (!isDocToHelp)
      {
        // The first call covers the files themselves. The second covers skeletons such as
        // "topic.htm.skl", whose name with the .skl stripped has one of the listed extensions.
        UpdateSpacing(mCopiedFiles.Where(u => u.HasExtensionIn(extensions)).Cast<IUrl>());
        UpdateSpacing(mCopiedFiles.Where(u => u.HasExtensionIn("skl") && u.RemoveExtension().HasExtensionIn(extensions)).Cast<IUrl>());
      }
    }

    /// <summary>
    /// Rewrites each file so that whitespace survives translation. It marks the root
    /// xml:space="preserve" (except for IDML), strips segment tags and turns whitespace-only CDATA
    /// into text. Each file's failure is swallowed, so one bad file does not stop the rest.
    /// </summary>
    private void UpdateSpacing(IEnumerable<IUrl> files)
    {
      foreach (IUrl file in files)
      {
        try
        {
          var htmlXml = new XmlDocument();
          XDocument linqDoc = null;

          // Extensions that are parsed as HTML when the file is not well-formed XML.
          string extensions = "dita;htm;html;xml;flsnp;flmsp";

          // A file with neither an XML parse nor a matching extension leaves htmlXml empty. Its
          // InnerXml is then "", which XDocument.Parse rejects, so the outer catch skips the file.
          if (!XmlDocumentWrapper.IsXmlFile(file))
          {
            if (file.HasExtensionIn(extensions) || file.HasExtensionIn("skl") && file.RemoveExtension().HasExtensionIn(extensions))
            {
              HtmlKit.HtmlDocument htmlDoc = new HtmlKit.HtmlDocument();

              try
              {
                htmlDoc.Load(file, Encoding.UTF8);
                htmlXml = htmlDoc.ToXmlDocument();
              }
              catch (HtmlException)
              {
              }
              catch (NullReferenceException)
              {
              }
            }
          }
          else
          {
            try
            {
              // A failed XML parse leaves linqDoc null. The code then falls back to htmlXml, which
              // is empty for XML files, so such a file is skipped.
              linqDoc = new XDocument().Load(file);
            }
            catch (XmlException)
            {
            }
          }

          if (linqDoc == null)
          {
            // If linqDoc is null, then it came from htm/html.
            linqDoc = System.Xml.Linq.XDocument.Parse(htmlXml.InnerXml, LoadOptions.PreserveWhitespace);
          }

          // The reserved xml:space attribute, in the built-in XML namespace.
          XName attributeName = XNamespace.Xml + "space";

          //IDML typically does unexpected things with spacing so default
          //spacing is used instead of preserving whitespace
          if (mProjectType != "idml")
          {
            // Setting this on the root tells XML consumers to keep whitespace in the whole
            // document.
            linqDoc.Root.SetAttributeValue(attributeName, "preserve");
          }

          string xml = linqDoc.ToString();

          // Remove segment tags produced by HTML generation
          xml = XmlStringHelpers.RemoveSegmentTags(xml);

          // Replace CDATA whitespace with text
          xml = XmlStringHelpers.ReplaceWhitespaceCDataWithText(xml);

          // The root is replaced only when the string helpers changed something, which avoids a
          // needless re-parse.
          if (!xml.Equals(linqDoc.ToString()))
          {
            linqDoc.Root.ReplaceWith(XElement.Parse(xml, LoadOptions.PreserveWhitespace));
          }

          // Hidden and read-only attributes are cleared because Save would fail on a read-only
          // file.
          if (FileSystem.Shared.IsHidden(file))
          {
            FileSystem.Shared.SetHidden(file, false);
          }

          FileSystem.Shared.TrySetReadOnly(file, false);
          linqDoc.Save(file);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Copies a wildcard folder entry, then fixes up what was copied. Zips are unpacked, image
    /// property files are carried over and Frame files are converted in place.
    /// </summary>
    protected virtual void CopyFolder(IUrl orig, IUrl target)
    {
      //We need to exclude certain files.
      Regex badThings = new Regex(@"(/_Meta.xml$|scc$|/\.(svn|hg|cvs|git)/|Thumbs\.db(\.props)?$|\.\w+\.xml$|\.backup\.(mif|fm|book)$|\.svn-base|/~\$.*?\.(docx?|pptx?|xlsx?)$)",
                                  RegexOptions.IgnoreCase);
      // The filter rejects paths such as ".../_Meta.xml", "Thumbs.db.props", files under ".svn/"
      // or ".git/", "x.backup.fm" and Office lock files like "~$report.docx".
      FileSystem.Evaluator = delegate(IUrl u)
      {
        if (badThings.IsMatch(u.ToString()))
        {
          return false;
        }

        return true;
      };

      // Without mMaintainFiles, an entry "*.htm" gives the include pattern "*.htm;*.skl", so only
      // matching files and skeletons are copied.
      FileSystem.CopyContents(FileCopy.Local,
                              orig.ToFolder(), target.ToFolder(),
                              this.mMaintainFiles ? "*.*" : orig.GetFileNameAndExtension() + ";*.skl",
                              string.Empty, FileTreeOperation.Recursion,
                              FolderCopy.IncludeFoldersAndFiles,
                              ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);


      // There's special cases that require copying frame files in differently

      Dictionary<IUrl, IUrl> filesToCopy = new Dictionary<IUrl, IUrl>();
      List<IUrl> frameFilesToCopy = new List<IUrl>();

      // Walks everything FileSystem has recorded as copied so far in this run, not only this
      // folder's files.
      foreach (IUrl copiedFile in FileSystem.CopiedFiles)
      {
        if (copiedFile.HasExtensionIn("zip"))
        {
          // Unpacks only XLIFF and image patterns, into the zip's own folder.
          CompressionHelper.DecompressAllFiles(copiedFile, copiedFile.ToFolder(), Url.ExtensionListToPatternList(XliffFile.ExtensionList) + ";" + LingoProject.ImagePatternList);
        }
        else if (copiedFile.HasExtensionIn("bmp;tif;tiff;jpg;jpeg;gif;wdp;hdp;png") &&
                 copiedFile.AddExtension(FileSystem.PropertyFileExtension).ToReplacedPrefix(target.ToFolder(), orig.ToFolder()).DoesExist())
        {
          // Maps source property file to target property file. The copies run after the loop, so
          // the list being enumerated is not changed while it is walked.
          filesToCopy.Add(copiedFile.AddExtension(FileSystem.PropertyFileExtension).ToReplacedPrefix(target.ToFolder(), orig.ToFolder()),
                          copiedFile.AddExtension(FileSystem.PropertyFileExtension));
        }
        else if (copiedFile.HasExtensionIn(FrameLingoProject.TranslationCandidateExtensions))
        {
          // Gathered here and converted after the loop for the same reason.
          frameFilesToCopy.Add(copiedFile);
        }
      }

      foreach (var pair in filesToCopy)
      {
        FileSystem.CopyFile(pair.Key, pair.Value, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal);
      }

      foreach (IUrl frameFile in frameFilesToCopy)
      {
        // Source and target are the same file, so the conversion to mif happens in place in the
        // target folder.
        this.CopyFrameFile(frameFile, frameFile, false);
      }
    }

    /// <summary>
    /// Unpacks a bundle archive into the target folder. It then replaces the bundle's own entry in
    /// mTargetFiles with the copied files, so TargetFiles lists the actual content.
    /// </summary>
    protected virtual void CopyLingoBundle(IUrl orig, IUrl target)
    {
      if (orig.DoesFileExist())
      {
        // Only XLIFF and image patterns are extracted, and the unpacked files are recorded as
        // copied.
        IList<IUrl> unpackedUrls = CompressionHelper.DecompressAllFiles(orig, target.ToFolder(), Url.ExtensionListToPatternList(XliffFile.ExtensionList) + ";" + LingoProject.ImagePatternList);
        mCopiedFiles.AddRange(unpackedUrls.Cast<Url>());
      }
      else
      {
        // When the archive is missing, the original folder is copied with
        // FolderCopy.IncludeFoldersOnly.
        FileSystem.CopyContents(FileCopy.Local, orig.ToFolder(), target.ToFolder(), "*.*", string.Empty, FileTreeOperation.Recursion,
                                FolderCopy.IncludeFoldersOnly, ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
      }

      mTargetFiles.Remove(target as Url);

      // Adds every copied URL not already listed. This includes files copied earlier in the run by
      // other routines.
      foreach (var u in mCopiedFiles)
      {
        if (!mTargetFiles.Contains(u))
        {
          mTargetFiles.Add(u);
        }
      }
    }

    /// <summary>
    /// Copies a ditamap with every topic it reaches and every local file those topics link to by
    /// href. Each translation is copied beside its target. Links are rewritten for files outside
    /// the map's folder, and the map itself is copied last.
    /// </summary>
    protected virtual void CopyDita(IUrl orig, IUrl target)
    {
      DitamapDitaXmlFile ditamap = new DitamapDitaXmlFile();
      ditamap.ExecContext = ExecContext;
      ditamap.Load(orig);
      XDocument doc = null;
      UrlList to_copy = new UrlList();
      IDictionary<IUrl, IUrl> replaceUrls = new Dictionary<IUrl, IUrl>();

      // Unreadable topics are recorded in BadXmlFiles and skipped. A missing file gets a
      // FileNotFoundException, and one that fails to parse gets its XmlException.
      foreach (IUrl reachable in ditamap.ReachableFiles)
      {
        if (!reachable.DoesExist())
        {
          this.BadXmlFiles[reachable] = new FileNotFoundException();
          continue;
        }

        to_copy.AddUnique(reachable.ToUrl());
        try
        {
          doc = new XDocument().Load(reachable);
        }
        catch (XmlException ex)
        {
          this.BadXmlFiles[reachable] = ex;
          continue;
        }
        // Each href is resolved against the referencing topic's folder. "../img/x.png" in
        // C:/p/topics/a.dita resolves to C:/p/img/x.png.
        var refs = doc.Descendants()
                      .Select((n) => new {n, href = n.Attributes("href").FirstOrDefault()})
                      .Where((a) => a.href != null)
                      .Select((a) => new {remember = a.n, refUrl = new Url(reachable.ToFolder(), a.href.Value)});

        foreach (var refer in refs)
        {
          Url refUrl = refer.refUrl;

          //We won't support absolute links for now.
          if (refUrl.IsLocalFile && refUrl.DoesFileExist())
          {
            // The fragment is dropped so that "a.dita#t1" and "a.dita#t2" count as one file in
            // AddUnique.
            refUrl.Fragment = null;
            to_copy.AddUnique(refUrl);
          }
        }
      }

      // When nothing reachable exists, the map itself is not copied either.
      if (to_copy.Count == 0)
      {
        return;
      }

      IUrl original_folder = orig.ToFolder();
      IUrl target_folder = target.ToFolder();

      foreach (IUrl original in to_copy)
      {
        IUrl target_url;

        // Files inside the map's folder keep their relative layout under the target folder.
        if (original_folder.IsPrefixOf(original))
        {
          target_url = original.ToReplacedPrefix(original_folder, target_folder);
        }
        else
        {
          // Files outside the map's folder go to External under a hashed name. They are remembered
          // in replaceUrls so the map's links can point to the new place.
          target_url = target_folder.AddFolder("External").AddFile(original.HashedUrlName);
          replaceUrls[original] = target_url;
        }

        FileSystem.CopyFile(original, target_url, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal);
        FileSystem.SetReadOnly(target_url, false);
        mCopiedFiles.AddUnique(target_url.ToUrl());

        // Copies the XLIFF for each language beside the copied file and records both it and its
        // skeleton name.
        if (!this.IgnoreXliffFiles)
        {
          foreach (string language in mLanguages)
          {
            XliffFile xliff = XliffFile.GetXliff(original, language);

            if (xliff != null)
            {
              IUrl xliffTarget = target_url.ToFolder().AddFile(xliff.SourceUrl.Name);
              xliff.SaveCopyTo(xliffTarget);
              mCopiedFiles.AddUnique(xliffTarget.ToUrl());
              mCopiedFiles.AddUnique(target_url.ToFolder().AddFile(xliff.Skeleton.Name).ToUrl());
            }
          }
        }
      }

      //We want to update the xml
      ditamap.UpdateLinks(replaceUrls);

      //Finally, copy the ditamap, post-translation
      FileSystem.CopyFile(orig, target, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal);

      // Records the copied map itself in mCopiedFiles.
      if (to_copy.Count > 0)
      {
        mCopiedFiles.AddUnique(target.ToUrl());
      }
    }

    /// <summary>
    /// A .book file is converted to mif at the target and other files are copied plain. Then the
    /// document is opened, each included file is converted or copied, cross-references and external
    /// images are updated, and the result is saved.
    /// </summary>
    protected virtual void CopyFrame(IUrl orig, IUrl target)
    {
      if (orig.HasExtensionIn("book"))
      {
        this.ConvertFrameToMif(orig, target);

        //Rather than the default error condition, display a more helpful message in the lingo workflow
        if (!target.DoesFileExist())
        {
          // When conversion produced nothing, a lock file named "<book>.lck" next to the book
          // identifies a locked book. The user is shown a message and the failure is recorded.
          IUrl lockFile = orig.AddExtension("lck");
          if (lockFile.DoesFileExist())
          {
            var message = string.Format("{0} is locked. Cannot complete the import process at this time", orig.Name);
            MessageBox.Show(message);
            this.BadXmlFiles[orig] = new XmlException(message);
            return;
          }

          this.BadXmlFiles[orig] = new XmlException(string.Format("FrameMaker couldn't open {0} for conversion to mif, so Lingo can't translate it.", target.Name));
          return;
        }

        mCopiedFiles.AddUnique(target.ToUrl());
      }
      else
      {
        this.FileSystem.CopyFile(orig, target);
      }

      // The copied XLIFF travels with the document. Any XLIFF already at the target has its
      // skeleton's links pointed back at the original folder.
      if (!this.IgnoreXliffFiles)
      {
        foreach (string language in mLanguages)
        {
          XliffFile xliff = XliffFile.GetXliff(orig, language);

          if (xliff != null)
          {
            xliff.SaveCopyTo(target.ToFolder().AddFileEscaped(xliff.SourceUrl.Name));
          }

          //We also want to update xml files if needed for partial importing
          xliff = XliffFile.GetXliff(target, language);

          if (xliff != null)
          {
            MifDocument document = xliff.Skeleton.LoadMifDocument();
            document.UpdateLinks(orig.ToFolder());
            document.Save(xliff.Skeleton);
          }
        }
      }

      MifDocument mif = target.LoadMifDocument();
      // Returns original-to-target pairs for the included files. Each pair is converted or copied
      // below.
      IDictionary<IUrl, IUrl> newUrls = mif.UpdateLinks(orig.ToFolder());

      foreach (KeyValuePair<IUrl, IUrl> pair in newUrls)
      {
        IUrl fromValue = pair.Key;
        IUrl toValue   = pair.Value;

        if (fromValue.DoesFileExist())
        {
          // Included .fm files are converted to mif. A failed conversion is recorded and that file
          // is skipped without stopping the others.
          if (fromValue.HasExtensionIn("fm"))
          {
            this.ConvertFrameToMif(fromValue, toValue);

            if (!toValue.DoesFileExist())
            {
              this.BadXmlFiles[fromValue] = new XmlException(string.Format("FrameMaker couldn't open {0} for conversion to mif, so Lingo can't translate it.", toValue.Name));
              continue;
            }

            mCopiedFiles.AddUnique(toValue.ToUrl());
          }
          else
          {
            this.FileSystem.CopyFile(fromValue, toValue);
          }

          // Each include gets the same image, cross-reference and XLIFF handling as the main
          // document.
          MifDocument documentInclude = toValue.LoadMifDocument(true);
          this.CopyFrameExternalImages(documentInclude);
          documentInclude.UpdateXRef(orig.ToFolder());
          documentInclude.Save(toValue);

          if (!this.IgnoreXliffFiles)
          {
            foreach (string language in mLanguages)
            {
              XliffFile xliff = XliffFile.GetXliff(fromValue, language);

              if (xliff != null)
              {
                xliff.SaveCopyTo(toValue.ToFolder().AddFileEscaped(xliff.SourceUrl.Name));
              }
            }
          }
        }
      }

      mif.UpdateXRef(orig.ToFolder());
      this.CopyFrameExternalImages(mif);
      mif.Save(target);
    }

    /// <summary>
    /// Finds images imported by anchored frames in a mif document and copies them into the root of
    /// TargetFolder, then rewrites both path forms in the document to the relative target path.
    /// Images sharing a file name from different folders end up at the same target, and
    /// DeleteOldAction.Keep is used.
    /// </summary>
    protected virtual void CopyFrameExternalImages(MifDocument md)
    {
      const string AFrames = "AFrames";
      const string Frame = "Frame";
      const string ImportObject = "ImportObject";
      const string ImportObFileDI = "ImportObFileDI";
      const string ImportObFile = "ImportObFile";

      //Find external image references
      var importObjects = (from aframe in md.RootNode.CollectChildNodesByTagName(AFrames)
                          from frame in aframe.CollectChildNodesByTagName(Frame)
                          let importObject = new { aframe, frame }
                          from imports in importObject.frame.CollectChildNodesByTagName(ImportObject)
                          select imports).ToList();

      //Find DI peccable paths
      var diImportObjects = importObjects.Select(importObject => new { importObject, diFilename = importObject.GetChildStringValue(ImportObFileDI, null) })
                                  .Where(a => !string.IsNullOrEmpty(a.diFilename))
                                  .Select(a => new { a, cnv = new MifDIPath2UrlConverter(a.diFilename) })
                                  .Select(a => new { a, img = (new Url(this.OriginalFolder, a.cnv.UrlSource)) })
                                  .Where(a => a.img.DoesFileExist())
                                  .Select(a => new { ImportObject = a.a.a.importObject, Image = a.img });

      //Find non-DI peccable paths
      var nonDiImportObjects = importObjects.Select(importObject => new { importObject, filename = importObject.GetChildStringValue(ImportObFile, null) })
                                  .Where(a => !string.IsNullOrEmpty(a.filename))
                                  .Select(a => new { a, nondiimg = new Url(a.filename) })
                                  .Where(a => a.nondiimg.DoesFileExist())
                                  .Select(a => new { ImportObject = a.a.importObject, Image = a.nondiimg });

      //Copy external image files to target Lingo folders and Update path info
      foreach (var file in nonDiImportObjects.Union(diImportObjects))
      {
        IUrl image = file.Image;
        IUrl imageTarget = this.TargetFolder.AddFileEscaped(image.Name);
        this.FileSystem.CopyFile(image, imageTarget, DeleteOldAction.Keep, ReadOnlyAction.ForceNormal);
        imageTarget = imageTarget.ToRelative(this.TargetFolder);

        string diTarget = MifDIPathBuilder.Format(imageTarget);
        file.ImportObject.SetChildStringValue(ImportObFileDI, diTarget);
        // Windows separators are turned into "/", so "img\a.png" is stored as "img/a.png".
        file.ImportObject.SetChildStringValue(ImportObFile, imageTarget.ToFileSystemPath().Replace('\\', '/'));
      }

      //Copy mif import folders
      IUrl mifimportsFolder = this.OriginalFolder.AddFolder(md.SourceUrl.AddExtension("mifimports").Name);

      if (mifimportsFolder.DoesDirectoryExist())
      {
        IUrl mifimportsFolderTarget = this.TargetFolder.AddFolder(mifimportsFolder.Name);
        FileSystem.CreateDirectory(mifimportsFolderTarget);
        FileSystem.CopyContents(FileCopy.Local, mifimportsFolder, mifimportsFolderTarget, null,
                                null, FileTreeOperation.Recursion, FolderCopy.IncludeFoldersOnly, ReadOnlyAction.ForceNormal, PostCopyAction.None);
      }
    }

    /// <summary>
    /// Generic copy of one file, together with its property file, its ".xml" side file and its
    /// per-language XLIFF files. LeaveExisting decides whether existing targets are kept or
    /// replaced.
    /// </summary>
    protected virtual void CopyQuantized(IUrl source, IUrl target)
    {
      //Nothing to copy
      if (!source.DoesFileExist())
      {
        return;
      }

      bool targetExisted = target.DoesFileExist();

      // Without LeaveExisting an existing target is deleted first, with read-only cleared so the
      // delete succeeds.
      if (targetExisted && !this.LeaveExisting)
      {
        FileSystem.SetReadOnly(target, false);
        FileSystem.DeleteFile(target);
      }

      if (source.HasExtensionIn(FrameLingoProject.TranslationCandidateExtensions))
      {
        // CopyFrameFile returns true when it recorded a failure. The side files are then skipped.
        if (this.CopyFrameFile(source, target, targetExisted))
        {
          return;
        }
      }
      else if (targetExisted && this.LeaveExisting)
      {
        // An existing target kept under LeaveExisting is only recorded, not copied again.
        mCopiedFiles.AddUnique(target.ToUrl());
      }
      else
      {
        FileSystem.CopyFile(source, target, DeleteOldAction.Keep, ReadOnlyAction.ForceNormal);
      }

      FileSystem.SetReadOnly(target, false);

      // FileSystem.GetFilePropertyFile gives the path of each file's property file. It is
      // overwritten unless LeaveExisting is set.
      IUrl propertyFile = FileSystem.GetFilePropertyFile(source);

      if (propertyFile.DoesFileExist())
      {
        IUrl t_propertyFile = FileSystem.GetFilePropertyFile(target);
        FileSystem.CopyFile(propertyFile, t_propertyFile, this.LeaveExisting ? DeleteOldAction.Keep :
                                                                                  DeleteOldAction.Overwrite,
                            ReadOnlyAction.ForceNormal);
        FileSystem.SetReadOnly(t_propertyFile, false);
      }

      // A side file named like "a.htm.xml" is copied too. Under LeaveExisting an existing target
      // copy is kept and only recorded.
      propertyFile = source.AddExtension("xml");

      if (propertyFile.DoesFileExist())
      {
        IUrl t_propertyFile = target.AddExtension("xml");

        if (this.LeaveExisting && t_propertyFile.DoesFileExist())
        {
          mCopiedFiles.AddUnique(t_propertyFile.ToUrl());
        }
        else
        {
          FileSystem.CopyFile(propertyFile, t_propertyFile, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal);
          FileSystem.SetReadOnly(t_propertyFile, false);
        }
      }

      if (!this.IgnoreXliffFiles)
      {
        foreach (string language in mLanguages)
        {
          XliffFile xliff = XliffFile.GetXliff(source, language);

          if (xliff != null)
          {
            bool internalFile = xliff.SourceUrl.IsInternalXliff();

            if (internalFile)
            {
              // An internal XLIFF is saved with SaveTo, passing whether more than one language is
              // being copied. Other XLIFF files are copied as they are.
              xliff.SaveTo(target.ToFolder().AddFileEscaped(xliff.SourceUrl.Name), (mLanguages.Count > 1));
            }
            else
            {
              xliff.SaveCopyTo(target.ToFolder().AddFileEscaped(xliff.SourceUrl.Name));
            }
          }
        }
      }
    }

    /// <summary>
    /// Copies or converts one Frame file to a mif target. Returns true after recording a failure in
    /// BadXmlFiles and false on success.
    /// </summary>
    private bool CopyFrameFile(IUrl source, IUrl target, bool extant)
    {
      bool converted = false;

      // A .mif source is copied only if the target is missing. So is a source whose path contains
      // the target's grandparent folder when the target is missing. Anything else is converted.
      if ((source.HasExtensionIn("mif")) || (source.ToString().Contains(target.ToFolder().ToFolder().ToString()) && !target.DoesExist()))
      {
        if (!target.DoesExist())
        {
          FileSystem.CopyFile(source, target);
        }
      }
      else
      {
        // With an existing target and LeaveExisting, the existing target is converted in place
        // instead of the source.
        if (extant && this.LeaveExisting)
        {
          this.ConvertFrameToMif(target, target);
        }
        else
        {
          this.ConvertFrameToMif(source, target);
        }

        if (!target.DoesFileExist())
        {
          this.BadXmlFiles[source] = new XmlException(string.Format("FrameMaker couldn't open {0} for conversion to mif, so Lingo can't translate it.", target.Name));
          return true;
        }

        converted = true;
      }

      MifDocument mifTarget = target.LoadMifDocument(true);

      // Documents without Unicode support are rejected, although the converted file stays on disk.
      if (!mifTarget.IsUnicodeEnabled)
      {
        this.BadXmlFiles[source] = new XmlException(string.Format("The document, {0}, is from an older version of FrameMaker and can't be translated. Lingo supports documents created with FrameMaker 8 and newer.", target.Name));
        return true;
      }

      // Only freshly converted outputs are added here. Copied ones are recorded by FileSystem.
      if (converted)
      {
        mCopiedFiles.AddUnique(target.ToUrl());
      }

      this.CopyFrameExternalImages(mifTarget);
      mifTarget.UpdateXRef(source.ToFolder());
      mifTarget.Save(target);
      return false;
    }

    /// <summary>
    /// Copies a project file, then its Project and Content folders. Reports and every
    /// Users/.../Backups folder are added to ExcludeFolders, which keeps them excluded for the rest
    /// of the run.
    /// </summary>
    protected virtual void CopyCatapult(IUrl source, IUrl target)
    {
      if (target.DoesFileExist() && this.LeaveExisting)
      {
        mCopiedFiles.AddUnique(target.ToUrl());
      }
      else
      {
        FileSystem.CopyFile(source, target, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal);
      }

      FileSystem.SetReadOnly(target, false);

      IUrl sourceFolder = source.ToFolder();
      IUrl targetFolder = target.ToFolder();
      IUrl sourceProject = sourceFolder.AddFolder("Project");
      IUrl targetProject = targetFolder.AddFolder("Project");

      //Skip reports as they slow down the conversion process
      FileSystem.ExcludeFolders.AddUnique(sourceProject.AddFolder("Reports").ToUrl());

      //Maintaining file format and reducing file transfer
      List<Url> backupFolders = FileSystem.CollectFolders(sourceProject.AddFolder("Users"), FileTreeOperation.Recursion).Where(x => x.Name == "Backups").ToList();
      FileSystem.ExcludeFolders.AddRange(backupFolders);

      // Source-control side files, "._*" and ".DS*" files are excluded. When IgnoreXliffFiles is
      // set, .skl and .xlf files are excluded as well.
      FileSystem.CopyContents(FileCopy.Local, sourceProject, targetProject, "*",
                              "*.*scc;._*;.DS*" + (this.IgnoreXliffFiles ? ";*.skl;*.xlf" : string.Empty),
                              FileTreeOperation.Recursion, FolderCopy.IncludeFoldersAndFiles,
                              ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);

      IUrl sourceContent = sourceFolder.AddFolder("Content");
      IUrl targetContent = targetFolder.AddFolder("Content");

      FileSystem.CopyContents(FileCopy.Local, sourceContent, targetContent, "*",
                              "*.*scc;._*;.DS*" + (this.IgnoreXliffFiles ? ";*.skl;*.xlf" : string.Empty),
                              FileTreeOperation.Recursion, FolderCopy.IncludeFoldersAndFiles,
                              ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
    }

    /// <summary>
    /// Copies the movie's whole folder, mirrored under TargetFolder at the same relative path.
    /// Output folders are excluded.
    /// </summary>
    protected virtual void CopyMimicMovie(IUrl orig, IUrl target)
    {
      IUrl orig_folder = orig.ToFolder();
      IUrl target_folder = this.TargetFolder;

      if (!orig_folder.EqualsNormalizedPlain(this.OriginalFolder))
      {
        target_folder = orig_folder.ToReplacedPrefix(this.OriginalFolder, this.TargetFolder);
      }

      UrlList output_folders = FileSystem.CollectFolders(orig_folder, "Output", FileTreeOperation.Recursion);
      this.FileSystem.ExcludeFolders.AddRange(output_folders);

      FileSystem.CopyContents(FileCopy.Local, orig_folder, target_folder,
                              "*.*",
                              "*.*scc;._*;.DS*" + (this.IgnoreXliffFiles ? ";*.skl;*.xlf" : string.Empty),
                              FileTreeOperation.Recursion, FolderCopy.IncludeFoldersAndFiles,
                              ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
    }

    /// <summary>
    /// Copies a help project: the top-level files, CSSFiles, the media and document source folders
    /// listed in the project database, the project files, and the folders of project files outside
    /// the top folder. Hidden attributes are left as they are while it runs.
    /// </summary>
    protected virtual void CopyDocToHelp(IUrl orig, IUrl target)
    {
      HiddenAttributeOperation original_operation = FileSystem.HiddenHandling;
      FileSystem.HiddenHandling = HiddenAttributeOperation.LeaveAsIs;

      //We need a few pieces including the files, the files for media sources and media files
      IUrl orig_folder = orig.ToFolder();
      IUrl targ_folder = target.ToFolder();

      // Only files directly in the project folder, without recursion.
      foreach (IUrl orig_file in FileSystem.CollectFiles(orig_folder, FileTreeOperation.ThisFolderOnly))
      {
        FileSystem.CopyFile(orig_file, targ_folder.AddFile(orig_file.Name),
                            DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal);
      }

      IUrl orig_css_folder = orig_folder.AddFolder("CSSFiles");
      IUrl targ_css_folder = targ_folder.AddFolder("CSSFiles");

      if (orig_css_folder.DoesDirectoryExist())
      {
        FileSystem.CopyContents(FileCopy.Local, orig_css_folder, targ_css_folder, "*", "~$*.doc", FileTreeOperation.Recursion, FolderCopy.IncludeFoldersAndFiles,
                                ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
      }

      DatabaseWrapper db = new DatabaseWrapper(orig.ToFileSystemPath());

      foreach (string folder in db.GetMediaSourceFolders())
      {
        IUrl orig_folder_path = orig_folder.AddFolder(folder);
        IUrl targ_folder_path = targ_folder.AddFolder(folder);

        if (orig_folder_path.DoesDirectoryExist())
        {
          FileSystem.CopyContents(FileCopy.Local, orig_folder_path, targ_folder_path, "*", "~$*.doc", FileTreeOperation.Recursion, FolderCopy.IncludeFoldersAndFiles,
						  ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
        }
      }

      foreach (string folder in db.GetDocumentSourceFolders())
      {
        IUrl orig_folder_path = orig_folder.AddFolder(folder);
        IUrl targ_folder_path = targ_folder.AddFolder(folder);

        if (orig_folder_path.DoesDirectoryExist())
        {
          FileSystem.CopyContents(FileCopy.Local, orig_folder_path, targ_folder_path, "*", "~$*.doc", FileTreeOperation.Recursion, FolderCopy.IncludeFoldersAndFiles,
						  ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
        }
      }

      //Caching system for Subfolders that don't backlink to /
      UrlList cacheFolders = new UrlList();

      // Project files are copied only when the target is missing. A project file whose folder is
      // not the project folder has that folder queued once for a full copy.
      foreach (AccessFile projectFile in db.GetProjectFiles())
      {
        IUrl orig_folder_path = orig_folder.AddFile(projectFile.Name);
        IUrl targ_folder_path = targ_folder.AddFile(projectFile.Name);

        if (orig_folder_path.DoesFileExist() && !targ_folder_path.DoesFileExist())
        {
          FileSystem.Shared.CopyFile(orig_folder_path, targ_folder_path);
        }

        IUrl extantFolder = orig_folder_path.ToFolder();

        if (!extantFolder.Equals(orig_folder) && !cacheFolders.Contains(extantFolder))
        {
          cacheFolders.Add(extantFolder.ToUrl());
        }
      }

      foreach (Url cacheFolder in cacheFolders)
      {
        foreach (IUrl cacheFile in FileSystem.CollectFiles(cacheFolder, FileTreeOperation.Recursion))
        {
          // Keeps each file's path relative to the project folder. Files already present at the
          // target are not overwritten.
          IUrl targetFolderFile = cacheFile.ToReplacedPrefix(orig_folder, targ_folder);

          if (!targetFolderFile.DoesFileExist())
          {
            FileSystem.CopyFile(cacheFile, targetFolderFile);
          }
        }
      }

      FileSystem.HiddenHandling = original_operation;
      // mCopiedFiles is set to a fresh recursive list of everything under the target folder.
      mCopiedFiles = FileSystem.CollectFiles(targ_folder, "*.*", FileTreeOperation.Recursion);
      UpdateDocToHelpXml();
    }

    /// <summary>
    /// Runs the help-XML processing only when exactly one original was given and it is a
    /// help-project file.
    /// </summary>
    protected void UpdateDocToHelpXml()
    {
      bool isDocToHelp = this.OriginalFiles.Count() == 1 && this.OriginalFiles.ElementAt(0).HasExtensionIn(DocToHelpLingoProject.TranslationCandidateExtensions);

      // Perform only when the original file is docx
      if (!isDocToHelp)
      {
        return;
      }

      IEnumerable<IUrl> dthFiles = mCopiedFiles.Where(u => u.HasExtensionIn(FileExtensions.DocToHelpXmlTopics)).Cast<IUrl>();

      foreach (IUrl updatableFile in dthFiles)
      {
        DocToHelpLingoProject.ProcessDocToHelpXml(updatableFile, mProjectType);
      }
    }

    /// <summary>
    /// Copies all of OriginalFolder into TargetFolder, skipping every Output folder and the usual
    /// side files.
    /// </summary>
    protected virtual void CopyMimic()
    {
      UrlList output_folders = FileSystem.CollectFolders(OriginalFolder, "Output", FileTreeOperation.Recursion);
      this.FileSystem.ExcludeFolders.AddRange(output_folders);

      IUrl orig_folder = this.OriginalFolder;
      IUrl target_folder = this.TargetFolder;

      FileSystem.CopyContents(FileCopy.Local, orig_folder, target_folder,
                                "*.*",
                                "*.*scc;._*;.DS*" + (this.IgnoreXliffFiles ? ";*.skl;*.xlf" : string.Empty),
                                FileTreeOperation.Recursion, FolderCopy.IncludeFoldersAndFiles,
                                ReadOnlyAction.ForceNormal, PostCopyAction.SetRecent);
    }

    /// <summary>
    /// Records everything now under TargetFolder as copied, except _Meta.xml. It writes the full
    /// list, relative to TargetFolder, as the target manifest.
    /// </summary>
    protected void WriteManifest()
    {
      // Keeps the manifest file out of its own list.
      FileSystem.AddExcludeFilter2(this.TargetManifest.Name);
      UrlList copiedFiles = FileSystem.CollectFiles(this.TargetFolder, "*", FileTreeOperation.Recursion);
      mCopiedFiles.AddRange(copiedFiles.Where(x => !x.Name.Equals("_Meta.xml")));
      XmlDocumentWrapper.SaveUrlList(copiedFiles.ToRelative(this.TargetFolder), this.TargetManifest);
    }

    /// <summary>
    /// Converts a Frame file to mif through the plugin. The plugin writes "&lt;target&gt;.mif",
    /// which is then moved over the target, so "ch1.fm" goes through "ch1.fm.mif". If the plugin
    /// writes nothing, the method returns quietly and callers check the target themselves.
    /// </summary>
    protected void ConvertFrameToMif(IUrl source, IUrl target)
    {
      //Oftentimes, we have already downloaded the mif, rather than the book.
      //If we don't check first, we may end up trying to remove a readonly file and
      //blow up the process.  We've tried to remove the readonly attribute only to have
      //FileSystem put it back when we copy a new fm file

      if (this.AlreadyConverted(source))
      {
        //Already converted, no need to regenerate the fm
        if (source.Equals(target))
        {
          // A source that is already text mif and is its own target needs no work.
          return;
        }

        FileSystem.CopyFile(source, target, DeleteOldAction.Overwrite, ReadOnlyAction.ForceNormal);
        return;
      }

      IUrl mifTarget = target.AddExtension("mif");
      this.Plugin.ConvertToMif(source, mifTarget, true, false);

      if (mifTarget.DoesFileExist())
      {
        if ((target.DoesFileExist() && !FileSystem.TryDeleteFile(target)) ||
            (!FileSystem.TryMoveFile(mifTarget, target)))
        {
          // Thrown when the old target cannot be deleted or the new file cannot be moved into
          // place.
          throw new ApplicationException();
        }
      }
    }

    /// <summary>
    /// Treats a file as already converted unless its first line ends with "H&gt;" or contains
    /// "10.0", "11.0" or "12.0". An empty file yields a null line, and EndsWith then throws.
    /// </summary>
    private bool AlreadyConverted(IUrl miffy)
    {
      using (StreamReader reader = new StreamReader(FileSystem.OpenFile(miffy)))
      {
        //Well-formedness checking is all well and nice, but stupid windows chars will blow it up
        //in ways both obvious and obscure, so let's just check the header
        string header = reader.ReadLine();
        return (!header.EndsWith("H>") &&
                !header.Contains("10.0") &&
                !header.Contains("11.0") &&
                //Try this one today, so we don't have to have source-controlled 12.0 files
                !header.Contains("12.0"));
      }
    }
  }
}
