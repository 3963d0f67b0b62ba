// A stand-in for the maker's kit TELTATRO.CatapultProjectKit: a Flare project as a folder of XML files, read and
// written for real. <name>.flprj (root <CatapultProject>, its attributes the project's properties and source control
// binding) stands beside Content/ (topics, snippets, pictures...) and Project/ (Targets/*.fltar, TOCs/*.fltoc,
// VariableSets/*.flvar, ConditionTagSets/*.flcts, FileTagSets/*.flfts, Advanced/*.flixl, Users/, Reports/), Output/.
// The Flare build and renderer are not here: conditions are read, not applied to output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlConditionsKit;

namespace TELTATRO.CatapultProjectKit {
	/// <summary>Whoever keeps the file tags of files.</summary>
	public interface IFileTagProvider {
		void SetFileTagsForFile(IUrl file, StringList fileTags);
	}

	public class CatapultProject : IFileTagProvider, IDisposable {
		public const string FlareExtension = "flprj";
		public const string FlareExtensionList = "flprj";
		public const string FlarePackageExtensionList = "flprjzip";
		public const string BlazePackageExtensionList = "blprjzip";
		/// <summary>Every Flare project and project-file extension that is not content.</summary>
		public const string ExtensionList = "flprj;fltar;fltoc;flvar;flcts;flfts;flixl;flsfs;flbrs;flglo;flskn;flsyn;flaix;fllnks;fluser;flimp;flimpfl";
		public const string AllExtensionList = "flprj;blprj";
		public const string AllFilePatterns = "*.flprj;*.blprj";

		XmlDocument mDocument;
		CatapultGlobalIndex mGlobalIndex;
		CatapultGlobalConceptSet mGlobalConceptSet;
		readonly Registry mRegistry = new Registry();

		#region Class members
		/// <summary>True for a content file that holds text to translate.</summary>
		public static bool IsTranslationProspect(IUrl url) {
			return url.HasExtensionIn(string.Join(";", CatapultTopicFile.ExtensionList, CatapultSnippetFile.ExtensionList, CatapultMasterPageFile.ExtensionList,
				CatapultPageLayoutFile.ExtensionList, CatapultTocFile.ExtensionList, CatapultVariableSetFile.ExtensionList, CatapultGlossaryFile.ExtensionList,
				CatapultBrowseSequenceFile.ExtensionList, CatapultSearchFilterSetFile.ExtensionList, CatapultIndexLinkFile.ExtensionList));
		}

		/// <summary>The display name of a Flare file's kind.</summary>
		public static string GetFileType(IUrl url) {
			var kinds = new[] {
				Tuple.Create(CatapultTopicFile.ExtensionList, "Topic"), Tuple.Create(CatapultSnippetFile.ExtensionList, "Snippet"),
				Tuple.Create(CatapultMasterPageFile.ExtensionList, "Master Page"), Tuple.Create(CatapultPageLayoutFile.ExtensionList, "Page Layout"),
				Tuple.Create(CatapultTocFile.ExtensionList, "TOC"), Tuple.Create(CatapultTargetFile.ExtensionList, "Target"),
				Tuple.Create(CatapultVariableSetFile.ExtensionList, "Variable Set"), Tuple.Create(CatapultCssFile.ExtensionList, "Stylesheet"),
				Tuple.Create(CatapultPictureFile.ExtensionList, "Image"), Tuple.Create(CatapultGlossaryFile.ExtensionList, "Glossary"),
				Tuple.Create(CatapultIndexLinkFile.ExtensionList, "Index Link Set"), Tuple.Create(CatapultSearchFilterSetFile.ExtensionList, "Search Filter Set"),
				Tuple.Create(FlareExtensionList, "Flare Project")
			};
			var kind = kinds.FirstOrDefault(k => url.HasExtensionIn(k.Item1));
			return kind == null ? url.Extension.ToUpperInvariant() + " File" : kind.Item2;
		}

