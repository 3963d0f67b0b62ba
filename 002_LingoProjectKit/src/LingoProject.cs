namespace TELTATRO.LingoProjectKit {
	#region Namespaces

	#region .NET

	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Xml;
	using System.Xml.Linq;
	using System.Reflection;
	using System.Text.RegularExpressions;
	using System.Windows.Forms;
	using System.Text;
	using System.Collections;

	#endregion .NET

	using TELTATRO.AppKit;
	using TELTATRO.CatapultD2HImportKit;
	using TELTATRO.CatapultProjectKit;
	using TELTATRO.CoreKit;
	using static TELTATRO.CoreKit.FileSystem;
	using TELTATRO.DiffKit;
	using TELTATRO.DitaKit;
	using TELTATRO.FilePackageKit;
	using TELTATRO.FramePluginKit;
	using TELTATRO.InDesignKit;
	using TELTATRO.MifKit;
	using TELTATRO.ReplicatedFileSystemKit;
	using TELTATRO.SqlKit;
	using TELTATRO.SqlServerCompactKit;
	using TELTATRO.SQLiteKit;
	using TELTATRO.LingoMachineTranslationKit;
	using TELTATRO.LingoProjectUserInterfaceKit;
	using TELTATRO.LingoTermbaseKit;
	using TELTATRO.LingoTranslationMemoryInterfaceKit;
	using TELTATRO.TextUtilitiesKit;
	using TELTATRO.XliffKit;
	using TELTATRO.XmlEditorKit;
	using TELTATRO.XmlKit;
	using TELTATRO.XmlConditionsKit;

	#region Enums

	/// <summary>
	/// The types of LingoBundles we can use.
	/// <para>LingoBundle means using a '.liprjzip' file.</para>
	/// <para>XlfBundle means using a '.zip' file.</para>
	/// </summary>
	public enum BundleType {
		/// <summary>
		/// LastBundleType derives the bundle type from the extension of the newest bundle; any
		/// extension other than zip counts as this type.
		/// </summary>
		LingoBundle,
		XlfBundle
	}

	#endregion Enums

	/// <summary>
	/// The base class for any project used in Lingo; subclasses handle specific
	/// source formats such as Flare projects and packages, Doc-To-Help projects,
	/// FrameMaker, DITA and InDesign documents.
	/// </summary>
	public abstract class LingoProject : LingoFile, ILingoProject, IProject {
		#region Public Methods

		/// <summary>
		/// Gets the value of the <paramref name="longname"/> variable
		/// from the variable sets.
		/// </summary>
		/// <param name="longname"></param>
		/// <returns></returns>
		public abstract string GetVariableValue(string longname);

		/// <summary>
		/// Gets the name of the TorbeTra Flare Application with whom to associate
		/// the exported file.
		/// </summary>
		public abstract string ExportApplicationName { get; }

		/// <summary>
		/// Updates the project name if the basis namespace has been
		/// modified.
		/// </summary>
		/// <param name="updatedName">The updated namespace name</param>
		public abstract void RenameBasisProject(string updatedName);

		/// <summary>
		/// Tries to upgrade the project's file version.
		/// </summary>
		/// <returns>False if upgrading failed.</returns>
		public virtual bool TryToUpgradeProjectFile() {
			// The steps run in sequence and each one sets FileFormatVersion, which the next check
			// reads. A version-1 file therefore goes 1→2→3→current in a single call.
			if (FileFormatVersion == 1) {
				UpgradeFrom1To2();
			}

			if (FileFormatVersion == 2) {
				UpgradeFrom2To3();
			}

			// From 3 on, the version jumps straight to CurrentFileFormatVersion; for example, 4
			// becomes 6 with only the cache initialised.
			if (FileFormatVersion >= 3) {
				FileFormatVersion = CurrentFileFormatVersion;
				UpgradeFrom3On(FileFormatVersion);
			}

			// The read-only flag is cleared so the Save below can write the upgraded file.
			if (FileSystem.Shared.IsReadOnly(SourceUrl)) {
				FileSystem.Shared.TrySetReadOnly(SourceUrl, false);
			}

			// Save writes the new version number. Cache then rereads languages, project files and
			// connections from the XML. The method always returns true, so failures surface only
			// as exceptions.
			Save();
			Cache();
			return true;
		}

		private void UpgradeFrom1To2() {
			// Version-1 files without ProjectFile children keep the single source/target pair in
			// the SourceProject and TargetProject root attributes.
			XmlNodeList children = Root.LookupChildren("ProjectFile");
			if (children == null || children.Count == 0) {
				IUrl SourceProject = Root.GetAttributeUrl("SourceProject", BaseUrl, null);
				IUrl TargetProject = Root.GetAttributeUrl("TargetProject", BaseUrl, null);

				ProjectFiles[SourceProject] = TargetProject;

				XmlDocument d = new System.Xml.XmlDocument();
				IUrl xmlUrl = GetXmlFile(SourceProject);
				string sourceLanguage = null;
				if (xmlUrl.DoesFileExist()) {
					d.LoadWithoutDocType(xmlUrl);
					// For a root with prefix "w", the language comes from the first w:lang
					// descendant's w:val, lowercased. Any other XML uses xml:lang on the root.
					if (d.DocumentElement.Prefix == "w") {
						// Word 2007 file
						XmlNode n = d.DocumentElement.LookupDescendantWithAttribute("w:lang", "w:val", null);
						sourceLanguage = n.GetAttributeString("w:val", string.Empty).ToLowerInvariant();
					} else {
						sourceLanguage = d.DocumentElement.GetAttributeString("xml:lang", string.Empty);
					}
				}

				// With no language in the file, the registry default is used, or "en" when that is
				// unset.
				if (string.IsNullOrEmpty(sourceLanguage)) {
					sourceLanguage = Registry.Shared.GetString("DefaultLanguages/SourceLanguage", "en");
				}
				this.SourceLanguage = sourceLanguage;
			}
			FileFormatVersion = 2;
		}

		private void UpgradeFrom2To3() {
			// The cache has to exist before the AddFile and SetTranslationStatus calls in the loop
			// below.
			this.InitProjectCache(CacheUrl);

			// Target files that pass ShouldCache are collected, plus the Data folder when it
			// exists.
			UrlList allFiles = RootRfs.CollectFilesDeepWithEvaluator(TargetFolder, ShouldCache);
			IUrl dataFolder = BaseUrl.AddFolder("Data");
			if (dataFolder.DoesDirectoryExist()) {
				allFiles.AddRange(RootRfs.CollectFilesDeepWithEvaluator(dataFolder, ShouldCache));
			}
			foreach (Url u in allFiles) {
				IUrl sourceUrl = GetSourceUrl(u);
				// Version-2 projects are read with a null target language for both the segment
				// count and the status.
				int segmentCount = DetermineSegmentCount(u, null);
				// Times are stored in UTC.
				DateTime created = sourceUrl.TryGetCreationTime().ToUniversalTime();
				DateTime lastWrite = sourceUrl.TryGetLastWriteTime().ToUniversalTime();
				FilePropertyCache.AddFile(u, segmentCount, created, lastWrite, null, null);
				SetTranslationStatus(u, DetermineTranslationStatus(u, null), null);
			}
			#region Get flatnames
			// get the "flatnames" for the bundled files
			XmlNode bf = Root.LookupChild("BundledFiles");
			if (bf != null) {
				// Only File entries that have both Path and FlattenedUrl are kept; both are
				// resolved against BaseUrl.
				var files = bf.LookupChildren("File").Cast<XmlNode>().Select(n => new { n, path = n.GetAttributeUrl("Path", BaseUrl, null) })
						.Select(file => new { file, flat = file.n.GetAttributeUrl("FlattenedUrl", BaseUrl, null) }).Where(a => a.file.path != null && a.flat != null).Select(a => new { Original = a.file.path, Flat = a.flat });
				foreach (var f in files) {
					FilePropertyCache.SetFlatUrl(f.Original, f.Flat);
				}
			}
			#endregion
			this.FileFormatVersion = 3;
		}

		/// <summary>
		/// Upgrade from a modern version to a more modern version.
		/// </summary>
		/// <param name="formatVersion"></param>
		private void UpgradeFrom3On(int formatVersion) {
			this.InitProjectCache(CacheUrl);
			// there are no (known) differences from 3 on, beyond the file format version change.
			this.FileFormatVersion = formatVersion;
		}

		// Evaluator delegate used for upgrading to LiPrjDB.
		private bool ShouldCache(IUrl u) {
			// Skips names ending in dot-word-dot-xml, for example "page.htm.xml".
			Regex r = new Regex(@"\.\w+\.xml$", RegexOptions.IgnoreCase);
			if (r.IsMatch(u.Name)) {
				return false;
			}
			if (TargetFolder.AddFolder("Project").AddFolder("Users").IsPrefixOf(u)) {
				return false;
			}
			if (BundleTemporaryFolder.IsPrefixOf(u)) {
				return false;
			}
			if (ReportUrl.Equals(u)) {
				return false;
			}
			if (ExportingFolder.IsPrefixOf(u)) {
				return false;
			}
			// Folders return true so the deep collection descends into them; the files inside are
			// still filtered one by one.
			if (u.IsFolderPath) {
				return true;
			}
			// A file "x.xml" is treated as an intermediate and skipped when a file "x" exists
			// beside it.
			if (u.HasExtensionIn("xml") && u.RemoveExtension().DoesFileExist()) {
				return false;
			}
			if (u.IsInternalXliff()) {
				return false;
			}
			return LingoProject.CanCreateFrom(u);
		}

		/// <summary>
		/// Map files count their map entries. Catapult files use the cached segmentCount property,
		/// with non-numeric values read as 0. Anything else counts XLIFF units, and gives 0 when
		/// there is no XLIFF.
		/// </summary>
		private int DetermineSegmentCount(IUrl url, string targetLanguage) {
			if (url.HasExtensionIn(LingoIndexStringMap.ExtensionList)) {
				return IndexMap.Count;
			}
			if (url.HasExtensionIn(LingoConceptStringMap.ExtensionList)) {
				return ConceptMap.Count;
			}

			CatapultFile catFile = GetCatapultFile(url, null);
			if (catFile != null) {
				return Value.GetIntValue(catFile.LookupFileProperty("segmentCount", "0"), 0);
			}

			XliffFile x = GetXliffFile(url, targetLanguage);
			return x != null ? x.Count : 0;
		}

		/// <summary>
		/// A Catapult file without the property reads as "untranslated"; a file with no XLIFF is
		/// Untranslated without looking any further.
		/// </summary>
		private FileTranslationStatus DetermineTranslationStatus(IUrl url, string targetLanguage) {
			CatapultFile catFile = GetCatapultFile(url, null);
			string status;
			if (catFile != null) {
				status = catFile.LookupFileProperty("translationStatus", "untranslated");
			} else {
				XliffFile x = GetXliffFile(url, targetLanguage);
				if (x == null) {
					return FileTranslationStatus.Untranslated;
				}

				status = x.FileTranslationStatus;
			}

			return FileTranslationStatus.StatusWithCode(status);
		}
		#region Virtual Methods

		/// <summary>
		/// Gets the background color for the condition tag from a condition string.
		/// </summary>
		/// <param name="longname">The condition string</param>
		/// <returns>The condition tag color.</returns>
		public virtual Color GetConditionTagBackgroundColor(string longname) {
			return Color.Transparent;
		}

		/// <summary>
		/// The method to determine which conditions are applied to a file if any.
		/// </summary>
		/// <param name="url">The file to search whose conditions should be determined</param>
		/// <returns>The list of tags</returns>
		public virtual StringList TryGetConditionsForFile(IUrl url) {
			return new StringList();
		}

		/// <summary>
		/// Based on a collection of tags passed to it, makes an image that will be displayed to indicate a given file has conditions.
		/// </summary>
		/// <param name="sl">The string list of the tags applied to a file</param>
		/// <returns>An image of shapes representing whatever conditions we're interested in.</returns>
		public virtual Image CreateIndicatorImage(StringList sl) {
			return null;
		}

		#endregion Virtual Methods

		#endregion Public Methods

		#region Fields

		private XmlDocument mReport;
		private Url mReportUrl;

		/// <summary>
		/// The Concept map; lazy-loaded on request.
		/// </summary>
		private LingoConceptStringMap mConceptMap;

		/// <summary>
		/// The Index map; lazy-loaded on request.
		/// </summary>
		private LingoIndexStringMap mIndexMap;

		/// <summary>
		/// The current editor which relay the Action messages to.
		/// </summary>
		protected Editor mCurrentEditor;

		/// <summary>
		/// The list of target languages on this project.
		/// </summary>
		protected StringList mTargetLanguages;

		/// <summary>
		/// The domain that the project is related to. Can be Manufacturing, Legal, etc.
		/// </summary>
		protected string mDomain;

		/// <summary>
		/// The client whom the project relates to.
		/// </summary>
		protected string mClient;

		// For diffing
		private XmlDiffController mXmlDiffController;

		//For Propagate Current URLs
		private PropertyInfo mAutoPropagateCurrent;
		private Editor mMdiEditor;

		private RfsFileSystem mRootRfs;
		private FileSystem.CollectorDelegate mEvaluator;

		private IDictionary<IUrl, IUrl> mProjectFiles;
		private ITranslationMemoryController mProjectTMController;
		private ITermbaseAdminController mProjectTermbaseController;
		private IMTController mProjectMTController;

		private static Dictionary<string, string> mSupportedFileTypes;

		private bool mCanExport;
		private string mStatsLanguage;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates an instance of this class with default parameters.
		/// </summary>
		protected LingoProject() {
			XmlDocument d = new XmlDocument();
			d.InnerXml = "<LingoProject/>";
			Document = d;
			mProjectFiles = new Dictionary<IUrl, IUrl>();
			mProjectTMController = new LingoTranslationMemoryController();
			Bundles = new List<IUrl>();
			CanExport = true;
		}

		#endregion Constructors

		#region Destructors

		/// <summary>
		/// Resets all of this project to its default values.
		/// </summary>
		protected override void Clear() {
			if (FilePropertyCache != null) {
				FilePropertyCache.Dispose();
			}
			if (ProjectTMController != null) {
				ProjectTMController.Dispose();
			}
			base.Clear();
		}

		#endregion Destructors

		#region Public Properties

		/// <summary>
		/// Gets the Concept map for the Project; for keyword/topic matching checks.
		/// </summary>
		public LingoConceptStringMap ConceptMap {
			// The map is loaded on first access. If the map file is absent, an empty map bound to
			// ConceptMapUrl is used instead.
			get {
				if (mConceptMap != null) {
					return mConceptMap;
				}
				mConceptMap = GetConceptMap();
				return mConceptMap;
			}
			internal set {mConceptMap = value;}
		}

		/// <summary>
		/// Gets the Index map for the Project; for keyword/topic matching checks.
		/// </summary>
		public LingoIndexStringMap IndexMap {
			get {
				if (mIndexMap != null) {
					return mIndexMap;
				}
				mIndexMap = GetIndexMap();
				return mIndexMap;
			}
			internal set {mIndexMap = value;}
		}

		/// <summary>
		/// The IndexMap file url.
		/// </summary>
		public IUrl IndexMapUrl {
			[DebuggerStepThrough]
			get { return TargetFolder.AddFileEscaped("Index." + LingoIndexStringMap.Extension); }
		}

		/// <summary>
		/// The ConceptMap file url.
		/// </summary>
		public IUrl ConceptMapUrl {
			[DebuggerStepThrough]
			get { return TargetFolder.AddFileEscaped("Concept." + LingoConceptStringMap.Extension); }
		}

		/// <summary>
		/// Returns true if we should ask to update the topics in this project.
		/// </summary>
		public bool NeedToUpdateTopics {
			get {
				// Both maps are reloaded on every read, replacing the cached instances, so
				// NeedsUpdate reflects the files currently on disk.
				IndexMap = GetIndexMap();
				ConceptMap = GetConceptMap();
				if (IndexMap != null && IndexMap.NeedsUpdate) {
					return true;
				}

				if (ConceptMap != null && ConceptMap.NeedsUpdate) {
					return true;
				}

				return false;
			}
		}

		internal virtual ICollection<IUrl> SourceFilesWithConcepts => new IUrl[] {};

		internal virtual ICollection<IUrl> SourceFilesWithKeywords => new IUrl[] {};

		internal virtual ICollection<IUrl> TargetFilesWithConcepts => new IUrl[] {};

		internal virtual ICollection<IUrl> TargetFilesWithKeywords => new IUrl[] {};

		/// <summary>
		/// Empty by default; project types that have search filter sets override this.
		/// </summary>
		internal virtual IEnumerable<IUrl> TargetSearchFilterSets {
			get { yield break; }
		}

		internal virtual IEnumerable<IUrl> ExcludedFolders {
			get { yield break; }
		}

		/// <summary>
		/// The default file filter of the project.
		/// </summary>
		public virtual string DefaultFilter => TranslationCandidatePatterns + ";" + ImagePatternList;

		/// <summary>
		/// The root folders of the project.
		/// </summary>
		public virtual IEnumerable<IUrl> RootFolders {
			get { yield return TargetFolder; }
		}

		#endregion Public Properties

		#region Virtual Methods

		/// <summary>
		/// Update the TempCache table for Flare files.
		/// </summary>
		/// <param name="obj">The Catapult File or XliffFile.</param>
		public virtual void UpdateIndexCache(object obj) {
		}

		/// <summary>
		/// Update the TempCache table for Flare files.
		/// </summary>
		/// <param name="obj">The Catapult File or XliffFile.</param>
		public virtual void UpdateAlinkCache(object obj) {
		}

		/// <summary>
		/// Loads the correct subnodes from the given string map.
		/// </summary>
		/// <param name="map">The LxSM to load the new keywords into.</param>
		public virtual void LoadIndexMap(LingoStringMap map) {
		}

		/// <summary>
		/// Loads the correct Concept nodes from the given string map.
		/// </summary>
		/// <param name="map">The LxSM to load the new concepts into.</param>
		public virtual void LoadConceptMap(LingoStringMap map) {
		}

		/// <summary>
		/// Load the map file with every index entry in the index file.
		/// </summary>
		/// <param name="map">The LxSM to load the new keywords into.</param>
		/// <param name="entry">The IndexEntry from the Catapult file.</param>
		public void LoadIndexMap(LingoStringMap map, IndexEntry entry) {
			// Key and value are both the term. An entry without a Term still contributes its
			// subentries, and recursion goes as deep as the subentry nesting.
			if (entry.Term != null) {
				map.AddKey(entry.Term, entry.Term);
			}
			foreach (var e in entry.Subentries) {
				LoadIndexMap(map, e);
			}
		}

		/// <summary>
		/// Load the map file with every index value in the index file.
		/// </summary>
		/// <param name="map">The LxSM to load the new concepts into.</param>
		/// <param name="entries">The ConceptEntries list from th Catapult file.</param>
		public void LoadConceptMap(LingoStringMap map, IEnumerable<ConceptEntry> entries) {
			foreach (ConceptEntry ce in entries) {
				// ConceptEntry doesn't contain the Definition, so can't store it. We can always access the definition later.
				map.AddKey(ce.Term, ce.Term);
			}
		}

		internal LingoIndexStringMap GetIndexMap() {
			LingoIndexStringMap map = new LingoIndexStringMap();
			IUrl mapUrl = IndexMapUrl;
			// For a missing file, the empty map keeps SourceUrl pointed at the expected location,
			// so a later save creates the file there.
			if (mapUrl.DoesFileExist()) {
				map.Load(mapUrl);
			} else {
				map.SourceUrl = mapUrl;
			}
			return map;
		}

		internal LingoConceptStringMap GetConceptMap() {
			LingoConceptStringMap map = new LingoConceptStringMap();
			IUrl mapUrl = ConceptMapUrl;
			if (mapUrl.DoesFileExist()) {
				map.Load(mapUrl);
			} else {
				map.SourceUrl = mapUrl;
			}
			return map;
		}

		#endregion Virtual Methods

		#region Public Static Properties

		public static Dictionary<string, string> SupportedFileTypes {
			get {
				// Built once on first use and shared by all instances; the keys serve as dialog
				// filter titles in AddSupportFileTypeFilters.
				if (mSupportedFileTypes == null) {
					mSupportedFileTypes = new Dictionary<string, string>();
					StringList sl = new StringList(';');
					sl.Add(CatapultProject.FlareExtensionList);
					mSupportedFileTypes.Add("Flare Projects", sl.ToString());
					mSupportedFileTypes.Add("Flare Package", CatapultProject.FlarePackageExtensionList);
					mSupportedFileTypes.Add("Doc-To-Help Projects", DocToHelpLingoProject.TranslationCandidateExtensions);
					mSupportedFileTypes.Add("Mimic Files", MimicLingoProject.TranslationCandidateExtensions);
					mSupportedFileTypes.Add("Capture Images", LingoProject.ImageExtensionList);
					mSupportedFileTypes.Add("TorbeTra Contributor Files", "mcdoc");
					mSupportedFileTypes.Add("Microsoft Word Documents", LingoProject.WordDocumentExtensionList);
					mSupportedFileTypes.Add("Microsoft PowerPoint Documents", LingoProject.PowerPointExtensionList);
					mSupportedFileTypes.Add("Microsoft Excel Documents", LingoProject.ExcelExtensionList);
					mSupportedFileTypes.Add("HTML Documents", "htm;html");
					mSupportedFileTypes.Add("Adobe FrameMaker Documents", FrameLingoProject.TranslationCandidateExtensions);
					mSupportedFileTypes.Add("Adobe InDesign Documents", InDesignLingoProject.InDesignExtensionList);
					mSupportedFileTypes.Add("XLIFF Files", XliffFile.ExtensionList);
					mSupportedFileTypes.Add("Text Files", "txt;strings");
					mSupportedFileTypes.Add("Microsoft .NET Resource Files", "resx");
					mSupportedFileTypes.Add("Rich Text Files", "rtf");
					mSupportedFileTypes.Add("DITA Files", DitaLingoProject.TranslationCandidateExtensions);
					mSupportedFileTypes.Add("XML Files", "xml");
					mSupportedFileTypes.Add("Wordfast Files", "txml");
					mSupportedFileTypes.Add("Trados Tag Files", "ttx");
					mSupportedFileTypes.Add("SDL Xliff Files", "sdlxliff");
					mSupportedFileTypes.Add("Java Properties Files", "properties");
					mSupportedFileTypes.Add("SQL Files", "sql");
					mSupportedFileTypes.Add("Lingo bundles", "zip");
				}
				return mSupportedFileTypes;
			}
		}

		#endregion Public Static Properties

		#region Public Properties

		#region Temporary Properties

		/// <summary>
		/// Determines whether not the file format version is older than the most recent.
		/// </summary>
		public bool NeedsFormatUpdate => FileFormatVersion < LingoProject.CurrentFileFormatVersion;

		/// <summary>
		/// The Application ID used in packaging for Flare projects. This corresponds
		/// to the appropriate Flare section entry.
		/// </summary>
		public virtual string ExportApplicationID {
			get {
				// The application name is lowercased before it goes into the fixed ID format.
				return string.Format("b3-is-torbetra-{0}", ExportApplicationName.ToLowerInvariant());
			}
		}

		public virtual bool RequiresFolderOnExport => true;

		/// <summary>
		/// The current editor which we test user actions against.
		/// </summary>
		public Editor CurrentEditor {
			get { return mCurrentEditor; }
			set { mCurrentEditor = value; }
		}

		public RfsFileSystem RootRfs {
			get {
				return mRootRfs;
			}
		}

		public virtual bool HasSubfolders {
			get { return false; }
		}

		public virtual bool CanDiff {
			get { return true; }
		}

		/// <summary>
		/// The threshold used to accept fuzzy matches.
		/// This value is taken from the registry.
		/// </summary>
		public int AcceptFuzzyThreshold {
			// The default is 100, so without a registry setting only full matches are accepted.
			get { return Registry.Shared.GetInt("TM/AcceptFuzzyThreshold", 100); }
		}

		/// <summary>
		/// If this passes the check for autopropagate.
		/// </summary>
		public bool AutoPropagateCurrent {
			get {
				// The property is looked up by reflection once and then cached. The editor type
				// must expose a bool AutoPropagateCurrent. While there is no editor, false is
				// returned and nothing is cached.
				if (null == mAutoPropagateCurrent) {
					if (MdiEditor == null)
					{ return false; }
					mAutoPropagateCurrent = MdiEditor.GetType().GetProperty("AutoPropagateCurrent");
				}
				return (bool)mAutoPropagateCurrent.GetValue(mMdiEditor, null);
			}
		}

		/// <summary>
		/// Gets whether this project supports a keyword file.
		/// </summary>
		public virtual bool SupportsKeywords => false;

		/// <summary>
		/// Whether or not the project can be exported to its original format.
		/// </summary>
		public bool CanExport {get {return mCanExport;}
			protected set {mCanExport = value;}
		}

		/// <summary>
		/// Returns whether or not this project type allows a Paste.
		/// </summary>
		public virtual bool SupportsPaste => false;

		/// <summary>
		/// The delegate used to filter out which files are translated.
		/// Currently used to be just the translatable files, but has been added
		/// for other files that we want to show up on properties tabs.
		/// </summary>
		public FileSystem.CollectorDelegate Evaluator {
			get {
				if (mEvaluator != null) {
					return mEvaluator;
				}
				// Defaults to CanTranslate bound to this instance.
				mEvaluator = CanTranslate;
				return mEvaluator;
			}
			set {mEvaluator = value;}
		}

		/// <summary>
		/// The folder used for temporary files such as diffs.
		/// </summary>
		protected internal IUrl TemporaryFolder => BaseUrl.AddFolder("Temporary");

		/// <summary>
		/// The root editor of the current editor.
		/// </summary>
		protected internal Editor MdiEditor {
			get {
				// The root editor of the first CurrentEditor that has one is cached. Later changes
				// to CurrentEditor do not replace it.
				if (mMdiEditor == null) {
					if (CurrentEditor == null) {
						return null;
					}
					if (CurrentEditor.RootEditor == null) {
						return null;
					}
					mMdiEditor = CurrentEditor.RootEditor;
				}
				return mMdiEditor;
			}
		}

		/// <summary>
		/// The database caching the file properties of the project.
		/// </summary>
		protected ProjectPropertyCache FilePropertyCache { get; set; }
		#endregion Temporary Properties
		#region Redirected Public Properties

		/// <summary>
		/// The target languages of the project.
		/// </summary>
		public virtual StringList Languages {
			get {
				// Parsed once from TargetLanguage, then xml:lang, then "en"; for example "de;fr"
				// gives [de, fr].
				if (mTargetLanguages != null) {
					return mTargetLanguages;
				}
				string languages = LookupAttributeString("TargetLanguage", string.Empty);
				if (string.IsNullOrEmpty(languages)) {
					languages = LookupAttributeString("xml:lang", "en");
				}
				mTargetLanguages = new StringList(languages.Split(new char[] { ';' }));
				return mTargetLanguages;
			}
			set {
				// An equal list is a no-op and saves nothing. Otherwise the first language also
				// becomes xml:lang and the project is saved at once.
				if (mTargetLanguages != null && mTargetLanguages.Equals(value)) {
					return;
				}
				mTargetLanguages = value;
				string languages = mTargetLanguages.ToString(';');
				SetAttribute("TargetLanguage", languages);
				SetAttribute("xml:lang", mTargetLanguages[0]);
				Save();
			}
		}

		/// <summary>
		/// The domain that the project is related to.
		/// </summary>
		public virtual string Domain {
			get {
				// An empty value is not treated as cached, so the attribute is reread on every
				// get.
				if (!string.IsNullOrEmpty(mDomain)) {
					return mDomain;
				}
				mDomain = LookupAttributeString("Domain", null);
				return mDomain;
			}
			set {
				// The comparison ignores case. The value is kept lowercased in memory but written
				// to XML as given.
				if (mDomain != null && mDomain.EqualsIgnoreCase(value)) {
					return;
				}
				if (mDomain == null && value == null) {
					return;
				}
				mDomain = value.ToLower();
				SetAttribute("Domain", value);
				Save();
			}
		}

		/// <summary>
		/// The client whom the project relates to.
		/// </summary>
		public virtual string Client {
			get {
				if (!string.IsNullOrEmpty(mClient)) {
					return mClient;
				}
				mClient = LookupAttributeString("Client", null);
				return mClient;
			}
			set {
				if (mClient != null && mClient.EqualsIgnoreCase(value)) {
					return;
				}
				if (mClient == null && value == null) {
					return;
				}
				mClient = value.ToLower();
				SetAttribute("Client", value);
				Save();
			}
		}

		/// <summary>
		/// Whether the project was created from a LingoBundle.
		/// </summary>
		public bool IsLingoBundle { get; private set; }

		public string GatherStatisticsLanguage {
			get {
				// An empty cached value makes every get reread the attribute.
				if (string.IsNullOrEmpty(mStatsLanguage)) {
					mStatsLanguage = LookupAttributeString("GatherStatsLanguage", string.Empty);
				}
				return mStatsLanguage;
			}
			set {
				// Writes when the value changes or was never loaded, so the first set after
				// construction always saves.
				if (value != mStatsLanguage || mStatsLanguage == null) {
					mStatsLanguage = value;
					SetAttribute("GatherStatsLanguage", value);
					Save();
				}
			}
		}
		#endregion
		#endregion properties

		#region XmlDiff
		/// <summary>
		/// The XmlDiffController used for diffing XML files.
		/// </summary>
		internal XmlDiffController XmlDiffController {
			get {
				if (mXmlDiffController == null) {
					// In diffs, whitespace counts and namespaces are ignored.
					mXmlDiffController = new XmlDiffController(TemporaryFolder);
					XmlDiffController.Differ.IgnoreWhitespace = false;
					XmlDiffController.Differ.IgnoreNamespaces = true;
				}
				return mXmlDiffController;
			}
		}
		#endregion

		#region TargetProject

		/// <summary>
		/// Gets or sets the file system target folder.
		/// </summary>
		public virtual IUrl TargetFolder { get; set;}

		/// <summary>
		/// Returns the list of translatable files associated.
		/// </summary>
		public List<IUrl> TranslatableFiles {
			get { return FilePropertyCache.TranslatableFiles; }
		}

		public List<IUrl> SourceTranslatableFiles {
			get { return FilePropertyCache.SourceTranslatableFiles; }
		}
		#endregion TargetProject
		#region SourceProject

		/// <summary>
		/// This is the dictionary mapping Source Project URLs --> Target project URLs.
		/// These can be in a single project (as in the case of a Flare Project) or in
		/// multiple project files (as in the case of a Word document being translated).
		/// </summary>
		public ICollection<IUrl> TargetProjectFiles {
			// These are live views of mProjectFiles. Cache replaces that dictionary, so a view
			// taken earlier stops tracking it.
			get {return mProjectFiles.Values;}
		}

		/// <summary>
		/// Gets all the Source Project URLs in the project.
		/// </summary>
		public ICollection<IUrl> SourceProjectFiles {
			get {return mProjectFiles.Keys;}
		}

		protected IDictionary<IUrl, IUrl> ProjectFiles => mProjectFiles;

		/// <summary>
		/// The ITranslationMemoryController instance This project is associated with.
		/// </summary>
		public ITranslationMemoryController ProjectTMController {
			get {
				return mProjectTMController;
			}
			set {
				mProjectTMController = value;
			}
		}

		/// <summary>
		/// The ITermbaseAdminController instance This project is associated with.
		/// </summary>
		public ITermbaseAdminController ProjectTermbaseController {
			get {
				return mProjectTermbaseController;
			}
			set {
				mProjectTermbaseController = value;
			}
		}

		/// <summary>
		/// The IMTController instance This project is associated with.
		/// </summary>
		public IMTController ProjectMTController {
			get {
				return mProjectMTController;
			}
			set {
				mProjectMTController = value;
			}
		}

		/// <summary>
		/// Gets or sets the file system root folder for source content.
		/// </summary>
		public virtual IUrl SourceFolder { get; protected set;}

		//Logging
		public virtual IUrl LogFolder {
			get { return BaseUrl.AddFolder("Logs"); }
		}

		/// <summary>
		/// The log files of the project.
		/// </summary>
		public UrlList LogFiles => FileSystem.Shared.CollectFiles(LogFolder, Url.ExtensionListToPatternList(LogFile.ExtensionList), FileTreeOperation.OnlyTopFiles);

		/// <summary>
		/// The location of the latest original project, if recorded.
		/// </summary>
		public virtual IUrl LatestOriginalProject {
			get {
				string location = LookupAttributeString("LatestOriginalProject", null);
				if (string.IsNullOrEmpty(location)) {
					return null;
				}
				return ResolveUrl(location);
			}
		}

		/// <summary>
		/// The location of the original project.
		/// </summary>
		public virtual IUrl OriginalProject => FilePropertyCache.OriginalProjectLocation;
		#endregion SourceProject
		#region Bundle Properties
		/// <summary>
		/// If this Project can create a LingoBundle from it.
		/// </summary>
		public virtual bool CanBundle => true;

		/// <summary>
		/// If this project can create a merged file from this project.
		/// </summary>
		public virtual bool CanMerge {
			get {
				if (!CanBundle) {
					return false;
				}

				// Any bundle allows a merge without consulting the cache. Otherwise the cache is
				// asked while holding a lock on it.
				if (Bundles.Count > 0) {
					return true;
				}

				lock(this.FilePropertyCache) {
					return FilePropertyCache.CanMerge;
				}
			}
		}

		public void SetFlatUrl(IUrl original, IUrl flat) {
			FilePropertyCache.SetFlatUrl(original, flat);
		}

		/// <summary>
		/// The last type of LingoBundle created; defaulted to LingoBundle.
		/// </summary>
		public BundleType LastBundleType {
			get {
				if (Bundles != null && Bundles.Count > 0) {
					// The newest bundle is the last in the list: a zip gives XlfBundle, anything
					// else LingoBundle, and an empty list LingoBundle.
					return Bundles.Last().HasExtensionIn("zip") ? BundleType.XlfBundle : BundleType.LingoBundle;
				}
				return BundleType.LingoBundle;
			}
		}

		#endregion Bundles

		#region ReportFile

		public IUrl ReportUrl {
			get {
				if (mReportUrl != null) {
					return mReportUrl;
				}
				// Computed once; for example "Manual.liprj" gives "ManualReport.html" in BaseUrl,
				// opened as html.
				mReportUrl = BaseUrl.AddFileEscaped(SourceUrl.NameWithoutExtension + "Report").ToExtension("html").ToUrl();
				mReportUrl.OpenAs = "html";
				return mReportUrl;
			}
		}

		/// <summary>
		/// Contains the cache URL.
		/// </summary>
		/// <returns></returns>
		public IUrl CacheUrl => SourceUrl.ToExtension(ProjectPropertyCache.Extension);

		/// <summary>
		/// Returns true if the project has a report file.
		/// </summary>
		public bool HasReport => ReportUrl.DoesFileExist() || Report != null;


		/// <summary>
		/// Global-safe property for the report.
		/// </summary>
		public XmlDocument Report {
			get {
				if (mReport != null) {
					return mReport;
				}

				// Returns null while no report file exists; a file that appears later is loaded on
				// the next get.
				if (!ReportUrl.DoesFileExist()) {
					return null;
				}
				mReport = new XmlDocument();
				if (ReportUrl.DoesFileExist()) {
					mReport.Load(ReportUrl);
				}
				return mReport;
			}
			set {
				// Setting the same instance writes nothing. A document with empty InnerXml is kept
				// in memory but not saved.
				if (mReport == value) {
					return;
				}

				mReport = value;
				if (value != null && !string.IsNullOrEmpty(value.InnerXml)) {
					mReport.SaveAsXhtml(ReportUrl);
				}
			}
		}

		#endregion ReportFile

		/// <summary>
		/// For example "Manual.liprj" gives the folder "ManualFiles".
		/// </summary>
		internal IUrl BundleTemporaryFolder => this.BaseUrl.AddFolder(this.SourceUrl.NameWithoutExtension + "Files");

		/// <summary>
		/// The path to the new (and clean) LingoBundle file.
		/// </summary>
		public IUrl NewLingoBundleUrl {
			get {
				// This getter has a side effect. It reuses the last entry when it has the package
				// extension and no file yet, so repeated reads before an export return one path.
				// Otherwise it appends a new url numbered count + 1; for example, with two bundles
				// it gives "Manual_3.liprjzip".
				if (Bundles.Count > 0 && !Bundles[Bundles.Count - 1].DoesFileExist() && Bundles[Bundles.Count - 1].HasExtensionIn(LingoProject.PackageExtension)) {
					return Bundles[Bundles.Count - 1];
				}
				IUrl bundleFile = ExportingFolder.AddFileEscaped(string.Format("{0}_{1}.{2}", SourceUrl.NameWithoutExtension, Bundles.Count + 1, PackageExtension));
				Bundles.Add(bundleFile);
				return bundleFile;
			}
		}

		/// <summary>
		/// The path to the new zip file.
		/// </summary>
		public IUrl NewBundleUrl {
			get {
				// Same rule as NewLingoBundleUrl, but for zip bundles; both share one numbering
				// sequence.
				if (Bundles.Count > 0 && !Bundles[Bundles.Count - 1].DoesFileExist() && Bundles[Bundles.Count - 1].HasExtensionIn("zip")) {
					return Bundles[Bundles.Count - 1];
				}
				IUrl bundleFile = ExportingFolder.AddFileEscaped(string.Format("{0}_{1}.{2}", SourceUrl.NameWithoutExtension, Bundles.Count + 1, "zip"));
				Bundles.Add(bundleFile);
				return bundleFile;
			}
		}

		public IUrl ExportingFolder {
			get {
				return this.BaseUrl.AddFolder("Exporting");
			}
		}

		protected IList<IUrl> Bundles { get; private set;}

		#region cache

		public void RefreshProjectCache() {
			// More than one target language selects the multilingual cache class. Both classes
			// reopen the same database file.
			if (mTargetLanguages.Count > 1) {
				FilePropertyCache = new MultiLingualProjectPropertyCache(FilePropertyCache.SourceUrl, SourceLanguage, mTargetLanguages);
				return;
			}
			FilePropertyCache = new ProjectPropertyCache(FilePropertyCache.SourceUrl, SourceLanguage, mTargetLanguages);
		}

		/// <summary>
		/// Reads the member variables of the project from XML.
		/// </summary>
		protected override void Cache() {
			SourceLanguage = LookupAttributeString("SourceLanguage", "en");
			string languages = LookupAttributeString("TargetLanguage", string.Empty);
			if (string.IsNullOrEmpty(languages)) {
				languages = LookupAttributeString("xml:lang", "en");
			}
			mTargetLanguages = new StringList(languages.Split(new char[] { ';' }));
			// Child elements are read only when present; an empty root keeps the controllers
			// created in the constructor.
			if (Root.HasChildNodes) {
				mProjectFiles = LoadProjectFiles();
				mProjectTMController = LoadProjectTMController();
				mProjectMTController = LoadProjectMTController();
				mProjectTermbaseController = LoadProjectTermController();
				XmlNode bundleNode = Root.LookupChild("LingoBundle");
				if (bundleNode != null) {
					IsLingoBundle = bundleNode.GetAttributeBool("isLingoBundle", false);
				}
				// The loaders set SavedException when connections were dropped. Saving here
				// removes those connections from the file.
				if (SavedException != null) {
					Save();
				}
			}
		}

		/// <summary>
		/// Changes the language pair of a single target language project.
		/// </summary>
		/// <param name="source">The new source language.</param>
		/// <param name="target">The new target language.</param>
		/// <param name="exec">The context reporting progress.</param>
		public void UpdateProjectLanguagePair(string source, string target, ExecContext exec) {
			// Only single-target projects are changed; for any other project this does nothing.
			if (mTargetLanguages.Count == 1) {
				SourceLanguage = source;
				mTargetLanguages[0] = target;
				int index = 0;
				foreach (IUrl file in TranslatableFiles) {
					exec.SetProgress(index++, TranslatableFiles.Count);
					XliffFile xliff = XliffFile.GetXliff(file, mTargetLanguages[0]);
					if (xliff != null) {
						xliff.UpdateLanguagePair(source, target);
						xliff.Save();
					}
				}
				Save();
			}
		}

		/// <summary>
		/// Adds and removes target languages so that the project matches the given list.
		/// </summary>
		/// <param name="target">The new list of target languages.</param>
		/// <param name="exec">The context reporting progress.</param>
		public void AddRemoveLanguagePairs(StringList target, ExecContext exec) {
			// The clone keeps the old order for the copies below. Except is deferred but holds the
			// old list object, so reassigning the field later does not change these sets.
			StringList oldLanguages = mTargetLanguages.Clone();
			IEnumerable<string> addedLanguages = target.Except(mTargetLanguages);
			IEnumerable<string> removedLanguages = mTargetLanguages.Except(target);
			FilePropertyCache.GetTranslatableFiles();
			FileSystem.Shared.CollectFiles(TargetFolder, "*.xlf", FileTreeOperation.Recursive);

			// Remember the file metadata of every current language.
			Dictionary<string, Dictionary<IUrl, LingoFileMetadata>> metadata = new Dictionary<string, Dictionary<IUrl, LingoFileMetadata>>();
			// Metadata is snapshotted per old language before xliff files move and the cache is
			// rebuilt.
			foreach (string language in oldLanguages) {
				metadata[language] = new Dictionary<IUrl, LingoFileMetadata>(FilePropertyCache.GetLingoFileMetaData(language));
			}

			// allRemoved is 1 when every current language goes. For example, [de] → [fr] gives 1,
			// and one added language is not more than 1, so the project stays monolingual: a swap,
			// not a split.
			int allRemoved = removedLanguages.Count() != mTargetLanguages.Count ? 0 : 1;
			if (mTargetLanguages.Count == 1 && addedLanguages.Count() > allRemoved) {
				// Becoming multilingual: give the existing xliff files a language suffix.
				FilePropertyCache.MakeMultiLingual();
				foreach (IUrl file in TranslatableFiles) {
					// The unsuffixed xliff gets the old language as suffix; for example "a.htm"
					// becomes "a_de.htm.xlf". Xlf sources receive no second xlf extension.
					IUrl xliffUrl = XliffFile.GetXliffUrl(file, string.Empty, true);
					IUrl languageUrl = xliffUrl.ToFolder().AddFile(file.GetFileName() + "_" + mTargetLanguages[0], file.Extension);
					if (!file.HasExtensionIn("xlf")) {
						languageUrl = languageUrl.AddExtension(XliffFile.Extension);
					}
					FileSystem.Shared.TryMoveFile(xliffUrl, languageUrl);
				}
			} else if (mTargetLanguages.Count > 1 && mTargetLanguages.Count - removedLanguages.Count() == 1 && addedLanguages.Count() == 0) {
				// Becoming monolingual: remove the language suffix of the remaining xliff files.
				foreach (IUrl file in TranslatableFiles) {
					// Runs only when exactly one language remains and none is added. That
					// language's suffixed file moves back to the unsuffixed name, since target[0]
					// is the survivor.
					IUrl xliffUrl = XliffFile.GetXliffUrl(file, string.Empty, true);
					IUrl languageUrl = xliffUrl.ToFolder().AddFile(file.GetFileName() + "_" + target[0], file.Extension);
					if (!file.HasExtensionIn("xlf")) {
						languageUrl = languageUrl.AddExtension(XliffFile.Extension);
					}
					FileSystem.Shared.TryMoveFile(languageUrl, xliffUrl);
				}
			}

			mTargetLanguages = target;
			exec.SetProgress(0, TranslatableFiles.Count);
			foreach (string language in addedLanguages) {
				// Distinct keeps one copy per file even if the cache lists it twice.
				foreach (IUrl file in TranslatableFiles.Distinct()) {
					exec.IncProgress(1);
					// New languages are seeded from the first old language's xliff; files without
					// one are skipped.
					XliffFile original = XliffFile.GetXliff(file, oldLanguages[0]);
					if (original == null) {
						continue;
					}
					// A suffix is used unless a single new language replaces all the old ones.
					bool useLanguageSuffix = (allRemoved == 1 && addedLanguages.Count() > 1) || allRemoved == 0;
					IUrl copyUrl = XliffFile.GetXliffUrl(file, useLanguageSuffix ? language : string.Empty, false);
					// An existing copy is not overwritten, but its targets are still cleared
					// below.
					if (!copyUrl.DoesExist()) {
						FileSystem.Shared.Copy(original.SourceUrl, copyUrl);
					}
					// Start the new language with empty targets.
					XliffFile copy = XliffFile.GetXliff(file, language);
					copy.UpdateLanguagePair(SourceLanguage, language);
					foreach (XliffKit.TranslationUnit unit in copy.TranslationUnits) {
						foreach (Segment segment in unit.Target) {
							segment.TokenizedString = TokenizedString.Empty;
							segment.Status = default(SegmentStatus);
							segment.MatchPercent = 0;
							segment.Comment = string.Empty;
						}
					}
					copy.Save();
				}
			}

			UrlList images = FileSystem.Shared.CollectFiles(TargetFolder, ImageExtensionList, FileTreeOperation.Recursive);
			foreach (string language in removedLanguages) {
				foreach (IUrl image in images) {
					FileSystem.Shared.TryDeleteFile(image.GetLanguageUrl(language));
				}
				foreach (IUrl file in TranslatableFiles) {
					FileSystem.Shared.TryDeleteFile(XliffFile.GetXliffUrl(file, language, false));
				}
			}

			// The cache is rebuilt for the new list and the snapshot replayed. A language without
			// a snapshot takes the first stored one, but gets no translation status.
			RefreshProjectCache();
			try {
				FilePropertyCache.Connect();
				FilePropertyCache.BeginTransaction();
				foreach (string language in target) {
					Dictionary<IUrl, LingoFileMetadata> files = metadata.ContainsKey(language) ? metadata[language] : metadata.First().Value;
					foreach (KeyValuePair<IUrl, LingoFileMetadata> pair in files) {
						FilePropertyCache.AddFile(pair.Key, pair.Value.SegmentCount, pair.Value.Created, pair.Value.LastUpdated, pair.Value.FileTags, language);
						if (!addedLanguages.Contains(language)) {
							FilePropertyCache.SetTranslationStatus(pair.Key, pair.Value.TranslationStatus, language);
						}
					}
				}
				FilePropertyCache.CommitTransaction();
				Save();
			} finally {
				// Runs even on failure; in that case the transaction is not committed and the
				// project is not saved.
				FilePropertyCache.Close();
			}
		}

		#endregion cache
		#region TranslationStatus

		/// <summary>
		/// Returns the standard translation statuses that can be applied to any file.
		/// </summary>
		public static IList<FileTranslationStatus> TranslationStatuses => ProjectPropertyCache.TranslationStatuses;

		public IEnumerable<IUrl> RecentlyCompleted => FilePropertyCache.RecentlyCompletedFiles;

		public IEnumerable<IUrl> AllCompleted => FilePropertyCache.AllCompletedFiles;

		public IEnumerable<string> UsedTagSets => FilePropertyCache.UsedTagSets;

		#region TM and Term

		/// <summary>
		/// Retreive this type of Lingo project's rules on what files map to
		/// which target files.
		/// </summary>
		/// <param name="sourceFile">Source file to get the translation for</param>
		/// <returns>The url to the target translation file</returns>
		public virtual IUrl GetTargetUrl(IUrl sourceFile) {
			// Bundle temp files, target files and the map files map to themselves. Anything else
			// gets its source prefix swapped for the target prefix, keeping Tag and OpenAs.
			if (BundleTemporaryFolder.IsPrefixOf(sourceFile)) {
				return sourceFile;
			}

			if (this.TargetFolder.IsPrefixOf(sourceFile)) {
				return sourceFile;
			}

			// map features (not to be translated)
			if (this.ConceptMapUrl.Equals(sourceFile)) {
				return sourceFile;
			}
			if (this.IndexMapUrl.Equals(sourceFile)) {
				return sourceFile;
			}

			Url url = (Url)sourceFile.ToReplacedPrefix(SourceFolder, TargetFolder);
			url.Tag = sourceFile.Tag;
			url.OpenAs = sourceFile.OpenAs;
			return url;
		}

		/// <summary>
		/// Retreive this type of Lingo project's rules on what files map to
		/// which target files.
		/// </summary>
		/// <param name="url">Target file to produce a translation from</param>
		/// <returns>The url to the source translation file</returns>
		public virtual IUrl GetSourceUrl(IUrl url) {
			if (BundleTemporaryFolder.IsPrefixOf(url)) {
				return url;
			}

			// map features (not to be translated)
			if (this.ConceptMapUrl.Equals(url)) {
				return url;
			}
			if (this.IndexMapUrl.Equals(url)) {
				return url;
			}

			// Urls already under the source folder are returned unchanged; others get the target
			// prefix swapped for the source prefix.
			if (SourceFolder.IsPrefixOf(url)) {
				return url;
			}

			return url.ToReplacedPrefix(TargetFolder, SourceFolder);
		}
		#endregion TranslationStatus

		#region Files
		// Gets the prevoius source file that isn't deleted.
		public IUrl GetLatestSourceUrl(IUrl url) {
			IUrl latestSourceRoot = LatestOriginalProject;
			IUrl latestDir = latestSourceRoot.ToFolder();
			// The path relative to BaseUrl is rebased onto the folder of LatestOriginalProject.
			IUrl latestSrcPath = url.ToRelative(BaseUrl).ToAbsolute(latestDir);
			return latestSrcPath;
		}
		#endregion
		#endregion TargetProject

		#region SavingFile

		/// <summary>
		/// Saves the project back to its project file location.
		/// </summary>
		public override void Save() {
			// Uncache runs first so the XML holds the in-memory state before it is written.
			Uncache();
			XmlDocumentWrapper.Save(Document, SourceUrl);
		}

		/// <summary>
		/// Saves the project back to the provided file location.
		/// </summary>
		/// <param name="file">Location on disk to which to write</param>
		public void SaveAs(IUrl file) {
			// Later Save calls write to the new location.
			SourceUrl = file;
			Uncache();
			XmlDocumentWrapper.Save(Document, file);
		}

		/// <summary>
		/// Saves all the member variables of the file to XML.
		/// </summary>
		protected override void Uncache() {
			// These elements are rebuilt on every save, so the in-memory controllers are the only
			// source for them.
			Root.RemoveChildren("ProjectFile");
			Root.RemoveChildren("TMConnection");
			Root.RemoveChildren("TermConnection");
			Root.RemoveChildren("MTConnection");
			if (ProjectFiles != null) {
				foreach (KeyValuePair<IUrl, IUrl> p in ProjectFiles) {
					XmlNode pf = Root.AddChild("ProjectFile");
					pf.SetAttribute("Source", BaseUrl, p.Key);
					pf.SetAttribute("Target", BaseUrl, p.Value);
				}
			}

			if (ProjectTMController != null) {
				foreach (ITranslationMemoryConnection connection in ProjectTMController.TMConnections) {
					TranslationMemoryConnection tmc = connection as TranslationMemoryConnection;
					XmlNode tmcNode = Root.AddChild("TMConnection");
					// Set TM Connections to Reference .db's in current project
					if (tmc.ConnectionUrl.HasExtensionIn("db")) {
						tmcNode.SetAttribute("Connection", LingoTranslationMemoryController.TMLocation, tmc.ConnectionUrl);
					} else {
						tmcNode.SetAttributeString("Connection", StringCipher.Encrypt(tmc.ConnectionUrl.ToString(), mLingoProjectPass));
					}
					tmcNode.SetAttribute("ReadOnly", tmc.IsReadOnly);
					tmcNode.SetAttribute("Type", tmc.ConnectionUrl.HasExtensionIn("db") ? "StandAlone" : "Server");
					// Rank is written only when positive; the loaders read a missing Rank as null.
					if (tmc.Rank > 0) {
						tmcNode.SetAttribute("Rank", tmc.Rank.ToString());
					}
				}
			}

			if (ProjectTermbaseController != null) {
				foreach (ITermbase tb in ProjectTermbaseController.Termbases) {
					// Inactive termbases are left out of the file, so they are gone after the next
					// load.
					if (!tb.IsActive) {
						continue;
					}
					XmlNode termNode = Root.AddChild("TermConnection");
					if (tb.Local) {
						termNode.SetAttribute("Connection", tb.SourceUrl);
					} else {
						termNode.SetAttributeString("Connection", StringCipher.Encrypt(tb.SourceUrl.ToString(), mLingoProjectPass));
					}
					termNode.SetAttribute("ReadOnly", !tb.IsWritable);
					termNode.SetAttribute("Type", tb.Local ? "StandAlone" : "Server");
					if (tb.Rank > 0) {
						termNode.SetAttribute("Rank", tb.Rank.ToString());
					}
				}
			}

			if (ProjectMTController != null) {
				foreach (IMTWrapper wrapper in ProjectMTController.Wrappers) {
					XmlNode mtNode = Root.AddChild("MTConnection");
					mtNode.SetAttribute("Provider", wrapper.MTProviderName());
				}
			}

			Root.SetAttribute("SourceLanguage", SourceLanguage);
			Root.SetAttribute("TargetLanguage", Languages.ToString(';'));
			// xml:lang mirrors the first target language.
			Root.SetAttribute("xml:lang", Languages[0]);
			Root.SetAttribute("Domain", Domain);
			Root.SetAttribute("Client", Client);
		}

		#endregion SavingFile

		#region Static Methods

		public static IUrl LocateProjectUrl(IUrl member) {
			UrlList projectFiles = null;
			// Walks up the folders until the url is empty and returns the first project file found
			// at any level, or null.
			while (!member.IsEmpty) {
				projectFiles = FileSystem.Shared.CollectFiles(member, Url.ExtensionListToPatternList(LingoProject.ExtensionList), FileTreeOperation.OnlyTopFiles);
				if (projectFiles.Count > 0) {
					return projectFiles[0];
				}
				member = member.ToFolder();
			}
			return null;
		}

		#endregion Static Methods

		#region InstanceMethods

		#region LoadingFile

		/// <summary>
		/// Loads the given project file into this object's Document member.
		/// </summary>
		/// <param name="url">The project file to load</param>
		public override void Load(IUrl url) {
			base.Load(url);

			SourceFolder = BaseUrl.AddFolder("Source");
			TargetFolder = BaseUrl.AddFolder("Target");

			// A project file from a future version is refused, so that older versions
			// of Lingo don't accidentally truncate essential data (eg, changes to the
			// cached file format / db structure).
			if (FileFormatVersion > CurrentFileFormatVersion) {
				// Newer formats are refused before anything else is touched.
				throw new ApplicationException(string.Format("This project file is from a future version of Lingo and cannot be opened. [{0} > {1}]", FileFormatVersion, CurrentFileFormatVersion));
			}

			if (mRootRfs == null) {
				mRootRfs = RfsFileSystem.Create(url.ToFolder());
			}

			IUrl cacheUrl = url.ToExtension(ProjectPropertyCache.Extension);
			if (FileSystem.Shared.IsReadOnly(cacheUrl)) {
				FileSystem.Shared.TrySetReadOnly(cacheUrl, false);
			}
			// Older versions get their cache from TryToUpgradeProjectFile instead.
			if (FileFormatVersion == CurrentFileFormatVersion) {
				// Upgrading the project cache of older versions is handled separately.
				InitProjectCache(cacheUrl);
			}
			// Bundles are rebuilt from the zip and liprjzip files directly in Exporting, so bundle
			// numbering continues from them.
			if (ExportingFolder != null) {
				Bundles.Clear();
				foreach (var bundle in FileSystem.Shared.CollectFiles(ExportingFolder, "*.zip;*.liprjzip", FileTreeOperation.OnlyTopFiles)) {
					Bundles.Add(bundle);
				}
			}
		}

		#endregion LoadingFile

		#region FileFilter

		/// <summary>
		/// The filter excluding intermediate and system files.
		/// </summary>
		public static string ExcludeFilter => "*.skl;*.xlf;" + BaseExcludeFilter;

		/// <summary>
		/// The folders used by source control systems.
		/// </summary>
		public static string SourceControlFolderFilter => ".svn;.hg;.cvs;.git";

		/// <summary>
		/// The filter excluding system files.
		/// </summary>
		public static string BaseExcludeFilter => "._*;.DS*;*.*scc;*.svn-base*;__MACOSX;*.mclog";

		public static bool SupportsTermbase => true;

		/// <summary>
		/// The extension of a Lingo project file.
		/// </summary>
		public static string Extension => "liprj";

		/// <summary>
		/// The extensions of Lingo project files.
		/// </summary>
		public static string ExtensionList => "liprj";

		/// <summary>
		/// The extensions of packages that can be opened.
		/// </summary>
		public static string OpenPackageExtensionList => "liprjzip;lidoc";

		/// <summary>
		/// The extension of a LingoBundle.
		/// </summary>
		public static string PackageExtension => "liprjzip";

		/// <summary>
		/// The most recent version of the project file format.
		/// </summary>
		public static int CurrentFileFormatVersion => 6;

		/// <summary>
		/// The pattern list that includes all translatable files.
		/// </summary>
		public static string TranslationCandidatePatterns => Url.ExtensionListToPatternList(LingoProject.TranslationCandidateExtensions);

		/// <summary>
		/// All the extensions that can be in a translation candidate file.
		/// </summary>
		public static string TranslationCandidateExtensions => string.Join(";", LingoProject.FlareProjectFileExtensionList, LingoIndexStringMap.ExtensionList, LingoConceptStringMap.ExtensionList, LingoProject.OfficeDocumentExtensionList, MimicLingoProject.TranslationCandidateExtensions, "resx", "xml", "txt", "strings", "rtf", "mcstrings", "txml", "ttx", "sdlxliff", "properties", "sql", FrameLingoProject.TranslationCandidateExtensions, DocToHelpLingoProject.TranslationCandidateExtensions, DitaLingoProject.TranslationCandidateExtensions, XliffFile.ExtensionList);

		/// <summary>
		/// Gets a list of extensions for all project file types in Flare.
		/// </summary>
		public static string FlareProjectFileExtensionList => string.Join(";",
				CatapultTopicFile.ExtensionList,
				CatapultTargetFile.ExtensionList,
				CatapultSnippetFile.ExtensionList,
				CatapultTocFile.ExtensionList,
				CatapultBrowseSequenceFile.ExtensionList,
				CatapultGlossaryFile.ExtensionList,
				CatapultSearchFilterSetFile.ExtensionList,
				CatapultVariableSetFile.ExtensionList,
				CatapultCssFile.ExtensionList,
				CatapultSkinFile.ExtensionList,
				CatapultPageLayoutFile.ExtensionList,
				CatapultIndexLinkFile.ExtensionList,
				CatapultAutoIndexFile.ExtensionList,
				CatapultSynonymFile.ExtensionList,
				CatapultMasterPageFile.ExtensionList);

		/// <summary>
		/// The pattern list that includes all image files.
		/// </summary>
		public static string ImagePatternList => Url.ExtensionListToPatternList(LingoProject.ImageExtensionList);

		/// <summary>
		/// All the extensions in Microsoft Word.
		/// </summary>
		public static string WordDocumentExtensionList => "doc;docx";

		/// <summary>
		/// All the document extensions in Microsoft PowerPoint.
		/// </summary>
		public static string PowerPointExtensionList => "ppt;pptx";

		/// <summary>
		/// All the extensions in Microsoft Excel.
		/// </summary>
		public static string ExcelExtensionList => "xls;xlsx";

		public static string OfficeDocumentExtensionList => string.Join(";", LingoProject.WordDocumentExtensionList, LingoProject.PowerPointExtensionList, LingoProject.ExcelExtensionList);

		/// <summary>
		/// All the image extensions.
		/// </summary>
		public static string ImageExtensionList => "png;bmp;jpg;jpeg;tif;tiff;gif;hdp;wdp";

		/// <summary>
		/// All the extensions of bilingual document types.
		/// </summary>
		public static string BilingualExtensionList => "sdlxliff;txml;ttx";

		/// <summary>
		/// All the extensions of InDesign documents.
		/// </summary>
		public static string InDesignExtensionList => "idml";

		public static string FolderExtension => "liprjf";

		#region stuff that needs to go

		/// <summary>
		/// The file filters associated with creating an import file.
		/// This is used to pair ImportFile and ExportFile, so that the
		/// import --> export functionality knows what file format to present.
		/// </summary>
		/// <param name="filters">The list of dialog items to add the filter to.</param>
		public virtual void LoadFileFilters(DialogItemList filters) {
			DialogItem dia = new DialogItem(TranslationCandidatePatterns + ";" + ImagePatternList, "Translation Candidates");
			filters.Add(dia);
			DialogItem da = new DialogItem("*.*", "All Files (*.*)");
			filters.Add(da);

			DialogItem dit = new DialogItem(CatapultTopicFile.FilePatterns, string.Format("Topic Files ({0})", CatapultTopicFile.FilePatterns));
			filters.Add(dit);

			DialogItem dil = new DialogItem(CatapultPageLayoutFile.FilePatterns, string.Format("Page Layout Files ({0})", CatapultPageLayoutFile.FilePatterns));
			filters.Add(dil);

			DialogItem dis = new DialogItem(CatapultSnippetFile.FilePatterns, string.Format("Snippet Files ({0})", CatapultSnippetFile.FilePatterns));
			filters.Add(dis);

			DialogItem dic = new DialogItem(CatapultCssFile.FilePatterns, string.Format("Stylesheet Files ({0})", CatapultCssFile.FilePatterns));
			filters.Add(dic);

			DialogItem dim = new DialogItem(CatapultMasterPageFile.FilePatterns, string.Format("MasterPage Files ({0})", CatapultMasterPageFile.FilePatterns));
			filters.Add(dim);

			DialogItem di = new DialogItem(ImagePatternList, "Image Files");
			filters.Add(di);
		}

		/// <summary>
		/// Checks whether the target should be checked for the given filter.
		/// </summary>
		/// <param name="filter">The filter type.</param>
		/// <returns>Whether the target should be checked.</returns>
		public virtual bool CheckTarget(string filter) {
			return false;
		}

		/// <summary>
		/// Calculates whether the target file should be displayed for the given filter type.
		/// </summary>
		/// <param name="file">The url to the file.</param>
		/// <param name="filter">The current filter type.</param>
		/// <returns>Whether the file should be displayed.</returns>
		public virtual bool TargetDisplay(IUrl file, string filter) {
			return false;
		}
		#endregion stuff to remove

		/// <summary>
		/// Determines is a file is one of our translatable files and that it
		/// has been cached.
		/// </summary>
		/// <param name="u"></param>
		/// <returns>True iff the file is a translatable and cached file.</returns>
		public bool CanTranslate(IUrl u) {
			#region junk
			// Rejects Thumbs.db, per-user files, dot-word-dot-xml intermediates and .backup
			// copies, matched against the full url string.
			Regex r = new Regex(@"(Thumbs\.db(\.props)?$|Project/Users/|\.\w+\.xml$|\.backup\.(mif|book|fm)$)", RegexOptions.IgnoreCase);
			if (r.IsMatch(u.ToString())) {
				return false;
			}

			if (BundleTemporaryFolder.IsPrefixOf(u)) {
				return false;
			}

			if (ReportUrl.Equals(u)) {
				return false;
			}

			if (ExportingFolder.IsPrefixOf(u)) {
				return false;
			}

			if (u.IsFolderPath) {
				return true;
			}
			#endregion junk
			if (u.HasExtensionIn("xml") && u.RemoveExtension().DoesFileExist()) {
				return false;
			}

			#region map files
			// Map files count only for project types that support keywords.
			if (IndexMapUrl.Equals(u) || ConceptMapUrl.Equals(u)) {
				return SupportsKeywords;
			}
			#endregion map files
			#region office temp file
				// Exclude Office Temp Files
			r = new Regex(@"~\$.*?\.(pptx?|docx?)$", RegexOptions.IgnoreCase);
			// Office lock files, for example "~$report.docx".
			if (r.IsMatch(u.Name)) {
				return false;
			}
			#endregion
			bool canTranslate = CanCreateFrom(u);

			#region Capture images with no text and no callouts
			// Exclude capture files with no text and no callouts
			if (canTranslate) {
				// A cached count of 0 excludes the file unless it is an image. A non-numeric count
				// reads as -1 and keeps it.
				object segmentCount = LookupFileProperty(u, "segmentCount", string.Empty);
				if (segmentCount != null) {
					int count = Value.GetIntValue(segmentCount, -1);
					if (count == 0 && !u.HasExtensionIn(LingoProject.ImageExtensionList)) {
						canTranslate = false;
					}
				}
			}
			#endregion Capture images with no text and no callouts

			return canTranslate;
		}

		public static bool CanCreateFrom(IUrl u) {
			// Internal xliff files are never candidates, whatever their extension.
			if (u.IsInternalXliff()) {
				return false;
			}
			if (u.HasExtensionIn(TranslationCandidateExtensions)) {
				return true;
			}
			if (u.HasExtensionIn("mimov")) {
				return true;
			}
			if (u.HasExtensionIn(LingoProject.ImageExtensionList)) {
				return true;
			}
			if (u.HasExtensionIn(LingoProject.OfficeDocumentExtensionList)) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Set the base information about the source files.
		/// </summary>
		/// <param name="originalFiles">Original file URLs.</param>
		public void SetBasisInformation(IEnumerable<IUrl> originalFiles) {
			FilePropertyCache.SetProjectFiles(originalFiles);
		}

		#region FileProperties

		/// <summary>
		/// Gets the display File Type for the given URL.
		/// </summary>
		/// <param name="url">The url to the file.</param>
		/// <returns>The name of the file type.</returns>
		public string GetFileType(IUrl url) {
			string fileType = FilePropertyCache.GetFileTypeDisplayName(url);
			if (string.IsNullOrEmpty(fileType)) {
				return CatapultProject.GetFileType(url);
			}
			return fileType;
		}

		/// <summary>
		/// Retrieve file properties by name. The name will have been
		/// defined by the project type through IsFileProperty and used in
		/// the property tabs.
		/// </summary>
		/// <param name="file">Target file for the project</param>
		/// <param name="prop">Name of the property to retrieve</param>
		/// <param name="language">The <b>target</b> language the file is translated into</param>
		/// <returns>The value of the property in some undefined type</returns>
		public virtual object LookupFileProperty(IUrl file, string prop, string language) {
			if (prop == "type") {
				return GetFileType(file);
			}
			if (prop == "segmentCount") {
				return this.LookupSegmentCount(file, language);
			}
			if (prop == "title") {
				return FilePropertyCache.GetTitle(file);
			}
			if (prop == "translationStatus") {
				return this.GetTranslationStatus(file, language);
			}
			if (prop == "modified") {
				return FilePropertyCache.LookupLastUpdated(file, language);
			}
			if (prop == "checksum") {
				return LookupChecksum(file);
			}

			if (prop == "fileTags") {
				return GetFileTagsForFile(file);
			}

			if (prop == "path") {
				return file.ToRelative(BaseUrl).ToFileSystemPath();
			}

			if (prop == "diffStatus") {
				return FilePropertyCache.LookupDiffStatus(file);
			}
			return null;
		}

		public string LookupChecksum(IUrl file) {
			return FilePropertyCache.LookupChecksum(file);
		}

		public StringList GetFileTagsForFile(IUrl file) {
			return FilePropertyCache.LookupTags(file);
		}

		public virtual void SetFileTagsForFile(IUrl file, StringList fileTags) {
			this.FilePropertyCache.SetTags(file, fileTags);
		}

		/// <summary>
		/// Set file properties by name. The name will have been
		/// defined by the project type through IsFileProperty and used in
		/// the property tabs.
		/// </summary>
		/// <param name="file">Target file for the project</param>
		/// <param name="prop">Name of the property to retrieve</param>
		/// <param name="value">The new value of the property</param>
		/// <param name="language">The <b>target</b> language the file is translated into</param>
		/// <returns>True iff the prop is editable</returns>
		public virtual bool SetFileProperty(IUrl file, string prop, object value, string language) {
			if (prop == "title") {
				FilePropertyCache.SetTitle(file, value.ToString());
				return true;
			}
			if (prop == "translationStatus") {
				// An unknown code gives null and falls through to the remaining checks, ending in
				// false.
				FileTranslationStatus status = FileTranslationStatus.StatusWithCode(value as string);
				if (status != null) {
					this.SetTranslationStatus(file, status, language);
					return true;
				}
			}
			if (prop == "segmentCount") {
				FilePropertyCache.SetSegmentCount(file, Value.GetIntValue(value, 0), language);
				return true;
			}
			if (prop == "modified") {
				FilePropertyCache.SetLastUpdated(file, Value.GetDateTimeValue(value, DateTime.MinValue), language);
				return true;
			}
			// Accepted without storing anything; tags are stored through SetFileTagsForFile.
			if (prop == "fileTags") {
				return true;
			}
			if (prop == "diffStatus") {
				// A value that cannot be parsed becomes New.
				SetFileDiffStatus(file, Value.GetEnumValue<XmlDiffStatus>(value, XmlDiffStatus.New, true));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Determine whether the property will be shown on which file tabs.
		/// </summary>
		/// <param name="file">Target file for the project</param>
		/// <param name="prop">Name of the property to retrieve</param>
		/// <returns>True iff the property is set to appear</returns>
		public virtual bool IsFileProperty(IUrl file, string prop) {
			switch (prop) {
			case "type":
				return true;
			case "translationStatus":
				return true;
			case "diffStatus":
				return true;
			case "segmentCount":
				return true;
			case "modified":
				return true;
			case "fileTags":
				return true;
			case "path":
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Retrieve inherited file property values by name. The name must have been
		/// defined by the project type to IsFileProperty and used in the property tabs..
		/// </summary>
		/// <param name="file">Target file for the project</param>
		/// <param name="prop">Name of the property to retrieve</param>
		/// <param name="language">The <b>target</b> language the file is translated into</param>
		/// <returns>The value of the property in some undefined type</returns>
		public virtual object LookupInheritedFileProperty(IUrl file, string prop, string language) {
			if (prop == "modified") {
				return FilePropertyCache.LookupLastUpdated(file, language);
			}
			// Files under the source folder report the project's source language.
			if (prop == "xml:lang" && SourceFolder.IsPrefixOf(file)) {
				return SourceLanguage;
			}
			return LookupFileProperty(file, prop, language);
		}

		/// <summary>
		/// A dispatch method that loads property pages into the dialog appropriate
		/// for the type of file and the tabs that would be applicable.
		/// </summary>
		/// <param name="dialog">The dialog to add tabs to</param>
		/// <param name="urls">The urls to show in the properties dialog</param>
		public virtual void SetupPropertiesDialog(PropertiesDialog dialog, UrlList urls) {
			dialog.HelpSystemCSHID = "Properties_Dialog_Generic";
			TranslationPropertiesDialogPage translationPage = new TranslationPropertiesDialogPage();
			translationPage.HelpSystemCSHID = "Properties_Dialog_Generic_Translation_Tab";
			dialog.AddPage(translationPage, "Translation", "Translation");
			// Open the basic file page
			BasicFilePropertyDialogPage basicPage = new BasicFilePropertyDialogPage(false);
			string filter = "(multiple)";
			if (urls.Count == 1) {
				XliffFile xlf = XliffFile.GetXliff(urls[0], Languages[0]);
				if (xlf != null) {
					filter = xlf.Filter;
				}
			}
			// Shows the text after the first underscore; for example "x_html" shows "html".
			// Without an underscore, IndexOf returns -1, +1 gives 0, and the whole string shows.
			basicPage.SetAdditionalTextBox("Filter:", string.IsNullOrEmpty(filter) ? "None" : filter.Substring(filter.IndexOf("_") + 1));
			basicPage.HelpSystemCSHID = "Properties_Dialog_Generic_Basic_Tab";
			dialog.AddPage(basicPage);
		}

		#endregion FileProperties

		#region Status
		/// <summary>
		/// Returns the diff status of the given file.
		/// </summary>
		/// <param name="filename">The url to the file in question.</param>
		/// <returns>The diff for the file.</returns>
		public XmlDiffStatus GetFileDiffStatus(IUrl filename) {
			return FilePropertyCache.LookupDiffStatus(filename);
		}

		/// <summary>
		/// Finds possible updated files from a list of possibles.
		/// </summary>
		/// <param name="updatedProjectLocation">The location of the new source project.</param>
		/// <param name="possiblyUpdatedFiles">The initial list of files to check from.</param>
		/// <returns>A list of newer files, including new files.</returns>
		public virtual IEnumerable<IUrl> GetUpdateCandidates(IUrl updatedProjectLocation, IEnumerable<IUrl> possiblyUpdatedFiles) {
			return this.FilePropertyCache.ComputeUpdatedFiles(updatedProjectLocation, possiblyUpdatedFiles);
		}

		public IEnumerable<IUrl> GetUpdatedFiles() {
			var status = FilePropertyCache.GetUpdatedFiles();
			// A target counts as updated when its source file was written later. The result is
			// unioned with the cache's own list.
			var modified = FileSystem.Shared.CollectFiles(this.TargetFolder, FileTreeOperation.Recursive).Cast<IUrl>().Select(u => new { u, source = this.GetSourceUrl(u) }).Where(a => a.source.TryGetLastWriteTime() > a.u.TryGetLastWriteTime()).Select(a => a.source);
			return status.Union(modified);
		}
		#endregion Status
		/// <summary>
		/// Sets the diff status of the given file.
		/// </summary>
		/// <param name="filename">The url to the file in question.</param>
		/// <param name="status">The status of the diff.</param>
		public virtual void SetFileDiffStatus(IUrl filename, XmlDiffStatus status) {
			FilePropertyCache.SetDiffStatus(filename, status);
		}

		public void ResetDiffs() {
			FilePropertyCache.ResetDiffs();
			if (TemporaryFolder.DoesDirectoryExist()) {
				FileSystem.Shared.DeleteFolder(TemporaryFolder);
			}
		}
		#endregion

		#region FileReadOnly

		/// <summary>
		/// Looks for an Editor containing this file to determine if it has
		/// been modified and is in use.
		/// </summary>
		/// <param name="file">The url to the file.</param>
		/// <returns>The editor instance if found.</returns>
		internal Editor GetOpenEditor(IUrl file) {
			if (MdiEditor == null) {
				return null;
			}
			return MdiEditor.FindContainedEditor(file);
		}

		protected XmlDocument GetActiveDocument(Editor e) {
			if (e == null) {
				return null;
			}

			#region secret managed code
			// Use Reflection to call the Document property
			string assemblyName="TELTATRO.GridViewEditorKit";
			string className="GridViewEditor";
			string propertyName = "Document";
			// The plugin assembly is loaded from the app folder by name; if the file is missing
			// this throws ApplicationException.
			Url pluginFile = new Url(string.Format("app:{0}.dll", assemblyName));
			if (!pluginFile.DoesFileExist()) {
				throw new ApplicationException();
			}
			Assembly assembly = Assembly.LoadFile(pluginFile.ToFileSystemPath());
			Type type = assembly.GetType(string.Format("{0}.{1}", assemblyName, className));
			PropertyInfo pinfo = type.GetProperty(propertyName);
#endregion secret managed code
			MethodInfo getter = pinfo.GetGetMethod();
			return (XmlDocument)getter.Invoke(e, new object[]{});
		}
		#endregion FileReadOnly

		/// <summary>
		/// Gets the translation status of the file for the given language.
		/// </summary>
		/// <param name="file">The file to check.</param>
		/// <param name="language">The target language.</param>
		/// <returns>The translation status of the file.</returns>
		public FileTranslationStatus GetTranslationStatus(IUrl file, string language) {
			return FilePropertyCache.LookupTranslationStatus(file, language);
		}

		public bool SetTranslationStatus(IUrl file, FileTranslationStatus status, string language) {
			this.FilePropertyCache.SetTranslationStatus(file, status, language);
			return true;
		}

		public int LookupSegmentCount(IUrl file, string language) {
			return FilePropertyCache.LookupSegmentCount(file, language);
		}
		#region cacheDatabase

		internal void MarkExported() {
			FilePropertyCache.MarkExported();
		}

		/// <summary>
		/// Connects to the cache database and begins a transaction.
		/// Used for Packaging.</summary>
		public void BeginCacheTransaction() {
			FilePropertyCache.Connect();
			FilePropertyCache.BeginTransaction();
		}

		public void CommitCacheTransaction() {
			FilePropertyCache.CommitTransaction();
			FilePropertyCache.Close();
		}
		#endregion cacheDatabase

		/// <summary>
		/// Gets the value of a variable in the given variable set.
		/// </summary>
		/// <param name="name">The name of the variable.</param>
		/// <param name="set">The name of the variable set.</param>
		/// <returns>The value of the variable, if known.</returns>
		public virtual string GetVariableValue(string name, string set) {
			return null;
		}

		/// <summary>
		/// Gets the url of the file holding the given variable set.
		/// <para>Only sources that keep their variables in files of their own
		/// (Flare projects) know one; the others answer null.</para>
		/// </summary>
		/// <param name="set">The name of the variable set.</param>
		/// <returns>The url of the variable set file, or null.</returns>
		public virtual Url GetVariableSetUrl(string set) {
			return null;
		}

		/// <summary>
		/// Creates the Flare file matching the extension of the given url.
		/// </summary>
		/// <param name="u">The url to the file.</param>
		/// <param name="p">The Flare project the file belongs to.</param>
		/// <returns>The loaded file, or null if the type isn't supported.</returns>
		public static CatapultFile GetCatapultFile(IUrl u, CatapultProject p) {
			CatapultFile catFile;
			// CSS files load through their own Load. The other types are parsed here, and a parse
			// failure returns the empty file object, not null.
			if (u.HasExtensionIn(CatapultCssFile.ExtensionList)) {
				catFile = new CatapultCssFile(p);
				catFile.Load(u);
				return catFile;
			}
			if (u.HasExtensionIn(CatapultPageLayoutFile.ExtensionList)) {
				catFile = new CatapultPageLayoutFile(p);
			} else if (u.HasExtensionIn(CatapultTopicFile.ExtensionList)) {
				catFile = new CatapultTopicFile(p);
			} else if (u.HasExtensionIn(CatapultMasterPageFile.ExtensionList)) {
				catFile = new CatapultMasterPageFile(p);
			} else if (u.HasExtensionIn(CatapultSnippetFile.ExtensionList)) {
				catFile = new CatapultSnippetFile(p);
			} else if (u.RemoveExtension().HasExtensionIn(CatapultPictureFile.ExtensionList)) {
				catFile = new CatapultPictureFile(p);
			} else {
				return null;
			}

			XDocument document;
			try {
				document = new XDocument().Load(u);
			} catch (XmlException) {
				return catFile;
			}
			if (document == null || document.Root == null) {
				return catFile;
			}
			XmlNodeCreator creator = new XmlNodeCreator(document.Root.Name.LocalName) { OuterXml = document.Root.ToString() };
			catFile.LoadNode(creator.Node, u);
			return catFile;
		}

		/// <summary>
		/// Gets the xliff file of the given file; from its open editor if there is one.
		/// </summary>
		/// <param name="file">The url to the file.</param>
		/// <param name="targetLanguage">The target language.</param>
		/// <returns>The xliff file, or null.</returns>
		internal XliffFile GetXliffFile(IUrl file, string targetLanguage) {
			// When an editor is open, its in-memory xliff is read through reflection on an
			// XliffFile property; editors without a readable one give null.
			Editor editor = GetOpenEditor(file);
			if (editor == null) {
				return XliffFile.GetXliff(file, SourceLanguage, targetLanguage, null);
			}
			PropertyInfo property = editor.GetType().GetProperty("XliffFile");
			if (property == null) {
				return null;
			}
			MethodInfo getter = property.GetGetMethod();
			if (getter == null) {
				return null;
			}
			return (XliffFile)getter.Invoke(editor, null);
		}

		/// <summary>
		/// Gets the file patterns of all translatable file types in the project, images excepted.
		/// </summary>
		/// <returns>The semicolon separated pattern list.</returns>
		public virtual string GetFindFilePatterns() {
			// Uses the distinct extensions of non-image files; for example a.htm, b.htm, c.txt
			// give "*.htm;*.txt".
			IEnumerable<string> extensions = FilePropertyCache.GetTranslatableFiles().Where(u => !u.HasExtensionIn(ImageExtensionList)).Select(u => u.Extension).Distinct();
			IEnumerable<string> patterns = extensions.Select(e => string.Format("*.{0}", e));
			StringList list = new StringList(';');
			list.AddRange(patterns);
			return list.ToString();
		}

		/// <summary>
		/// Gets the registry section of this project.
		/// </summary>
		/// <returns>The registry, or null if the project has no location.</returns>
		public virtual Registry GetProjectRegistry() {
			if (SourceUrl == null) {
				return null;
			}
			// The section name depends on SourceUrl.GetHashCode, so a project moved to another
			// location reads a different section.
			return new Registry(Registry.Shared, "Projects/Project" + SourceUrl.GetHashCode());
		}

		/// <summary>
		/// Will AddFile update the db (CM) value or just the segment count.
		/// </summary>
		/// <param name="originalRoot">File system location of the original file</param>
		/// <param name="file">Path to the new file.</param>
		/// <param name="segmentCount">The segment count for the file.</param>
		/// <param name="taglist">List of tags the file should start with.</param>
		/// <param name="language">Language of the target file.</param>
		public void AddFile(IUrl originalRoot, IUrl file, int segmentCount, StringList taglist, string language) {
			AddFile(originalRoot, file, segmentCount, taglist, language, null);
		}

		public void AddFile(IUrl originalRoot, IUrl file, int segmentCount, StringList taglist, string language, LingoProject oldProject) {
			IUrl targetUrl = GetTargetUrl(file);
			// Property files and double-extension xml such as "a.docx.xml" are recorded under the
			// underlying file "a.docx".
			if (targetUrl.HasExtensionIn(FileSystem.PropertyFileExtension) || (targetUrl.HasExtensionIn("xml") && !string.IsNullOrEmpty(targetUrl.RemoveExtension().Extension))) {
				targetUrl = targetUrl.RemoveExtension();
			}
			DateTime creationTime = DateTime.MinValue, lastWriteTime = DateTime.MinValue;
			if (originalRoot != null) {
				// Times come from the matching file under originalRoot, in UTC; they stay MinValue
				// when that file is absent.
				IUrl oldUrl = targetUrl.ToReplacedPrefix(TargetFolder, originalRoot);
				if (oldUrl.DoesFileExist()) {
					creationTime = File.GetCreationTimeUtc(oldUrl.ToFileSystemPath());
					lastWriteTime = File.GetLastWriteTimeUtc(oldUrl.ToFileSystemPath());
				}
			}
			FilePropertyCache.AddFile(targetUrl, segmentCount, creationTime, lastWriteTime, taglist, language, oldProject);
		}

		// Add files to target project, from rfs
		public virtual void AddFiles(IUrl originalRoot, IEnumerable<KeyValuePair<IUrl, int>> files, IDictionary<IUrl, StringList> tags, string language) {
			this.AddFiles(originalRoot, files, tags, language, null);
		}

		public void AddFiles(IUrl originalRoot, IEnumerable<KeyValuePair<IUrl, int>> files, IDictionary<IUrl, StringList> tags, string language, LingoProject oldProject) {
			try {
				FilePropertyCache.Connect();
				FilePropertyCache.BeginTransaction();
				foreach (KeyValuePair<IUrl, int> pair in files) {
					StringList fileTags = null;
					if (tags != null) {
						tags.TryGetValue(pair.Key, out fileTags);
					}
					// Folder projects pass the folder of originalRoot instead of originalRoot
					// itself.
					if(this is FolderLingoProject)
						AddFile(originalRoot.ToFolder(), pair.Key, pair.Value, fileTags, language, oldProject);
					else
						AddFile(originalRoot, pair.Key, pair.Value, fileTags, language, oldProject);
					// Bundle projects also record the source-to-target pair, which the next
					// Uncache writes out.
					if (IsLingoBundle) {
						mProjectFiles[GetSourceUrl(pair.Key)] = GetTargetUrl(pair.Key);
					}
				}
				FilePropertyCache.CommitTransaction();
			} catch (Exception e) {
				ExecContext.LastException = e;
				FilePropertyCache.RollBackTransaction();
			} finally {
				FilePropertyCache.Close();
			}
		}

		/// <summary>
		/// Will remove the file from the project; deleteOriginal decides
		/// whether to delete the original.
		/// </summary>
		/// <param name="deletedFile">The file to remove from the project.</param>
		/// <param name="deleteOriginal">Whether the original should be removed from the file system.</param>
		public virtual void RemoveFile(IUrl deletedFile, bool deleteOriginal) {
			// The pattern "name.*" catches sibling files; for example "a.htm" gives "a.htm.*" for
			// its xliff and skeleton.
			string patterns = string.Format("{0}.*", deletedFile.Name);
			IUrl targetDir = deletedFile.ToFolder();
			IUrl sourceDir = null;
			if (SourceFolder.IsPrefixOf(deletedFile)) {
				// given the source folder, find the target folder
				sourceDir = targetDir.ToReplacedPrefix(SourceFolder, TargetFolder);
			} else if (TargetFolder.IsPrefixOf(deletedFile)) {
				// given the target folder, find the source folder
				sourceDir = targetDir.ToReplacedPrefix(TargetFolder, SourceFolder);
			}

			UrlList xlfUrls = FileSystem.Shared.CollectFiles(targetDir, patterns, FileTreeOperation.Recursive);
			if (sourceDir != null) {
				FileSystem.Shared.CollectFiles(sourceDir, xlfUrls, patterns, FileTreeOperation.Recursive);
			}
			#region multilingual
			xlfUrls.Remove(deletedFile as Url);
			// delete any other language variations
			foreach (Url u in xlfUrls) {
				// Only files directly in the two folders are deleted; matches in subfolders are
				// kept.
				if (u.ToFolder().EqualsPlain(targetDir) || u.ToFolder().EqualsPlain(sourceDir)) {
					FileSystem.Shared.DeleteFile(u, true);
				}
			}
			#endregion multilingual

			if (deleteOriginal) {
				FileSystem.Shared.TryDeleteFile(deletedFile, true);
			}
			FilePropertyCache.RemoveFile(deletedFile);
		}

		public void RemoveFilesFromList(List<IUrl> removedFiles) {
			foreach (IUrl u in removedFiles) {
				this.RemoveFile(u, false);
			}
		}

		/// <summary>
		/// Removes a specific file from the target folder.
		/// This doesn't delete related xlf's and intermediate files.
		/// </summary>
		/// <param name="deletedFile">The file to remove from the project.</param>
		public void RemoveSpecificFile(IUrl deletedFile) {
			IUrl targetDir = deletedFile.ToFolder();
			IUrl sourceDir = null;
			IUrl origFile = null;
			if (SourceFolder.IsPrefixOf(deletedFile)) {
				// given the source folder, find the target folder
				sourceDir = targetDir.ToReplacedPrefix(SourceFolder, TargetFolder);
			} else if (TargetFolder.IsPrefixOf(deletedFile)) {
				// given the target folder, find the source folder
				sourceDir = targetDir.ToReplacedPrefix(TargetFolder, SourceFolder);
			}

			// For skl and xlf, only the target file goes. For anything else, the same-named file
			// in the mirrored folder is deleted too.
			if (deletedFile.HasExtensionIn("skl") || deletedFile.HasExtensionIn("xlf")) {
				//Only remove the target file
			} else {
				string origFileName = deletedFile.GetFileNameAndExtension();
				origFile = sourceDir.AddFile(origFileName);
			}
			if (null != origFile) {
				FileSystem.Shared.TryDeleteFile(origFile, true);
			}
			FileSystem.Shared.TryDeleteFile(deletedFile, true);
			FilePropertyCache.RemoveFile(deletedFile);
		}

		/// <summary>
		/// Removes any file that isn't on the retainedFiles list from the target folder.
		/// This acts to replicate the source folder into the target. But note that the parameter
		/// is the target list, not the source.
		/// </summary>
		/// <param name="retainedFiles">A UrlList of target files to keep.</param>
		/// <returns>A UrlList of files that couldn't be deleted</returns>
		public UrlList RemoveAllFilesExcepting(UrlList retainedFiles) {
			UrlList failedList = new UrlList();
			UrlList targetFiles = FileSystem.Shared.CollectFiles(TargetFolder, FileTreeOperation.Recursive);
			foreach (Url targetFile in targetFiles) {
				IUrl u = targetFile;
				// Compares bare file names after stripping skl/xlf, so "a.htm.xlf" matches a
				// retained "a.htm". Folders are ignored and case matters.
				if (u.HasExtensionIn("skl") ||
					u.HasExtensionIn("xlf")) {
					u = u.RemoveExtension();
				}
				string targetFileName = u.GetFileNameAndExtension();
				#region isNotInRetainedList
				bool isNotInRetainedList = true;
				foreach (IUrl retainedFile in retainedFiles) {
					IUrl url = retainedFile;
					if (url.HasExtensionIn("skl") ||
						url.HasExtensionIn("xlf")) {
						url = url.RemoveExtension();
					}
					string retainedFileName = url.GetFileNameAndExtension();
					if (targetFileName.Equals(retainedFileName)) {
						isNotInRetainedList = false;
					}
				}
				#endregion isNotInRetainedList
				if (isNotInRetainedList) {
					// Files open in an editor are not deleted
					Editor rootEditor = CurrentEditor == null ? null : CurrentEditor.RootEditor;
					Editor editor = rootEditor == null ? null : rootEditor.FindContainedEditor(u);
					if (editor != null) {
						// A file open in an editor is kept. Only the document itself is reported
						// as failed; its skl and xlf are skipped silently.
						if (!targetFile.HasExtensionIn("skl") && !targetFile.HasExtensionIn("xlf")) {
							UserAssistent ua = new UserAssistent();
							ua.ReportWarning1(string.Format("Warning: \"{0}\" is in an open tab and may not be deleted.\nClose this tab and try again.", targetFileName));
							failedList.Add(targetFile);
						}
					} else {
						RemoveSpecificFile(targetFile);
					}
				}
			}
			return failedList;
		}

		/// <summary>
		/// Checks as to whether multiple files are being added
		/// when only one file with that filename can be in the Lingo project
		/// </summary>
		/// <param name="files">A UrlList of target files</param>
		public void CheckForDuplicateFilenameAdd(UrlList files) {
			List<string> checkedAlready = new List<string>();
			foreach (Url u in files) {
				string testSubject = u.GetFileName();
				foreach (Url ut in files) {
					// The comparison is by reference, and each duplicated name is warned about
					// only once.
					if (u != ut) {
						string testAgainst = ut.GetFileName();
						if (testSubject.Equals(testAgainst) && !checkedAlready.Contains(testSubject)) {
							checkedAlready.Add(testSubject);
							UserAssistent dialog = new UserAssistent();
							dialog.ReportWarning1(String.Format("There is more than one file named \"{0}\" in this project.\nIf you are updating the document, please use the Update tool.", testSubject));
						}
					}
				}
			}
		}
		/// <summary>
		/// The way to get the name of a file for the UI as opposed to the underlying filename.
		/// </summary>
		/// <param name="file">URL of the File in quesion</param>
		/// <returns></returns>
		public virtual string GetDisplayName(IUrl file) {
			if (file == null)
			{ return "null"; }
			// Property files are shown under the name of the file they describe.
			if (file.HasExtensionIn(FileSystem.PropertyFileExtension)) {
				return file.NameWithoutExtension;
			}

			return file.Name;
		}
		#region source

		/// <summary>
		/// Collects up all files in a project.
		/// </summary>
		/// <param name="rfs">The Replicated Fil System instance to use.</param>
		/// <returns>The UrlList of files associated with this project</returns>
		public virtual UrlList CollectFiles(RfsFileSystem rfs) {
			return CollectFiles();
		}

		/// <summary>
		/// Collects the list of <b>translation candidates</b> for this project;
		/// this may include images and supporting files as well.
		/// This is very different from CollectSourceFiles/CollectTargetFiles,
		/// which use the filesystem as a complement,
		/// while this one uses the already cached source list to look
		/// for their mapping to their translatable counterparts.  This is
		/// a level of indirection to allow the project subclass to enable/disable
		/// file saving, as in the case of Package projects.
		/// </summary>
		/// <returns>The UrlList of all translatable files associated with this project.</returns>
		public virtual UrlList CollectFiles() {
			UrlList result = new UrlList();
			result.AddRange(FilePropertyCache.GetTranslatableFiles().Cast<Url>());
			return result;
		}

		/// <summary>
		/// Collects up the set of source files associated with this project using its
		/// folder specification(s) and the supplied file system.  The supplied file
		/// system must be able to see the source folder to successfully generate a result.
		/// </summary>
		/// <param name="fs">The FileSystem instance to use.</param>
		/// <returns>The UrlList of source files associated with this project</returns>
		public virtual UrlList CollectSourceFiles(FileSystem fs) {
			// The shared system, or one that already has an evaluator, is used as is. Otherwise
			// the project's Evaluator is applied for this call only.
			if (fs == FileSystem.Shared || fs.Evaluator != null) {
				return fs.CollectFiles(SourceFolder, FileTreeOperation.Recursive);
			} else {
				try {
					fs.Evaluator = Evaluator;
					return fs.CollectFiles(SourceFolder, FileTreeOperation.Recursive);
				} finally {
					fs.Evaluator = null;
				}
			}
		}

		/// <summary>
		/// Collects up the set of source files associated with this project using its
		/// folder specification(s) and a new file system instance.
		/// </summary>
		/// <returns>The UrlList of source files associated with this project</returns>
		public UrlList CollectSourceFiles() {
			return CollectSourceFiles(new FileSystem());
		}

		#endregion source

		public static void AddSupportFileTypeFilters(OpenFileDialog dlg) {
			Dialog.AddFilterAll(dlg);
			foreach (string key in SupportedFileTypes.Keys) {
				Dialog.AddFilterExtensionList(dlg, key, SupportedFileTypes[key]);
			}
			dlg.Multiselect = true;
			dlg.RestoreDirectory = true;
		}

		public static bool IsProjectFile(IUrl u) {
			if (u.HasExtensionIn(CatapultProject.FlareExtensionList)) {
				return true;
			}

			if (u.HasExtensionIn(DocToHelpLingoProject.TranslationCandidateExtensions)) {
				return true;
			}

			if (u.HasExtensionIn(MimicLingoProject.TranslationCandidateExtensions)) {
				return true;
			}

			if (u.HasExtensionIn("book")) {
				return true;
			}

			if (u.DoesFileExist() && u.IsMifBook()) {
				return true;
			}

			if (u.HasExtensionIn(InDesignLingoProject.InDesignExtensionList)) {
				return true;
			}

			if (u.HasExtensionIn("mcapp")) {
				return true;
			}

			if (u.HasExtensionIn(CatapultProject.FlarePackageExtensionList)) {
				return true;
			}

			if (u.HasExtensionIn(LingoProject.PackageExtension)) {
				return true;
			}

			if (u.HasExtensionIn("mcdoc")) {
				return true;
			}

			if (u.HasExtensionIn("ditamap")) {
				return true;
			}

			return false;
		}

		public static IUrl ExtensionsOfFilesAreSupported(IEnumerable<string> files) {
			foreach (string file in files) {
				Url u = new Url(file);
				if (!u.HasExtensionIn(CatapultProject.FlareExtensionList) &&
					!u.HasExtensionIn(CatapultProject.FlarePackageExtensionList) &&
					!u.HasExtensionIn(DocToHelpLingoProject.TranslationCandidateExtensions) &&
					!u.HasExtensionIn(MimicLingoProject.TranslationCandidateExtensions) &&
					!u.HasExtensionIn(LingoProject.ImageExtensionList) &&
					!u.HasExtensionIn(LingoProject.TranslationCandidateExtensions) &&
					!u.HasExtensionIn("mcdoc") &&
					!u.HasExtensionIn(LingoProject.WordDocumentExtensionList) &&
					!u.HasExtensionIn(LingoProject.PowerPointExtensionList) &&
					!u.HasExtensionIn(LingoProject.ExcelExtensionList) &&
					!u.HasExtensionIn(("htm;html")) &&
					!u.HasExtensionIn(FrameLingoProject.TranslationCandidateExtensions) &&
					!u.HasExtensionIn(LingoProject.InDesignExtensionList) &&
					!u.HasExtensionIn(XliffFile.ExtensionList) &&
					!u.HasExtensionIn(("txt;strings")) &&
					!u.HasExtensionIn(("resx")) &&
					!u.HasExtensionIn(DitaLingoProject.TranslationCandidateExtensions) &&
					!u.HasExtensionIn("zip") &&
					!u.HasExtensionIn("mcapp") &&
					!u.HasExtensionIn("txml") &&
					!u.HasExtensionIn("properties") &&
					!u.HasExtensionIn("sql")) {
					return u;
				}
			}
			return null;
		}

		/// <summary>
		/// Creates a LingoProject that is being opened, checking the specific
		/// types that can be created.
		/// </summary>
		/// <param name="url">The url to the file.</param>
		/// <returns>An instance of the LingoProject given.</returns>
		public static LingoProject Create(IUrl url) {
			LingoProject project = null;
			IUrl sourceUrl = url;
			// For a project file, the source comes from the first ProjectFile Source, or a later
			// one whose name starts with "*". Without ProjectFile elements it comes from the root
			// SourceProject.
			bool isProjectXml = url.HasExtensionIn(ExtensionList);
			if (isProjectXml) {
				// Resolve Lingo Project to Source project of Flare Package project or if no LP first to Flare Source.
				// Does not override SourceUrl of Lingo Project.
				XmlDocument d = new XmlDocument();
				d.Load(url);
				XmlNodeList projectFileNodes = d.DocumentElement.LookupChildrenWithAttribute("ProjectFile", "Source", null);
				if (projectFileNodes == null || projectFileNodes.Count == 0) {
					sourceUrl = d.DocumentElement.GetAttributeUrl("SourceProject", url.ToFolder(), null);
				} else {
					foreach (XmlNode projectFileNode in projectFileNodes) {
						IUrl source = projectFileNode.GetAttributeUrl("Source", url.ToFolder(), null);
						if (sourceUrl == url || source.GetFileName().StartsWith("*")) {
							sourceUrl = source;
						}
					}
				}
			}

			// the individual project types
			if (PackageLingoProject.CanCreateFrom(sourceUrl)) {
				// Order decides: the first type that accepts the url wins, so generic candidates
				// fall to QuantizedLingoProject before the InDesign check.
				project = new PackageLingoProject();
			} else if (DocToHelpLingoProject.CanCreateFrom(sourceUrl)) {
				project = new DocToHelpLingoProject();
			} else if (FrameLingoProject.CanCreateFrom(sourceUrl)) {
				project = new FrameLingoProject();
			} else if (DitaLingoProject.CanCreateFrom(sourceUrl)) {
				project = new DitaLingoProject();
			} else if (CatapultLingoProject.CanCreateFrom(sourceUrl)) {
				project = new CatapultLingoProject();
			} else if (MimicLingoProject.CanCreateFrom(sourceUrl)) {
				project = new MimicLingoProject();
			} else if (McappLingoProject.CanCreateFrom(sourceUrl)) {
				project = new McappLingoProject();
			} else if (FolderLingoProject.CanCreateFrom(sourceUrl)) {
				project = new FolderLingoProject();
			} else if (CanCreateFrom(sourceUrl)) {
				project = new QuantizedLingoProject(sourceUrl);
			} else if (InDesignLingoProject.CanCreateFrom(sourceUrl)) {
				project = new InDesignLingoProject();
			}
			// Only project files are loaded. Other urls return an unloaded project, and null when
			// no type matches.
			if (isProjectXml && project != null) {
				project.Load(url);
			}
			return project;
		}

		/// <summary>
		/// User can choose whether a file has been created in the local computer or its server computer.
		///  ##For lazyloading of TM and LSC. Activating IWS##
		/// </summary>
		/// <returns></returns>
		public bool SelectTranslationMemoryProvider() {
			// The dialog appears only when there is no controller; after a choice, each editor's
			// translation cache is reset.
			if (ProjectTMController == null) {
				using (CurrentProviderDialog d = new CurrentProviderDialog(false)) {
					d.ShowDialog();
					mProjectTMController = d.TranslationMemory;
					// clear any lazily associated stuff
					foreach (Editor e in MdiEditor.ContainedEditors) {
						e.ResetTranslationCache();
					}
				}
			}
			return ProjectTMController != null;
		}

		/// <summary>
		/// Gets the URL to the file of a given name; takes extension into account to associate
		/// source filenames (imported) and translatable XML versions (exported).
		/// </summary>
		/// <param name="u">The source filename</param>
		/// <returns>the URL to the translatable XML file</returns>
		protected IUrl GetXmlFile(IUrl u) {
			if (u == null) {
				return null;
			}
			// Images map to their property file and Office documents to "name.ext.xml"; anything
			// else is returned unchanged.
			if (u.HasExtensionIn(LingoProject.ImageExtensionList)) {
				return FileSystem.Shared.GetFilePropertyFile(u);
			}
			if (u.HasExtensionIn(LingoProject.OfficeDocumentExtensionList)) {
				return u.AddExtension("xml");
			}
			return u;
		}

		#endregion Instance Methods

		#region Privates
		/// <summary>
		/// Shared by LingoProjectEncrypt and LingoProjectDecrypt. Changing it makes server
		/// connections in existing project files decrypt to empty.
		/// </summary>
		private static readonly string mLingoProjectPass = "<project-connection-passphrase>";

		private bool RecreateTMAndTermbases => Registry.Shared.GetBool("LingoProject/RecreateTMAndTermbase", true);

		protected void InitProjectCache(IUrl cachedb) {
			// Idempotent: a cache that already exists is kept.
			if (FilePropertyCache != null) {
				return;
			}
			if (cachedb.DoesFileExist()) {
				// Reloading project. Can't assume cache file is empty.
				if (Languages.Count > 1) {
					FilePropertyCache = new MultiLingualProjectPropertyCache(cachedb, SourceLanguage, Languages);
				} else {
					FilePropertyCache = new ProjectPropertyCache(cachedb, SourceLanguage, Languages);
				}
				// An existing cache with files is reused. An existing but empty one stays as
				// constructed, because the template is copied only when no file exists.
				if (FilePropertyCache.FileCount > 0) {
					return;
				}
			}

			Url url = new Url(string.Format("resources:Databases/Template.{0}", ProjectPropertyCache.Extension));
			if (!url.DoesFileExist()) {
				throw new ApplicationException(string.Format("Can't find the property db template at {0}", url));
			}
			if (!cachedb.DoesFileExist()) {
				FileSystem.Shared.CopyFile(url, cachedb);
				if (Languages.Count > 1) {
					FilePropertyCache = new MultiLingualProjectPropertyCache(cachedb, SourceLanguage, Languages);
				} else {
					FilePropertyCache = new ProjectPropertyCache(cachedb, SourceLanguage, Languages);
				}
			}
		}

		/// <summary>
		/// Restores a cache stored in an external (read-only) database for faster loading.
		/// Package importer or updater always sets it
		/// otherwise it assigns defaults.
		/// </summary>
		public void RestoreProjectCache(ExecContext context) {
			// A liprjdb beside the cache is imported table by table into the cache database, which
			// is then reopened.
			if (FilePropertyCache.SourceUrl.RemoveExtension().AddExtension("liprjdb").DoesFileExist()) {
				// read-only external db
				SqlServerCompactDatabaseWrapper extDB = new SqlServerCompactDatabaseWrapper(FilePropertyCache.SourceUrl.RemoveExtension().AddExtension("liprjdb"));
				extDB.Connect();

				List<string> tableNames = new List<string> {"[Bundle]", "[Bundle_File]", "[File]", "[File_Tag]", "[Project]"};
				List<DataTable> tabels = new List<DataTable>();
				using (DbConnection connection = extDB.CreateConnection()) {
					connection.Open();
					for (int i = 0; i < tableNames.Count; i++) {
						DataTable tbl = new DataTable();
						DbCommand dbCommand = extDB.CreateCommand("Select * from " + tableNames[i], connection);
						DbDataAdapter dataAdapter = extDB.CreateAdapter(dbCommand);
						// With this off, filled rows stay in the Added state.
						dataAdapter.AcceptChangesDuringFill = false;
						dataAdapter.Fill(tbl);
						tabels.Add(tbl);
						dbCommand.Dispose();
						dataAdapter.Dispose();
					}
				}
				extDB.Dispose();
				// add into new
				SQLiteDatabaseWrapper cacheDb = new SQLiteDatabaseWrapper(FilePropertyCache.SourceUrl);
				cacheDb.Connect();
				for (int i = 0; i < tableNames.Count; i++) {
					if (tabels[i].TableName == "") {
						// An unnamed table takes its name from the bracketed one; for example
						// "[Bundle_File]" becomes "Bundle_File".
						tabels[i].TableName = tableNames[i].Substring(1, tableNames[i].Length - 2);
					}
					cacheDb.SqlInsert(tabels[i]);
				}
				cacheDb.Dispose();
				// re-load file property cache
				FilePropertyCache = new ProjectPropertyCache(FilePropertyCache.SourceUrl, SourceLanguage, Languages);
				// Update last updated so that prior to change to DateTime type in schema will still work.
				foreach (IUrl f in this.SourceTranslatableFiles) {
					// Last-updated times are rewritten as local time, for the first language only.
					FilePropertyCache.SetLastUpdated(f, FilePropertyCache.LookupLastUpdated(f, Languages[0]).ToLocalTime(), Languages[0]);
				}
			}
		}

		protected virtual IDictionary<IUrl, IUrl> LoadProjectFiles() {
			XmlNodeList projectFiles = Root.LookupChildren("ProjectFile");
			Dictionary<IUrl, IUrl> newDictionary = new Dictionary<IUrl, IUrl>(projectFiles.Count);
			foreach (XmlNode n in projectFiles) {
				IUrl source = n.GetAttributeUrl("Source", BaseUrl, null);

				// A ProjectFile without Source aborts the load.
				if (source == null) {
					throw new ApplicationException(string.Format("Empty Project {0} in Lingo project file {1}", n.ToString(), SourceUrl.ToUIString()));
				}
				// The first entry sets whichever folder is still unset; folders already assigned
				// are kept.
				if (SourceFolder == null) {
					// any 'source' file can be used to determine this.
					SourceFolder = source.ToFolder();
				}

				IUrl target = n.GetAttributeUrl("Target", BaseUrl, null);
				if (TargetFolder == null) {
					// if target folder is already set, don't overwrite it.
					TargetFolder = target.ToFolder();
				}

				newDictionary[source] = target;
			}

			return newDictionary;
		}

		protected virtual ITranslationMemoryController LoadProjectTMController() {
			XmlNodeList tmConnections = Root.LookupChildren("TMConnection");
			LingoTranslationMemoryController newController = new LingoTranslationMemoryController();

			UserAssistent u = new UserAssistent();
			List<string> TMReportString = new List<string>();
			foreach (XmlNode tmConnection in tmConnections) {
				bool readOnly = tmConnection.GetAttributeBool("ReadOnly", false);
				string type = tmConnection.GetAttributeString("Type", "");
				string rank = tmConnection.GetAttributeString("Rank", null);
				// StandAlone paths are relative to the TM location. A file that is missing is
				// first looked for there by name, then recreated if the registry allows; otherwise
				// it is reported and skipped.
				if (type == "StandAlone") {
					IUrl url = tmConnection.GetAttributeUrl("Connection", LingoTranslationMemoryController.TMLocation, null);
					if (!url.DoesExist() && !LingoTranslationMemoryController.TMLocation.AddFile(url.GetFileNameAndExtension()).DoesFileExist()) {
						// re-check databases folder for open or modify date file and if exists retarget, otherwise create initial file.
						if (this.RecreateTMAndTermbases) {
							try {
								url = LingoTranslationMemoryController.TMLocation.AddFile(url.GetFileNameAndExtension());
								CreateProjectTM(url, true);
							} catch {
								TMReportString.Add(url.ToString());
								continue;
							}
						} else {
							TMReportString.Add(url.ToString());
							continue;
						}
					} else if (!url.DoesExist() && LingoTranslationMemoryController.TMLocation.AddFile(url.GetFileNameAndExtension()).DoesFileExist()) {
						url = LingoTranslationMemoryController.TMLocation.AddFile(url.GetFileNameAndExtension());
					} else if (!url.DoesExist()) {
						TMReportString.Add(url.ToString());
						continue;
					}
					#region object initialisation
					newController.TMConnections.Add(new LingoTranslationMemoryConnectionLite(url, readOnly, rank));
					CheckAddTMToList(url);
					#endregion
				} else {
					#region string to url conversion
					bool connected;
					// A server connection is tried with the project passphrase first, then
					// DataProtectionHelper, then as a plain url relative to the current
					// controller's server name.
					IUrl url = new Url(LingoProjectDecrypt(tmConnection.GetAttributeString("Connection", null)));
					if (url.ToString() == "") {
						url = new Url(DataProtectionHelper.Decrypt(tmConnection.GetAttributeString("Connection", null)));
					}
					if (url.ToString() == "") {
						url = tmConnection.GetAttributeUrl("Connection", new Url(mProjectTMController.ServerName), null);
					}
					LingoTranslationMemoryConnection tmc = new LingoTranslationMemoryConnection(url, readOnly, rank);
					connected = tmc.TryConnect(new ExecContext());
					#endregion
					if (!connected) {
						TMReportString.Add(url.ToString());
					} else {
						newController.TMConnections.Add(tmc);
						CheckAddTMToList(url);
					}
				}
			}
			if (TMReportString.Count > 0) {
				// Reported TMs are left out of the controller. Cache then saves, which drops them
				// from the file.
				SavedException = new Exception("The following project TM(s) could not be created or connected to and has been removed: " + string.Join(",", TMReportString.ToArray()));
			}
			return newController;
		}

		private void CheckAddTMToList(IUrl connectionUrl) {
			Registry registry = Registry.SharedTorbeTra;
			StringList list = registry.GetProtectedStringList(GlobalVariables.TranslationMemoryProvidersKey);
			if (!list.ContainsNoCase(connectionUrl.ToString())) {
				// New entries go to the front of the providers list; the duplicate check ignores
				// case.
				list.Insert(0, connectionUrl.ToString());
				registry.SetProtectedList(GlobalVariables.TranslationMemoryProvidersKey, list);
			}
		}

		private void CreateProjectTM(IUrl sourceUrl, bool isLite) {
			using (DatabaseInstaller installer = isLite ? new DatabaseInstallerLite() : new DatabaseInstaller()) {
				installer.ExecContext = this.ExecContext;
				if (isLite) {
					installer.DatabaseName = sourceUrl.ToString();
				} else {
					installer.DatabaseName = sourceUrl.GetFileName();
					installer.ServerName = sourceUrl.GetServerName();
					installer.TrustedAuthentication = true;
				}
				installer.SetupDatabase();
				CheckAddTMToList(installer.ConnectionUrl);
			}
		}

		protected virtual ITermbaseAdminController LoadProjectTermController() {
			XmlNodeList termConnections = Root.LookupChildren("TermConnection");
			TermbaseManager controller = new TermbaseManager();
			UserAssistent u = new UserAssistent();
			List<string> TermbaseReportString = new List<string>();
			foreach (XmlNode termConnection in termConnections) {
				IUrl url;
				bool readOnly = termConnection.GetAttributeBool("ReadOnly", false);
				string type = termConnection.GetAttributeString("Type", "");
				string rank = termConnection.GetAttributeString("Rank", null);
				if (type == "StandAlone") {
					url = termConnection.GetAttributeUrl("Connection", TermbaseManager.LocalDatabaseFolder, null);
					if (!url.DoesExist() && !TermbaseManager.LocalDatabaseFolder.AddFile(url.GetFileNameAndExtension()).DoesFileExist()) {
						// re-check databases folder for open or modify date file and if exists retarget, otherwise create initial file.
						if (this.RecreateTMAndTermbases) {
							try {
								url = TermbaseManager.LocalDatabaseFolder.AddFile(url.GetFileNameAndExtension());
								controller.AddTermbaseWithName(url.ToFileSystemPath());
							} catch {
								// Drops the last termbase, the one just being added.
								controller.Termbases.RemoveAt(controller.Termbases.Count - 1);
								TermbaseReportString.Add(url.ToString());
								continue;
							}
						} else {
							TermbaseReportString.Add(url.ToString());
							continue;
						}
					} else if (!url.DoesExist() && TermbaseManager.LocalDatabaseFolder.AddFile(url.GetFileNameAndExtension()).DoesFileExist()) {
						url = TermbaseManager.LocalDatabaseFolder.AddFile(url.GetFileNameAndExtension());
						if (controller.Termbases.Where(tb => tb.SourceUrl.EqualsPlain(url)).FirstOrDefault() == null) {
							controller.AddTermbaseWithName(url.ToFileSystemPath());
						}
					} else if (!url.DoesExist()) {
						TermbaseReportString.Add(url.ToString());
						continue;
					}
				} else {
					string sDecrypt;
					try {
						// Must be a URL to connect to a DB and shared folders should no longer be used to store local termbase db's
						sDecrypt = LingoProjectDecrypt(termConnection.GetAttributeString("Connection", null));
					} catch {
						TermbaseReportString.Add(string.Format("Unknown TM"));
						continue;
					}
					url = new Url(sDecrypt);
					try {
						// Create server termbase
						if (controller.Termbases.Where(tb => tb.SourceUrl.EqualsPlain(url)).FirstOrDefault() == null) {
							controller.AddServerTermbaseWithName(url);
							// touch the entry count in the termbase so if there is a problem with this URL, it will register as a failure to add
							controller.Termbases[controller.Termbases.Count - 1].ResetData();
							int termCount = controller.Termbases[controller.Termbases.Count - 1].TermCount;
						}
					} catch {
						// if there was an error in the termbase text count, remove it from the list.
						controller.Termbases.RemoveAt(controller.Termbases.Count - 1);
						TermbaseReportString.Add(url.ToString());
						continue;
					}
				}
				CheckAddTermbaseToList(url);
				ITermbase termbase = controller.Termbases.Where(tb => tb.SourceUrl.EqualsPlain(url)).First();
				termbase.IsActive = true;
				termbase.IsWritable = !readOnly;
				int ranking = 0;
				// A missing or non-numeric Rank gives -1.
				if (int.TryParse(rank, out ranking)) {
					termbase.Rank = ranking;
				} else {
					termbase.Rank = -1;
				}
			}
			if (TermbaseReportString.Count > 0) {
				SavedException = new Exception("The following project Termbase(s) could not be created or connected to and has been removed: " + string.Join(",", TermbaseReportString.ToArray()));
			}
			return controller;
		}

		private void CheckAddTermbaseToList(IUrl connectionUrl) {
			Registry registry = Registry.SharedTorbeTra;
			StringList list = registry.GetProtectedStringList(GlobalVariables.TermbaseProvidersKey);
			if (!list.ContainsNoCase(connectionUrl.ToString())) {
				list.Insert(0, connectionUrl.ToString());
				registry.SetProtectedList(GlobalVariables.TermbaseProvidersKey, list);
			}
		}

		/// <summary>
		/// Loads the Machine Translation Controller with the providers found in the project file.
		/// </summary>
		/// <returns>The MTController created.</returns>
		protected virtual IMTController LoadProjectMTController() {
			XmlNodeList mtRequests = Root.LookupChildren("MTConnection");
			IMTController newController;
			if (SourceLanguage != null) {
				newController = new LingoMTController(SourceLanguage);
			} else {
				newController = new LingoMTController("");
			}
			StringList errorList = new StringList(); //Used for an error message

			string provider;
			foreach (XmlNode mtRequest in mtRequests) {
				// Get MT engine
				provider = mtRequest.GetAttributeString("Provider", "");
				// The provider name must match an MTProviders member. Providers that AddWrapper
				// rejects are collected for the message.
				if (!string.IsNullOrEmpty(provider) && !newController.AddWrapper((MTProviders)Enum.Parse(typeof(MTProviders), provider))) {
					errorList.Add(provider);
				}
			}

			if (errorList.Count > 0) {
				SavedException = new Exception("Project MT engines could not be added because of missing connection data: " + string.Join(",", errorList.ToArray()));
			}

			return newController;
		}
		/// <summary>
		/// Decrypts an encrypted XML node value.
		/// </summary>
		/// <param name="encrypted">The string to decrypt</param>
		/// <returns>The decrypted value.</returns>
		public static string LingoProjectDecrypt(string encrypted) {
			// Any failure yields an empty string, which callers treat as the cue to try the next
			// scheme.
			try {
				return StringCipher.Decrypt(encrypted, mLingoProjectPass);
			}catch{
				return string.Empty;
			}
		}

		/// <summary>
		/// Encrypts an XML node value
		/// </summary>
		/// <param name="plain">The string to encrypt</param>
		/// <returns>The encrypted value</returns>
		public static string LingoProjectEncrypt(string plain) {
			return StringCipher.Encrypt(plain, mLingoProjectPass);
		}
		#endregion privates
	}

	#endregion Namespaces
}
