/*
 * Models a translation project built around one main file, and adds a subclass for projects whose
 * main name starts with an asterisk. The constructor picks an export application name from the
 * main file's extension. The keyword index and the concept set are each built lazily, once per
 * object. Each is loaded from a versioned cache file in the temporary folder or, failing that,
 * rebuilt by parsing every source file and saved, and the Update methods then copy them into
 * string maps. Other members map target files back to sources and forward again, and rename the
 * main source and target files together with their companion files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using TELTATRO.CoreKit;
using TELTATRO.FramePluginKit;
using TELTATRO.XmlKit;
using TELTATRO.MifKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.AppKit;
using static TELTATRO.CoreKit.FileSystem;
using TELTATRO.LingoProjectUserInterfaceKit;
// using Category = TELTATRO.LingoProjectKit.LingoSetting.Category; (no kit holds LingoSetting; nothing uses Category)
using TELTATRO.XliffKit;
using TELTATRO.XmlConditionsKit;

namespace TELTATRO.LingoProjectKit
{
	public class QuantizedLingoProject : LingoProject
	{
		/// <summary>
		/// Extension list joined with ';' from the topic HTML, snippet and frame-type candidate
		/// extensions; SupportsKeywords tests collected files against it.
		/// </summary>
		String smKeywordyExtensions = String.Join(";", new String[] { CatapultTopicFile.HtmlExtensionList,
			CatapultSnippetFile.ExtensionList, FrameLingoProject.TranslationCandidateExtensions});

		/// <summary>
		/// Null until ComputeIndex runs; once set it is never rebuilt, so later calls reuse the
		/// first result.
		/// </summary>
		LingoIndexFile mIndexFile;
		/// <summary>
		/// Null until ComputeConcepts runs, then kept for the life of the object in the same way as
		/// the index.
		/// </summary>
		LingoConceptSet mConceptSet;
		String mExportApplicationName;

		/// <summary>
		/// Extensions are tested in order and the first match wins, so a file whose extension sits
		/// in two lists gets the earlier name. Anything unmatched gets the literal that
		/// ExportApplicationID checks for.
		/// </summary>
		internal QuantizedLingoProject(IUrl main)
			: base()
		{
			Evaluator = new CollectorDelegate(ShouldShowInFileList);

			if (main.HasExtensionIn(QuantizedLingoProject.ImageExtensionList))
				mExportApplicationName = "Capture";
			else if (main.HasExtensionIn("mimov"))
				mExportApplicationName = "Mimic";
			else if (main.HasExtensionIn(QuantizedLingoProject.WordDocumentExtensionList))
				mExportApplicationName = "Word";
			else if (main.HasExtensionIn( QuantizedLingoProject.PowerPointExtensionList))
				mExportApplicationName = "PowerPoint";
			else if (main.HasExtensionIn( QuantizedLingoProject.ExcelExtensionList))
				mExportApplicationName = "Excel";
			else if (main.HasExtensionIn("mcdraw"))
				mExportApplicationName = "Draw";
			else if (main.HasExtensionIn( FrameLingoProject.TranslationCandidateExtensions))
				mExportApplicationName = "FrameMaker";
			else if (main.HasExtensionIn("txml"))
				mExportApplicationName = "WordFast";
			else if (main.HasExtensionIn("ttx; sdlxliff"))
				mExportApplicationName = "SDL Trados";
			else
				mExportApplicationName = "default application";
		}

		Boolean ShouldShowInFileList(IUrl u)
		{
			return CanTranslate(u);
		}

		public override string GetVariableValue(string longname)
		{
			return null;
		}

		public override Url GetVariableSetUrl(string set)
		{
			return null;
		}

		/// <summary>
		/// Builds the concept set on first access; the keys are only files that had at least one
		/// concept, since AddConceptEntries records no others.
		/// </summary>
		internal override ICollection<IUrl> SourceFilesWithConcepts
		{
			get
			{
				if (mConceptSet == null)
					ComputeConcepts();
				return mConceptSet == null ? new List<IUrl>() : mConceptSet.FilesWithConcepts.Keys;
			}
		}

		/// <summary>
		/// Same lazy pattern as concepts: only files with at least one keyword appear as keys.
		/// </summary>
		internal override ICollection<IUrl> SourceFilesWithKeywords
		{
			get
			{
				if (mIndexFile == null)
					ComputeIndex();
				return mIndexFile == null ? new List<IUrl>() : mIndexFile.FilesWithKeywords.Keys;
			}
		}

		internal override ICollection<IUrl> TargetFilesWithConcepts
		{
			get { throw new NotImplementedException(); }
		}

		internal override ICollection<IUrl> TargetFilesWithKeywords
		{
			get { throw new NotImplementedException(); }
		}

		/// <summary>
		/// Runs CollectFiles on every access and is true once any collected file has an extension
		/// in the keyword list.
		/// </summary>
		public override bool SupportsKeywords
		{
			get
			{
				return CollectFiles().Where(u => u.HasExtensionIn(smKeywordyExtensions)).FirstOrDefault() != null;
			}
		}

		/// <summary>
		/// ComputeIndex does nothing when the index already exists, so this copies the in-memory
		/// index into the map and saves it; obj is not read.
		/// </summary>
		public override void UpdateIndexCache(object obj)
		{
			ComputeIndex();
			LingoStringMap map = IndexMap;
			LoadIndexMap(map);
			map.Save();
		}

		public override void UpdateAlinkCache(object obj)
		{
			ComputeConcepts();
			LoadConceptMap(ConceptMap);
			ConceptMap.Save();
		}

		/// <summary>
		/// Leaves the map untouched until the index has been computed, so callers must go through
		/// ComputeIndex first.
		/// </summary>
		public override void LoadIndexMap(LingoStringMap map)
		{
			if (mIndexFile == null)
				return;
			LoadIndexMap(map, mIndexFile.RootEntry);
		}

		public override void LoadConceptMap(LingoStringMap map)
		{
			if (mConceptSet == null)
				return;
			LoadConceptMap(map, mConceptSet.Entries);
		}

		/// <summary>
		/// The cache name carries the global index format version, so version 3 gives "Index
		/// v.3.lingoindex" and a version change leaves old cache files unread.
		/// </summary>
		void ComputeIndex()
		{
			if (mIndexFile != null)
				return;

			// Need to initialize this before any late additions so that the 
			// link sorter is already set when we update the index from our project files.
			mIndexFile = new LingoIndexFile(this);

			Dictionary<IUrl, IUrl> sourceMap = new Dictionary<IUrl, IUrl>();
			var version = CatapultGlobalIndexFile.FileFormatVersion;
			var filename = String.Format("Index v.{0}.lingoindex", version);
			IUrl indexUrl = TemporaryFolder.AddFileEscaped(filename);
			if (indexUrl.DoesFileExist() && mIndexFile.TryLoad(indexUrl))
			{
				// the index is read from its file; a file that fails to load is made anew
			}
			else
			{
				// Rebuild path: point the index at the cache file, walk every source file, then
				// record the source list and a map of each URL to itself.
				mIndexFile.SourceUrl = indexUrl;
				UrlList indexUrls = CollectSourceFiles();

				foreach (Url u in indexUrls)
				{
					sourceMap[u] = u;
					AddIndexEntries(u);
				}

				mIndexFile.SourceUrls = new UrlList(indexUrls);
				mIndexFile.SourceMap = sourceMap;
				// The read-only flag is cleared so Save can overwrite a cache file that exists but
				// failed to load.
				if (indexUrl.DoesFileExist())
					FileSystem.Shared.SetReadOnly(indexUrl, false);

				mIndexFile.Save();
			}
		}

		/// <summary>
		/// Mirrors ComputeIndex, using a concept set and its own versioned cache file name.
		/// </summary>
		void ComputeConcepts()
		{
			if (mConceptSet != null)
				return;

			// Need to initialize this before any late additions so that the 
			// term sorter is already set when we update the concepts from our project files.
			mConceptSet = new LingoConceptSet(this);

			Dictionary<IUrl, IUrl> sourceMap = new Dictionary<IUrl, IUrl>();
			var version = CatapultGlobalIndexFile.FileFormatVersion;
			var filename = String.Format("ConceptSet v.{0}.lingoconceptset", version);
			IUrl indexUrl = TemporaryFolder.AddFileEscaped(filename);
			if (indexUrl.DoesFileExist() && mConceptSet.TryLoad(indexUrl))
			{
				// the concept set is read from its file; a file that fails to load is made anew
			}
			else
			{
				mConceptSet.SourceUrl = indexUrl;
				UrlList indexUrls = CollectSourceFiles();

				foreach (Url u in indexUrls)
				{
					sourceMap[u] = u;
					AddConceptEntries(u);
				}

				mConceptSet.SourceUrls = indexUrls;
				mConceptSet.SourceMap = sourceMap;
				if (indexUrl.DoesFileExist())
					FileSystem.Shared.SetReadOnly(indexUrl, false);

				mConceptSet.Save();
			}
		}

		/// <summary>
		/// Frame-type files are parsed as MIF without import objects and read through their
		/// markers. Topic, page layout and snippet files are read as XML and each keyword element
		/// is added; any other file contributes nothing. A file is listed in FilesWithKeywords only
		/// when it gave at least one entry.
		/// </summary>
		void AddIndexEntries(IUrl u)
		{
			StringComparer sorter = new StringSorter(SourceLanguage);
			if (u.HasExtensionIn(FrameLingoProject.TranslationCandidateExtensions))
			{
				MifDocument mif = new MifDocument();
				new Parser() { Settings = { ExtractImportObjects = false } }.Parse(u, mif);
				IndexCacheEntryCollection entries = new IndexCacheEntryCollection();
				entries.AddRange(AddMifEntries(mif));

				if (entries.Count > 0)
					mIndexFile.FilesWithKeywords[u] = entries.ToString();
			}
			else if (CanHaveKeywords(u))
			{
				XmlDocument inputDocument = new XmlDocument();
				XmlDocumentWrapper.Load(inputDocument, u);
				XmlNodeList keywords = XmlNodeWrapper.LookupDecendants(inputDocument.DocumentElement, "MadCap:keyword");
				IndexCacheEntryCollection entries = new IndexCacheEntryCollection();

				foreach (XmlNode keyword in keywords)
				{
					IndexCacheEntry entry = CreateIndexCacheEntry(keyword);
					entries.Add(entry);

					// Add Entry to IndexFile
					IndexEntry indexEntry = mIndexFile.RootEntry;
					// Walks one step down from the root per level, so levels [A, B] end at entry B
					// beneath A, where the link is added.
					foreach (String level in entry.Levels)
						indexEntry = indexEntry.AquireEntry(level, sorter, null);
					indexEntry.AddLink(null, u, entry.Conditions, new StringList(), StringComparer.InvariantCultureIgnoreCase);
				}

				if (entries.Count > 0)
					mIndexFile.FilesWithKeywords[u] = entries.ToString();
			}
		}

		/// <summary>
		/// Strips every run of &lt;$...&gt; tokens; the lazy .*? stops each token at its first
		/// '&gt;', so "&lt;$x&gt;Alpha" becomes "Alpha" while text between tokens stays.
		/// </summary>
		private string GetKeywordContents(String markerText)
		{
			return new Regex(@"(<\$.*?>)+").Replace(markerText, String.Empty);
		}

		IndexCacheEntryCollection AddMifEntries(MifDocument mifdoc)
		{
			IndexCacheEntryCollection indexEntries = new IndexCacheEntryCollection();
			StringComparer sorter = new StringSorter(SourceLanguage);
			foreach (MifNode marker in mifdoc.Markers())
			{
				StringList terms = new StringList(GetKeywordContents(marker.ValueInUnicode), 'K');
				// MIF entries carry no conditions and position -1.
				IndexCacheEntry entry = new IndexCacheEntry(terms, new StringList(), new StringList(), -1);
				indexEntries.Add(entry);

				// Add Entry to IndexFile
				IndexEntry indexEntry = mIndexFile.RootEntry;
				foreach (String level in entry.Levels)
					indexEntry = indexEntry.AquireEntry(level, sorter, null);
				indexEntry.AddLink(null, mifdoc.SourceUrl, entry.Conditions, new StringList(), StringComparer.InvariantCultureIgnoreCase);
			}
			return indexEntries;
		}

		/// <summary>
		/// Concepts come only from topic, page layout and snippet files; each concept's term gets
		/// an entry in the set, with a link to the file.
		/// </summary>
		void AddConceptEntries(IUrl u)
		{
			if (!CanHaveKeywords(u))
				return;


			StringComparer sorter = new StringSorter(SourceLanguage);
			XmlDocument inputDocument = new XmlDocument();
			XmlDocumentWrapper.Load(inputDocument, u);
			XmlNodeList concepts = XmlNodeWrapper.LookupDecendants(inputDocument.DocumentElement, "MadCap:concept");
			ConceptCacheEntryCollection entries = new ConceptCacheEntryCollection();
			foreach (XmlNode concept in concepts)
			{
				ConceptCacheEntry entry = CreateConceptCacheEntry(concept);
				entries.Add(entry);

				ConceptEntry conceptEntry = mConceptSet.AquireEntry(entry.Term);
				conceptEntry.AddLink(null, u, entry.Conditions, new StringList());
			}

			if (entries.Count > 0)
				mConceptSet.FilesWithConcepts[u] = entries.ToString();
		}

		Boolean CanHaveKeywords(IUrl u)
		{
			return u.HasExtensionIn(CatapultTopicFile.ExtensionList) || u.HasExtensionIn(CatapultPageLayoutFile.ExtensionList) || u.HasExtensionIn(CatapultSnippetFile.ExtensionList);
		}

		/// <summary>
		/// Each attribute is tried unprefixed, then with xhtml:, then with MadCap:, moving on only
		/// when the earlier one gave nothing. For position, -1 means absent: a node with only
		/// MadCap:position="2" reads -1 twice and ends with 2, and an explicit -1 is treated as
		/// missing.
		/// </summary>
		IndexCacheEntry CreateIndexCacheEntry(XmlNode node)
		{
			StringList terms = XmlNodeWrapper.GetAttributeStringList(node, "term", 'K');
			if (terms.Count == 0)
			{
				terms.AddRange(XmlNodeWrapper.GetAttributeStringList(node, "xhtml:term", 'K'));
				if (terms.Count == 0)
					terms.AddRange(XmlNodeWrapper.GetAttributeStringList(node, "MadCap:term", 'K'));
			}

			StringList graphiteConditionsList = XmlNodeWrapper.GetAttributeStringList(node, "conditions", ',');
			if (graphiteConditionsList.Count == 0)
			{
				graphiteConditionsList.AddRange(XmlNodeWrapper.GetAttributeStringList(node, "xhtml:conditions", ','));
				if (graphiteConditionsList.Count == 0)
				{
					graphiteConditionsList.AddRange(XmlNodeWrapper.GetAttributeStringList(node, "MadCap:conditions", ','));
				}
			}

			int position = XmlNodeWrapper.GetAttributeInt(node, "position", -1);
			if (position == -1)
			{
				position = XmlNodeWrapper.GetAttributeInt(node, "xhtml:position", -1);
				if (position == -1)
				{
					position = XmlNodeWrapper.GetAttributeInt(node, "MadCap:position", -1);
				}
			}

			return new IndexCacheEntry(terms, graphiteConditionsList, new StringList(), position);
		}

		/// <summary>
		/// Same fallback order as index entries, but with a single term string that stays empty
		/// when no attribute supplies one.
		/// </summary>
		ConceptCacheEntry CreateConceptCacheEntry(XmlNode node)
		{
			String term = XmlNodeWrapper.GetAttributeString(node, "term", String.Empty);
			if (String.IsNullOrEmpty(term))
			{
				term = XmlNodeWrapper.GetAttributeString(node, "xhtml:term", String.Empty);
				if (String.IsNullOrEmpty(term))
				{
					term = XmlNodeWrapper.GetAttributeString(node, "MadCap:term", String.Empty);
				}
			}
			StringList graphiteConditionsList = XmlNodeWrapper.GetAttributeStringList(node, "conditions", ',');
			if (graphiteConditionsList.Count == 0)
			{
				graphiteConditionsList.AddRange(XmlNodeWrapper.GetAttributeStringList(node, "xhtml:conditions", ','));
				if (graphiteConditionsList.Count == 0)
				{
					graphiteConditionsList.AddRange(XmlNodeWrapper.GetAttributeStringList(node, "MadCap:conditions", ','));
				}
			}
			int position = XmlNodeWrapper.GetAttributeInt(node, "position", -1);
			if (position == -1)
			{
				position = XmlNodeWrapper.GetAttributeInt(node, "xhtml:position", -1);
				if (position == -1)
				{
					position = XmlNodeWrapper.GetAttributeInt(node, "MadCap:position", -1);
				}
			}
			return new ConceptCacheEntry(term, graphiteConditionsList, new StringList(), position);
		}

		/// <summary>
		/// A source project file's status is stored under its mapped target; any other file is
		/// passed on as given.
		/// </summary>
		public override void SetFileDiffStatus(IUrl filename, XmlDiffStatus status)
		{
			if (!SourceProjectFiles.Contains(filename))
			{
				base.SetFileDiffStatus(filename, status);
				return;
			}
			base.SetFileDiffStatus(ProjectFiles[filename], status);
		}

		/// <summary>
		/// Adds two filters: pictures plus translation candidates, and image patterns alone.
		/// </summary>
		public override void LoadFileFilters(DialogItemList filters)
		{
			DialogItem translation = new DialogItem(CatapultPictureFile.FilePatterns + ";" + QuantizedLingoProject.TranslationCandidatePatterns,
				"Translation Candidates");
			filters.Add(translation);
			DialogItem images = new DialogItem(QuantizedLingoProject.ImagePatternList, "Capture Images");
			filters.Add(images);
		}

		/// <summary>
		/// Collects the names of translatable files other than images, joined with the list's ';'
		/// separator.
		/// </summary>
		public override string GetFindFilePatterns()
		{
			var extensions = new StringList(';');
			extensions.AddRange(FilePropertyCache.GetTranslatableFiles().Where(u=>!u.HasExtensionIn(ImageExtensionList)).Select(u=>u.Name));
			return extensions.ToString();
		}

		/// <summary>
		/// Source and target main files are renamed separately, each only when its name differs
		/// from updatedName. For a file that is not XLIFF, each language's XLIFF is saved beside
		/// the new name. The companion .xml file is moved, or else the file property file, and then
		/// the file itself moves.
		/// </summary>
		public override void RenameBasisProject(String updatedName)
		{
			IUrl sourceMain = ProjectFiles.Keys.First(), 
				targetMain = ProjectFiles[sourceMain], 
				updatedSourceMain = SourceFolder.AddFileEscaped(updatedName).ToExtension(sourceMain.Extension), 
				updatedTargetMain = TargetFolder.AddFileEscaped(updatedName).ToExtension(sourceMain.Extension);

			if (!sourceMain.Name.Equals(updatedName))
			{
				if (!sourceMain.HasExtensionIn(XliffFile.ExtensionList))
				{
					foreach (String language in Languages)
					{
						XliffFile xliff = XliffFile.GetXliff(sourceMain, language);
						if (xliff != null)
							xliff.SaveTo(updatedSourceMain.AddExtension(XliffFile.Extension), Languages.Count > 1);
					}
				}
				Url mctoc = sourceMain.AddExtension("xml");
				if (mctoc.DoesFileExist())
					FileSystem.Shared.MoveFile(mctoc, updatedSourceMain.AddExtension("xml"));
				else
				{
					mctoc = FileSystem.Shared.GetFilePropertyFile(sourceMain);
					if (mctoc.DoesFileExist())
						FileSystem.Shared.MoveFile(mctoc, FileSystem.Shared.GetFilePropertyFile(updatedSourceMain));
				}

				if (sourceMain.DoesFileExist())
					FileSystem.Shared.MoveFile(sourceMain, updatedSourceMain);
				ProjectFiles.Remove(sourceMain);
			}
			// Set even when the name is unchanged, so the entry always points at the new target
			// name.
			ProjectFiles[updatedSourceMain] = updatedTargetMain;

			// Renames the main file (the one in the project pane)
			if (!targetMain.Name.Equals(updatedName))
			{
				if (!targetMain.HasExtensionIn(XliffFile.ExtensionList))
				{
					foreach (String language in Languages)
					{
						XliffFile xliff = XliffFile.GetXliff(targetMain, language);
						if (xliff != null)
							xliff.SaveTo(updatedTargetMain.AddExtension(XliffFile.Extension), Languages.Count > 1);
					}
				}

				Url mctoc = targetMain.AddExtension("xml");
				if (mctoc.DoesFileExist())
					FileSystem.Shared.MoveFile(mctoc, updatedTargetMain.AddExtension("xml"));
				else
				{
					mctoc = FileSystem.Shared.GetFilePropertyFile(targetMain);
					if (mctoc.DoesFileExist())
						FileSystem.Shared.MoveFile(mctoc, FileSystem.Shared.GetFilePropertyFile(updatedTargetMain));
				}

				if (targetMain.DoesFileExist())
					FileSystem.Shared.MoveFile(targetMain, updatedTargetMain);
			}

			FilePropertyCache.RenameBasisProject(sourceMain, updatedSourceMain);
			Save();
		}

		/// <summary>
		/// Treats every possibly updated file as a candidate, with no filtering.
		/// </summary>
		public override IEnumerable<IUrl> GetUpdateCandidates(IUrl updatedProjectLocation, IEnumerable<IUrl> possiblyUpdatedFiles)
		{
			return possiblyUpdatedFiles;
		}

		/// <summary>
		/// True for more than one target, or for any target whose name starts with '*', so a single
		/// "*.htm" target still needs a folder.
		/// </summary>
		public override Boolean RequiresFolderOnExport
		{
			get { return TargetProjectFiles.Count > 1 || TargetProjectFiles.Where(tpf=>tpf.GetFileNameAndExtension().StartsWith("*")).FirstOrDefault() != null; }
		}

		public override String ExportApplicationName
		{
			get { return mExportApplicationName; }
		}

		public override String ExportApplicationID
		{
			// Compares against the constructor's fallback literal, so the two strings must stay
			// identical.
			get { return mExportApplicationName == "default application" ? null : base.ExportApplicationID; }
		}

		public override Boolean SupportsPaste
		{
			get { return true; }
		}

		/// <summary>
		/// Lookup order: map files and files under SourceFolder return unchanged. Next, a
		/// ProjectFile element whose Target matches the relative path gives its Source. Next, the
		/// same search runs on the file's XML companion and returns the source's XML companion.
		/// Last, the target prefix is swapped for the source prefix, falling back to the first
		/// ProjectFiles key when that file does not exist.
		/// </summary>
		public override IUrl GetSourceUrl(IUrl targetFile)
		{
			if (ConceptMapUrl.Equals(targetFile) || IndexMapUrl.Equals(targetFile))
				return targetFile;


			if (SourceFolder.IsPrefixOf(targetFile))
				return targetFile;

			Url relative = targetFile.ToRelative(BaseUrl);
			String attribute = "Target";
			XmlNode xml = XmlNodeWrapper.LookupChildWithAttribute(Root, "ProjectFile", attribute, relative.ToString());
			if (xml == null)
			{
				IUrl xmlUrl = GetXmlFile(targetFile);
				relative = xmlUrl.ToRelative(BaseUrl);
				xml = XmlNodeWrapper.LookupChildWithAttribute(Root, "ProjectFile", attribute, relative.ToString());
				if (xml == null)
				{
					IUrl url = targetFile.ToReplacedPrefix(TargetFolder, SourceFolder);
					if (!url.DoesFileExist())
					{
						// get the first translatable url
						System.Collections.IEnumerator urls = ProjectFiles.Keys.GetEnumerator();
						if (urls.MoveNext())
							url = urls.Current as IUrl;
					}
					// With an empty ProjectFiles the swapped URL is returned even though no file
					// exists there.
					return url;
				}

				IUrl source = XmlNodeWrapper.GetAttributeUrl(xml, "Source", BaseUrl, targetFile);
				return GetXmlFile(source);
			}
			return XmlNodeWrapper.GetAttributeUrl(xml, "Source", BaseUrl, targetFile);
		}

		/// <summary>
		/// Files already under the log, bundle temporary or target folders count as targets and
		/// return unchanged; files outside ProjectFiles go to the base class.
		/// </summary>
		public override IUrl GetTargetUrl(IUrl sourceFile)
		{
			if (ConceptMapUrl.Equals(sourceFile) || IndexMapUrl.Equals(sourceFile))
				return sourceFile;

			if (LogFolder.IsPrefixOf(sourceFile) || BundleTemporaryFolder.IsPrefixOf(sourceFile) || TargetFolder.IsPrefixOf(sourceFile))
				return sourceFile;

			if (!ProjectFiles.ContainsKey(sourceFile))
				return base.GetTargetUrl(sourceFile);

			IUrl target = ProjectFiles[sourceFile];
			if (target == null)
				target = GetXmlFile(ProjectFiles[GetXmlFile(sourceFile)]);
			else
			{
				((Url)target).Tag = sourceFile.Tag;
				return target;
			}

			// A null mapping ends with the source path moved from SourceFolder to TargetFolder,
			// carrying the source's Tag.
			target = sourceFile.ToReplacedPrefix(SourceFolder, TargetFolder);
			((Url)target).Tag = sourceFile.Tag;
			return target;
		}
	}

	/// <summary>
	/// Used for main names starting with '*'; the base is given an empty URL, and the export name
	/// and subfolder support are fixed here.
	/// </summary>
	public class FolderLingoProject : QuantizedLingoProject
	{

		public override Boolean HasSubfolders
		{
			get
			{
				return true;
			}
		}

		public static Boolean CanCreateFrom(IUrl u)
		{
			return u.GetFileName().StartsWith("*");
		}

		public override String ExportApplicationName
		{
			get { return "Folder"; }
		}
		public FolderLingoProject()
			: base(new Url())
		{
		}

		public override void RenameBasisProject(String updatedName)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns an empty string where the parent returns null.
		/// </summary>
		public override string GetVariableValue(string longname)
		{
			return String.Empty;
		}
	}
}