		/// <summary>A value in a file's property file ("x.htm.props": &lt;CatapultFileProperties Name="value"/&gt;).</summary>
		internal static string ReadFileProperty(IUrl file, string name) {
			if (file == null)
				return null;
			IUrl props = FileSystem.Shared.GetFilePropertyFile(file);
			if (!props.DoesFileExist())
				return null;
			var doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, props);
			return doc.DocumentElement.GetAttributeString(name, null);
		}

		static void WriteFileProperty(IUrl file, string name, string value) {
			IUrl props = FileSystem.Shared.GetFilePropertyFile(file);
			var doc = new XmlDocument();
			if (props.DoesFileExist())
				XmlDocumentWrapper.Load(doc, props);
			else
				doc.AppendChild(doc.CreateElement("CatapultFileProperties"));
			doc.DocumentElement.SetAttributeString(name, value);
			XmlDocumentWrapper.Save(doc, props);
		}
		#endregion

		#region Load and save
		public IUrl SourceUrl { get; private set; }
		public XmlElement Root { get { return mDocument == null ? null : mDocument.DocumentElement; } }

		public void Load(IUrl url) {
			SourceUrl = url;
			mDocument = new XmlDocument();
			XmlDocumentWrapper.Load(mDocument, url);
			mGlobalIndex = null;
			mGlobalConceptSet = null;
		}

		public void Save() {
			XmlDocumentWrapper.Save(mDocument, SourceUrl);
		}

		public void Dispose() {
			mDocument = null;
		}
		#endregion

		#region Folders
		IUrl Base { get { return SourceUrl.ToFolder(); } }
		public IUrl ContentFolder { get { return Base.AddFolder("Content"); } }
		public IUrl ProjectDataFolder { get { return Base.AddFolder("Project"); } }
		public IUrl TargetFolder { get { return ProjectDataFolder.AddFolder("Targets"); } }
		public IUrl TocFolder { get { return ProjectDataFolder.AddFolder("TOCs"); } }
		public IUrl VariableSetFolder { get { return ProjectDataFolder.AddFolder("VariableSets"); } }
		public IUrl ConditionTagSetFolder { get { return ProjectDataFolder.AddFolder("ConditionTagSets"); } }
		public IUrl FileTagSetFolder { get { return ProjectDataFolder.AddFolder("FileTagSets"); } }
		public IUrl AdvancedFolder { get { return ProjectDataFolder.AddFolder("Advanced"); } }
		public IUrl UsersFolder { get { return ProjectDataFolder.AddFolder("Users"); } }
		public IUrl ReportsFolder { get { return ProjectDataFolder.AddFolder("Reports"); } }
		public IUrl BackupsFolder { get { return UsersFolder.AddFolder("Backups"); } }
		public IUrl OutputFolder { get { return Base.AddFolder("Output"); } }

		/// <summary>A project path ("/Project/TOCs/Main.fltoc") or a path relative to the project as a URL.</summary>
		internal IUrl ResolveProjectPath(string path) {
			return new Url(Base, (path ?? string.Empty).TrimStart('/', '\\'));
		}
		#endregion

		#region Properties and source control
		string Attribute(string name) { return Root == null ? null : Root.GetAttributeString(name, null); }
		void SetAttribute(string name, string value) { Root.SetAttributeString(name, value); }

		public void SetProjectProperty(string name, string value) {
			if (name.Contains(":")) {
				string prefix = name.Substring(0, name.IndexOf(':'));
				if (prefix == "xml") {
					Root.SetAttribute(name.Substring(4), "http://www.w3.org/XML/1998/namespace", value);
					return;
				}
			}
			SetAttribute(name, value);
		}

		/// <summary>True when the project names a source control provider; setting false unbinds it.</summary>
		public bool SourceControlBound {
			get { return !string.IsNullOrEmpty(SourceControlProviderType) || !string.IsNullOrEmpty(SourceControlProvider); }
			set {
				if (!value)
					SourceControlProvider = SourceControlProviderType = SourceControlDatabase = SourceControlDatabaseRoot = null;
			}
		}
		public string SourceControlDatabase { get { return Attribute("SourceControlDatabase"); } set { SetAttribute("SourceControlDatabase", value); } }
		public string SourceControlDatabaseRoot { get { return Attribute("SourceControlDatabaseRoot"); } set { SetAttribute("SourceControlDatabaseRoot", value); } }
		public string SourceControlProvider { get { return Attribute("SourceControlProvider"); } set { SetAttribute("SourceControlProvider", value); } }
		public string SourceControlProviderType { get { return Attribute("SourceControlProviderType"); } set { SetAttribute("SourceControlProviderType", value); } }

		/// <summary>The settings of this project (in memory).</summary>
		public Registry GetProjectRegistry() { return mRegistry; }

		/// <summary>Flare's own file properties: its tags and conditions.</summary>
		public bool IsFileProperty(IUrl file, string property) {
			return property == "fileTags" || property == "conditions";
		}

		/// <summary>A file property, taken from the file's folder's property file when the file has none.</summary>
		public object LookupInheritedFileProperty(IUrl file, string property) {
			string name = property == "fileTags" ? "FileTags" : property == "conditions" ? "Conditions" : property;
			string value = ReadFileProperty(file, name);
			if (value != null)
				return value;
			IUrl folder = file.ToFolder();
			while (ContentFolder.IsPrefixOf(folder)) {
				// a folder's properties stand in its ".folder.props"
				value = ReadFileProperty(folder.AddFile(".folder"), name);
				if (value != null)
					return value;
				if (folder.EqualsPlain(ContentFolder))
					break;
				folder = new Url(folder.ToFileSystemPath().TrimEnd('/')).ToFolder();
			}
			return null;
		}
		#endregion

		#region Files
		/// <summary>Loads a file as the kind its extension says; null (or an exception when <paramref name="throwOnError"/>)
		/// when it cannot be loaded.</summary>
		public CatapultFile TryLoadFile(IUrl url, bool throwOnError) {
			CatapultFile file;
			if (url.HasExtensionIn(CatapultTopicFile.ExtensionList)) file = new CatapultTopicFile(this);
			else if (url.HasExtensionIn(CatapultSnippetFile.ExtensionList)) file = new CatapultSnippetFile(this);
			else if (url.HasExtensionIn(CatapultMasterPageFile.ExtensionList)) file = new CatapultMasterPageFile(this);
			else if (url.HasExtensionIn(CatapultPageLayoutFile.ExtensionList)) file = new CatapultPageLayoutFile(this);
			else if (url.HasExtensionIn(CatapultTocFile.ExtensionList)) file = new CatapultTocFile(this);
			else if (url.HasExtensionIn(CatapultTargetFile.ExtensionList)) file = new CatapultTargetFile(this);
			else file = new CatapultFile(this);
			file.Load(url);
			if (file.XmlLoadException != null) {
				if (throwOnError)
					throw file.XmlLoadException;
				return null;
			}
			return file;
		}

		/// <summary>The topics, snippets and master pages under Content, loaded and with their links cached.</summary>
		internal IEnumerable<CatapultFile> LoadContentFiles() {
			string patterns = string.Join(";", CatapultTopicFile.FilePatterns, CatapultSnippetFile.FilePatterns, CatapultMasterPageFile.FilePatterns);
			foreach (IUrl url in new FileSystem().CollectFiles(ContentFolder, patterns, FileTreeOperation.Recursive)) {
				CatapultFile file = TryLoadFile(url, false);
				if (file == null)
					continue;
				file.CacheLinkSet();
				yield return file;
			}
		}

		public UrlList CollectTargets(bool recursive = true) {
			return new FileSystem().CollectFiles(TargetFolder, CatapultTargetFile.FilePatterns, recursive ? FileTreeOperation.Recursive : FileTreeOperation.OnlyTopFiles);
		}

		public UrlList CollectVariableSets() {
			return new FileSystem().CollectFiles(VariableSetFolder, CatapultVariableSetFile.FilePatterns, FileTreeOperation.Recursive);
		}

		public UrlList CollectSearchFilterSets() {
			return new FileSystem().CollectFiles(ProjectDataFolder, "*." + CatapultSearchFilterSetFile.ExtensionList, FileTreeOperation.Recursive);
		}

		public CatapultTargetFile LoadTarget(IUrl url) {
			var target = new CatapultTargetFile(this);
			target.Load(url);
			if (target.XmlLoadException != null)
				throw target.XmlLoadException;
			return target;
		}

		public CatapultTargetFile TryLoadTarget(IUrl url) {
			try {
				return LoadTarget(url);
			} catch (Exception) {
				return null;
			}
		}

		public CatapultTocFile TryLoadToc(IUrl url) {
			if (url == null || !url.DoesFileExist())
				return null;
			var toc = new CatapultTocFile(this);
			toc.Load(url);
			return toc.XmlLoadException == null ? toc : null;
		}

		/// <summary>The project's master TOC: the first TOC under Project/TOCs.</summary>
		public IUrl GetMasterTocUrl() {
			return new FileSystem().CollectFiles(TocFolder, CatapultTocFile.FilePatterns, FileTreeOperation.Recursive).FirstOrDefault();
		}
		#endregion

		#region Variables
		/// <summary>The value of a variable of a set (&lt;Variable Name="..."&gt;value&lt;/Variable&gt; in Set.flvar); null when
		/// there is none.</summary>
		public string LookupVariable(string set, string name, bool evaluate) {
			IUrl file = VariableSetFolder.AddFile(set + "." + CatapultVariableSetFile.Extension);
			if (!file.DoesFileExist())
				return null;
			var doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, file);
			XmlNode variable = doc.DocumentElement.LookupChildWithAttribute("Variable", "Name", name);
			if (variable == null)
				return null;
			string evaluated = variable.GetAttributeString("EvaluatedDefinition", null);
			return evaluate && evaluated != null ? evaluated : variable.InnerText;
		}

		/// <summary>The value of "Set.Name".</summary>
		public string GetVariableValue(string longName, bool evaluate) {
			string set, name;
			FileTagSetFile.SplitLongFileTag(longName, out set, out name);
			return LookupVariable(set, name, evaluate);
		}
		#endregion

		#region Conditions
		IEnumerable<Tuple<string, string>> ConditionTagDefinitions() {
			foreach (IUrl file in new FileSystem().CollectFiles(ConditionTagSetFolder, "*.flcts", FileTreeOperation.Recursive)) {
				var doc = new XmlDocument();
				XmlDocumentWrapper.Load(doc, file);
				foreach (XmlNode tag in doc.DocumentElement.LookupChildren("ConditionTag"))
					yield return Tuple.Create(file.NameWithoutExtension + "." + tag.GetAttributeString("Name", string.Empty), tag.GetAttributeString("BackgroundColor", null));
			}
		}

		/// <summary>The long names ("Set.Tag") of the project's condition tags.</summary>
		public StringList GetConditionTags() {
			return new StringList(ConditionTagDefinitions().Select(t => t.Item1));
		}

		public Color GetConditionTagBackgroundColor(string longName) {
			var tag = ConditionTagDefinitions().FirstOrDefault(t => t.Item1 == longName);
			if (tag == null || string.IsNullOrEmpty(tag.Item2))
				return Color.Transparent;
			try {
				return ColorTranslator.FromHtml(tag.Item2);
			} catch (Exception) {
				return Color.Transparent;
			}
		}

		/// <summary>The conditions of a file: its root's MadCap:conditions, else its property file's Conditions.</summary>
		public StringList TryGetConditionsForFile(IUrl url) {
			try {
				if (url.HasExtensionIn(CatapultTopicFile.ExtensionList + ";" + CatapultSnippetFile.ExtensionList)) {
					var doc = new XmlDocument();
					XmlDocumentWrapper.Load(doc, url);
					string conditions = doc.DocumentElement.GetAttributeString("MadCap:conditions", null);
					if (conditions != null)
						return new StringList(conditions, ',');
				}
			} catch (Exception) {
			}
			return new StringList(ReadFileProperty(url, "Conditions"), ',');
		}

		public StringList TryGetConditionsForFolder(IUrl url) {
			return new StringList(ReadFileProperty(url.ToFolder().AddFile(".folder"), "Conditions"), ',');
		}

		/// <summary>A small picture with a band of each condition's color.</summary>
		public Image CreateIndicatorImage(StringList conditions) {
			var image = new Bitmap(16, 16);
			using (Graphics g = Graphics.FromImage(image)) {
				var colors = conditions.Select(GetConditionTagBackgroundColor).Where(c => c != Color.Transparent).ToList();
				for (int i = 0; i < colors.Count; i++)
					using (var brush = new SolidBrush(colors[i]))
						g.FillRectangle(brush, 0, i * 16 / colors.Count, 16, 16 / colors.Count + 1);
			}
			return image;
		}
		#endregion

		#region File tags
		IEnumerable<XmlDocument> FileTagSets(out List<IUrl> urls) {
			urls = new FileSystem().CollectFiles(FileTagSetFolder, "*." + FileTagSetFile.ExtensionList, FileTreeOperation.Recursive).ToList<IUrl>();
			return urls.Select(u => {
				var doc = new XmlDocument();
				XmlDocumentWrapper.Load(doc, u);
				return doc;
			}).ToList();
		}

		public StringList GetFileTagTypes() {
			List<IUrl> urls;
			var types = new StringList();
			types.AddUnique(FileTagSets(out urls).Select(d => d.DocumentElement.GetAttributeString("Type", string.Empty)));
			return types;
		}

		public UrlList CollectFileTagSets(string tagType) {
			List<IUrl> urls;
			var docs = FileTagSets(out urls).ToList();
			return new UrlList(urls.Where((u, i) => tagType == null || docs[i].DocumentElement.GetAttributeString("Type", string.Empty) == tagType));
		}

		public StringList CollectFileTagNames(string tagType, string setName) {
			var names = new StringList();
			foreach (IUrl set in CollectFileTagSets(tagType).Where(u => setName == null || u.NameWithoutExtension == setName)) {
				var doc = new XmlDocument();
				XmlDocumentWrapper.Load(doc, set);
				names.AddUnique(doc.DocumentElement.LookupChildren("FileTag").Select(n => n.GetAttributeString("Name", string.Empty)));
			}
			return names;
		}

		public string LookupFileTagComment(IUrl tagSet, string tagName) {
			var doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, tagSet);
			XmlNode tag = doc.DocumentElement.LookupChildWithAttribute("FileTag", "Name", tagName);
			return tag == null ? null : tag.GetAttributeString("Comment", null);
		}

		/// <summary>Writes a file's tags ("Set.Tag") into its property file.</summary>
		public void SetFileTagsForFile(IUrl file, StringList fileTags) {
			WriteFileProperty(file, "FileTags", fileTags == null ? null : string.Join(";", fileTags));
		}
		#endregion

		#region Index and concepts
		/// <summary>The project's index, computed from its content on first use.</summary>
		public CatapultGlobalIndex GlobalIndex {
			get {
				if (mGlobalIndex == null) {
					mGlobalIndex = new CatapultGlobalIndex(this);
					new GlobalIndexComputer(mGlobalIndex).ComputeGlobalIndex();
				}
				return mGlobalIndex;
			}
		}

		public CatapultGlobalConceptSet GlobalConceptSetFile {
			get {
				if (mGlobalConceptSet == null) {
					mGlobalConceptSet = new CatapultGlobalConceptSet(this);
					new GlobalConceptSetComputer(mGlobalConceptSet).Compute();
				}
				return mGlobalConceptSet;
			}
		}
		#endregion
	}
}
