/*
 * Gathers a project's source files once per chosen target language and packages the results either
 * as a Lingo bundle or as a plain zip bundle. Process sets mCurTarget and runs the base suggestion
 * pass for each language. During each pass, ProcessXliff, ConvertUrl and ProcessResource add paths
 * to FilesToBundle, and ProcessStringMap builds its XLIFF for that pass's language. Afterwards the
 * report is written back to the project. If anything was collected, MakeLingoBundle or MakeBundle
 * writes the archive into the project's exporting folder, marks the bundled files
 * SentForTranslation and sets GeneratedBundle, which is left null when no archive file results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.DiffKit;
using TELTATRO.FilePackageKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.SqlKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using Ionic.Zip;


namespace TELTATRO.LingoProjectKit
{
	/// <summary>
	/// The suggestion pass is reused here to decide which files belong in the bundle. FilesToBundle
	/// may hold the same path more than once; each bundle builder filters duplicates in its own
	/// way.
	/// </summary>
	public class BundleCreatorController : ProjectSuggestionController
	{

		/// <summary>
		/// Cached table body of the report summary, filled lazily by SummaryNode.
		/// </summary>
		private XmlNode mSummaryNode;
		private BundleType mType;
		private bool mIncludeTM;
		private bool mIncludeTermbase;
		/// <summary>
		/// Target language of the pass currently running in Process; ProcessStringMap reads it to
		/// pick the XLIFF's target language.
		/// </summary>
		private string mCurTarget;
		private TELTATRO.CoreKit.StringList mTargetLanguages;

		public override TELTATRO.CoreKit.StringList TargetLanguages 
		{
			get { return mTargetLanguages; }
		}

		/// <summary>
		/// Prefers the element with id "summary" and its tbody, and otherwise falls back to the
		/// first table body in the HTML body. It returns null without a report. A null lookup
		/// result is not cached, so the search repeats on the next call.
		/// </summary>
		protected XmlNode SummaryNode
		{
			get
			{
				if (this.Report == null)
					return null;
				if (mSummaryNode != null)
					return mSummaryNode;
				XmlNode node = this.Report.DocumentElement.LookupDecendantWithId("summary");
				if (node == null)
					mSummaryNode = this.Report.DocumentElement.SelectSingleNode("/html[1]/body[1]/table[1]/tbody[1]");
				else
					mSummaryNode = node.LookupDecendant("tbody");
				return mSummaryNode;
			}
		}

		protected FileSystem FileSystemManager { get; private set; }

		protected override bool BailOnMissingXpaths
		{
			get
			{
				return false;
			}
		}

		protected override bool SkipEmpties
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Filled by ProcessSuggestion with rank-100 suggestions, each suggestion added only once.
		/// </summary>
		protected List<ITranslationSuggestion> ExactMatchingSuggestions
		{
			get;
			set;
		}

		protected List<IUrl> FilesToBundle
		{
			get;
			set;
		}

		/// <summary>
		/// Images that CopyOriginalImageFromProps wrote where no file existed before. MakeBundle
		/// zips these as they are and then deletes them. The list stays null until the first one is
		/// recorded.
		/// </summary>
		protected List<IUrl> GeneratedLocalizedImages
		{
			get;
			set;
		}

		/// <summary>
		/// Path of the finished archive, or null when the bundle file was not produced.
		/// </summary>
		public IUrl GeneratedBundle { get; protected set; }

		/// <summary>
		/// Any leftover contents of the project's bundle temporary folder are deleted before
		/// collection starts. GeneratedLocalizedImages is deliberately left null here.
		/// </summary>
		public BundleCreatorController(LingoProject proj, ITranslationMemoryController tm, BundleType bundle, bool includeTM, bool includeTermbase, TELTATRO.CoreKit.StringList targetLanguages)
			: base(proj, tm, true)
		{
			FileSystemManager = new FileSystem();
			if (proj.BundleTemporaryFolder.DoesDirectoryExist())
				FileSystemManager.DeleteFolder(proj.BundleTemporaryFolder, true);
			ExactMatchingSuggestions = new List<ITranslationSuggestion>();
			FilesToBundle = new List<IUrl>();
			mType = bundle;
			mIncludeTermbase = includeTermbase;
			mIncludeTM = includeTM;
			mTargetLanguages = targetLanguages;
		}

		/// <summary>
		/// The same source URL is only processed once across passes; repeats return an empty count
		/// dictionary so they add nothing to the totals.
		/// </summary>
		protected override Dictionary<string, int> ProcessXliff(XliffFile xlf, Dictionary<string, int> projectDup)
		{
			if (FilesToBundle.Contains(xlf.SourceUrl))
				return new Dictionary<string, int>();

			Dictionary<string, int> retVal =  base.ProcessXliff(xlf, projectDup);
			// For an original carrying the property-file extension, such as logo.png plus that
			// extension, the image path is logo.png, mapped to its target-folder counterpart with
			// the .png extension kept.
			if (xlf.Original.HasExtensionIn(FileSystem.PropertyFileExtension))
			{
				IUrl image = xlf.Original.RemoveExtension();
				IUrl generatedImage = this.Project.GetTargetUrl(image).ToExtension(image.Extension);
				// Plain bundles need a per-language image, so it is written from the image stored
				// in the skeleton (props) file. A Lingo bundle keeps the non-language path
				// instead.
				if (xlf.Original.DoesFileExist() && xlf.Skeleton.DoesFileExist() && mType != BundleType.LingoBundle)
				{
					generatedImage = generatedImage.GetLanguageUrl(xlf.TargetLanguage);
					if (GeneratedLocalizedImages == null)
						GeneratedLocalizedImages = new List<IUrl>();
					if (!generatedImage.DoesFileExist())
						GeneratedLocalizedImages.Add(generatedImage);
					CopyOriginalImageFromProps(xlf.Skeleton, generatedImage);
				}
				if (generatedImage.DoesFileExist())
					FilesToBundle.Add(generatedImage);
			}

			// Plain bundles drop XLIFF files with no units. Lingo bundles keep them so the project
			// stays complete.
			if (xlf.Count == 0 && mType != BundleType.LingoBundle)
				return retVal;
			FilesToBundle.Add(xlf.SourceUrl);
			return retVal;
		}

		// MIF files have the preserved unflatten image stored into the props, so we need to copy it from there
		private void CopyOriginalImageFromProps(IUrl props, IUrl flatImage)
        {
            // The image is held as Base64 text under ImageOverlay/OriginalImage. With no text,
            // nothing is written and the caller's image is left as it is.
            var doc = new XmlDocument();
			doc.Load(props);
			var node = doc.DocumentElement.AcquireChild("ImageOverlay");
			var imageNode = node.AcquireChild("OriginalImage");
			if (String.IsNullOrEmpty(imageNode.InnerText))
				return;

			using (var stream = new System.IO.MemoryStream(Convert.FromBase64String(imageNode.InnerText)))
			using (var flatImageBitmap = System.Drawing.Image.FromStream(stream))
			{
				// Any existing file is removed before saving so the decoded image replaces it.
				if (flatImage.DoesFileExist())
					FileSystemManager.DeleteFile(flatImage);
				flatImageBitmap.Save(flatImage.ToFileSystemPath());
			}
        }

		protected virtual IUrl ConvertUrl(IUrl u)
		{
			// Records the URL for bundling and returns it unchanged.
			this.FilesToBundle.Add(u);
			return u; // these are just for file copying; no need to write temporary ones
		}

		public override void Process()
		{
			// The project's report becomes the controller's report so every language pass writes
			// into the same document.
			if (Project.HasReport)
				this.Report = Project.Report;

			// Since FilterControllers change target document via tmp folder....
			foreach(var target in TargetLanguages)
			{
				// The base pass is run separately for each language, with mCurTarget set first.
				mCurTarget = target;
				base.Process();
			}

			Project.Report = Report;
			if (FilesToBundle.Count > 0)
			{
				// Nothing is packaged when no file was collected, so GeneratedBundle stays unset.
				if (mType == BundleType.LingoBundle)
					MakeLingoBundle();
				else
					MakeBundle();
			}
		}

		private void MakeLingoBundle()
		{
			if (!Project.ExportingFolder.DoesDirectoryExist())
				FileSystemManager.CreateDirectory(Project.ExportingFolder);
			ExecContext.LogStandard("Adding files to the Lingo bundle...");
			GeneratedBundle = Project.NewLingoBundleUrl;

			using (var bundle = new FilePackage())
			{
				bundle.ReferenceFolder = Project.ExportingFolder;
					bundle.Create(GeneratedBundle);
				
				// now, add files at the order we need them
				List<IUrl> additionalFiles = new List<IUrl>();
				if (mIncludeTM) {
					ExecContext.LogStandard("Adding TM(s) to the Lingo bundle...");
					// A non-local TM is exported to a TMX file. A local TM database is closed in
					// any open editor and disconnected before its file is copied into the
					// exporting folder as a .db file. Each copy is listed in additionalFiles and
					// deleted once the bundle is closed.
					for (int i=0; i<Project.ProjectTMController.TMConnections.Count; i++) {
						if (!(Project.ProjectTMController.TMConnections[i].ConnectionUrl).IsLocalFile) {
							// non-local connections MUST be inside the bundle
							IUrl tmxFileUrl = GetUniqueFileUrl(Project.ExportingFolder.AddFile(Project.ProjectTMController.TMConnections[i].DatabaseName, TMXFile.Extension));
							TMXExportController controller = new TMXExportController(Project.ProjectTMController, Project.ProjectTMController.TMConnections[i].ConnectionUrl, tmxFileUrl);
							controller.Export();
							bundle.AddFile(tmxFileUrl);
							additionalFiles.Add(tmxFileUrl);
						} else {
							var u = (Project.ProjectTMController.TMConnections[i].ConnectionUrl);
							Application.Shared.PrimaryEditor.CloseContainedEditor(u);
							Project.ProjectTMController.TMConnections[i].Disconnect(ExecContext);
							var tempTM = GetUniqueFileUrl(Project.ExportingFolder.AddFile(Project.ProjectTMController.TMConnections[i].DatabaseName, "db"));
							FileSystemManager.Copy(u, tempTM);
							using (var st = FileSystem.Shared.OpenFile(tempTM)) {
								bundle.AddFile(tempTM, st, "application/octet-stream");
							}
							additionalFiles.Add(tempTM);
						}
					}
				}

				if (mIncludeTermbase) {
					ExecContext.LogStandard("Adding Termbase(s) to the Lingo bundle...");
					// Termbases follow the same split: a non-local termbase is exported as TBX,
					// and a local one has its database file copied.
					foreach (Termbase termbase in Project.ProjectTermbaseController.ReferenceTermbases) {
						IUrl tbFile;
						if (termbase.SourceUrl.IsLocalFile == false) {
							TBXExportController cont = new TBXExportController();
							((TbxController)cont).Termbase = termbase;
							tbFile = GetUniqueFileUrl(Project.ExportingFolder.AddFile(termbase.Name, TBXFile.Extension));
							((TbxController)cont).Url = tbFile;
							cont.Export();
							bundle.AddFile(tbFile);
							additionalFiles.Add(tbFile);
						} else {
							IUrl srcDbFile = termbase.SourceUrl;
							tbFile = GetUniqueFileUrl(Project.ExportingFolder.AddFile(termbase.Name, Termbase.Extension));
							FileSystemManager.Copy(srcDbFile, tbFile);

							using (System.IO.Stream fr = FileSystem.Shared.OpenFile(tbFile))
							{
								bundle.AddFile(tbFile, fr, "application/octet-stream");
							}
							additionalFiles.Add(tbFile);
						}
					}
				}

				// A fresh property cache is created from the bundled template and named like the
				// project's cache file.
				IUrl tempProjUrl = new Url(Project.ExportingFolder.AddFile(Project.CacheUrl.GetFileNameAndExtension()));
				FileSystemManager.Copy(new Url(string.Format("resources:Databases/Template.{0}", ProjectPropertyCache.Extension)), tempProjUrl);

				// With more than one target language, the multilingual cache type is used.
				ProjectPropertyCache projCache = (TargetLanguages.Count > 1)?
					new MultiLingualProjectPropertyCache(tempProjUrl, Project.SourceLanguage, TargetLanguages):
					new ProjectPropertyCache(tempProjUrl, Project.SourceLanguage, TargetLanguages);

				{
					// A copy of the project XML is edited instead of the project itself.
					// TargetLanguage becomes the semicolon-joined list, for example "de;fr".
					IUrl tempXmlProj = new Url(Project.ExportingFolder.AddFile(Project.SourceUrl.GetFileNameAndExtension()));
					FileSystemManager.Copy(Project.SourceUrl, tempXmlProj);
					XmlDocument doc = new XmlDocument();
					doc.Load(tempXmlProj);

					doc.DocumentElement.SetAttribute("TargetLanguage", String.Join(";", TargetLanguages.ToArray()));

					// some files could get wiped out if we don't start from scratch
					doc.DocumentElement.RemoveChildren("ProjectFile");

					// delete all external connections
					doc.DocumentElement.RemoveChildren("TMConnection");
					doc.DocumentElement.RemoveChildren("TermConnection");

					// Keep track of which files we've already added
					List<IUrl> addedFiles = new List<IUrl>();
					// Keyed by the filter's file-filter attribute, so each distinct filter is
					// saved once.
					Dictionary<string, XmlDocument> filterDocs = new Dictionary<string, XmlDocument>();

					try
					{
						// Both the bundle cache and the project cache run in a transaction around
						// the whole loop. On an exception neither commit is reached, and the
						// bundle cache is still closed in the finally block.
						projCache.Connect();
						projCache.BeginTransaction();
						Project.BeginCacheTransaction();
						foreach (IUrl u in FilesToBundle)
						{
							IUrl bundledFile;
							XmlNode projFile;
							IUrl propsFile;

							IUrl fileToUse = null;
							if (u.HasExtensionIn(XliffFile.Extension))
							{
								fileToUse = u;
								// An XLIFF is read for its filter using the first target language.
								// In a multilingual project, the language part is stripped from
								// its name before the document path is derived.
								XmlDocument filterDoc = FilterController.GetFilterForExistingXliff(fileToUse, TargetLanguages[0]); // filter doc is the same for all languages
								if (filterDoc != null)
									filterDocs[filterDoc.DocumentElement.GetMadCapAttributeString("file-filter", string.Empty)] = filterDoc;
								if (Project.Languages.Count > 1)
									fileToUse = fileToUse.RemoveExtension().GetUrlWithoutLanguage().AddExtension(fileToUse.Extension);

								// The bundled document is the file the XLIFF was made from when
								// that file exists; otherwise it is the XLIFF itself.
								bundledFile = fileToUse.RemoveExtension().DoesExist()? fileToUse.RemoveExtension(): fileToUse;
							} else {
								// A non-XLIFF file is skipped when its .xlf companion is also
								// collected, because the XLIFF branch already bundles the
								// document.
								if (FilesToBundle.Where(file=>file.EqualsPlain(u.AddExtension("xlf"))).Count() > 0)
									continue;
								bundledFile = u;
							}

							ExecContext.LogStandard(string.Format("Adding file {0} to the bundle...", bundledFile.GetFileNameAndExtension()));

							// remove props extensions since they are never prefixed by a language
							if (bundledFile.HasExtensionIn(FileSystem.PropertyFileExtension))
								bundledFile = bundledFile.RemoveExtension();

							// Only bundle properties, skeletons and xliff files once
							if (!addedFiles.Contains(bundledFile))
							{
								addedFiles.Add(bundledFile);

								// Each distinct document gets one ProjectFile entry holding its
								// source and target paths, both relative to the project base.
								projFile = doc.DocumentElement.AddChild("ProjectFile");
								projFile.SetAttribute("Source", Project.BaseUrl, Project.GetSourceUrl(bundledFile));
								projFile.SetAttribute("Target", Project.BaseUrl, Project.GetTargetUrl(bundledFile));

								// add skl/props here
								if (bundledFile.DoesExist())
									bundle.AddFile(bundledFile);
								if (bundledFile.AddExtension("skl").DoesExist())
									bundle.AddFile(bundledFile.AddExtension("skl"));
								if (bundledFile.AddExtension(FileSystem.PropertyFileExtension).DoesExist())
								{
									bundle.AddFile(bundledFile.AddExtension(FileSystem.PropertyFileExtension));
									// The props file is stored twice: once at the bundled path and
									// once at the full source path.
									bundle.AddFile(Project.GetSourceUrl(bundledFile).AddExtension(FileSystem.PropertyFileExtension)); // Backup with full source path
									// The props skeleton holds the override image.
									// Language-specific versions are added only when they differ
									// from this one and exist.
									propsFile = bundledFile.AddExtension(FileSystem.PropertyFileExtension).AddExtension("skl");
									bundle.AddFile(propsFile); // override image
									foreach (var language in TargetLanguages)
									{
										IUrl languagePropsFile = bundledFile.GetLanguageUrl(language).AddExtension(FileSystem.PropertyFileExtension).AddExtension("skl");
										if (languagePropsFile.Equals(propsFile) == false && languagePropsFile.DoesFileExist())
											bundle.AddFile(languagePropsFile); // override image
									}
								}

								bundle.AddFile(Project.GetSourceUrl(bundledFile));

								foreach (var language in TargetLanguages)
								{
									if (bundledFile.HasExtensionIn(LingoProject.ImageExtensionList))
									{
										IUrl languageImage = bundledFile.GetLanguageUrl(language);
										if (languageImage.DoesExist())
										{
											// also add overlaid image per target language
											bundle.AddFile(languageImage);
										}
									}

									// The status is read before the project marks the file
									// SentForTranslation. A file that was already
									// SentForTranslation is recorded as Untranslated in the bundle
									// cache.
									FileTranslationStatus status = Project.GetTranslationStatus(bundledFile, language);

									// it's going to be re-extracted so we want it to be pristine un-starred as well
									if (status.ToString() == FileTranslationStatus.SentForTranslation.ToString())
										status = FileTranslationStatus.Untranslated;  // don't bang on it!
									Project.SetTranslationStatus(bundledFile, FileTranslationStatus.SentForTranslation, language);

									// Segment counts come from the file's segmentCount property
									// for that language, parsed as an integer.
									projCache.AddFile(bundledFile.ToRelative(Project.TargetFolder), int.Parse(Project.LookupFileProperty(bundledFile, "segmentCount", language).ToString()), language);
									projCache.SetTranslationStatus(bundledFile.ToRelative(Project.TargetFolder), status, language);
								}
							}

							// When a multilingual project is bundled for only one language, the
							// XLIFF is moved to its language-free name for the add and then moved
							// back.
							if (TargetLanguages.Count == 1 && Project.Languages.Count > 1 && fileToUse != null)
							{
								FileSystem.Shared.Move(u, fileToUse);
								bundle.AddFile(fileToUse);
								FileSystem.Shared.Move(fileToUse, u);
							}
							else
								bundle.AddFile(u);
						}
						projCache.CommitTransaction();
						Project.CommitCacheTransaction();
					}
					finally
					{
						projCache.Close();
					}

					// add filters
					foreach (var filterName in filterDocs.Keys)
					{
						XmlDocumentWrapper.Save(filterDocs[filterName], Project.ExportingFolder.AddFolder("Filters").AddFile(filterName, FilterController.FilterExtension));
						bundle.AddFile(Project.ExportingFolder.AddFolder("Filters").AddFile(filterName, FilterController.FilterExtension));
					}
					FileSystem.Shared.DeleteFolder(Project.ExportingFolder.AddFolder("Filters"));
					// Marks the project XML as belonging to a Lingo bundle.
					XmlNode bundleNode = doc.DocumentElement.AddChild("LingoBundle");
					bundleNode.SetAttributeString("isLingoBundle", true.ToString());

					// add the project cache with this stuff
					projCache.SetProjectFiles(addedFiles);
					XmlDocumentWrapper.Save(doc, tempXmlProj);
					bundle.AddFile(tempXmlProj);
					bundle.AddFile(tempProjUrl);

					bundle.Close(); // after this point, our zip is to be considered done

					// The temporary TM, termbase and project copies are only removed after the
					// package is closed.
					foreach (var u in additionalFiles)
						FileSystemManager.TryDeleteFile(u);
					FileSystemManager.TryDeleteFile(tempProjUrl);
					FileSystemManager.TryDeleteFile(tempXmlProj);
				}
			}

			// A missing output file is reported to callers as a null GeneratedBundle.
			if (!GeneratedBundle.DoesFileExist())
				GeneratedBundle = null;
		}

		/// <summary>
		/// Appends _0, _1 and so on until a free name is found. For example, if tm.tmx and tm_0.tmx
		/// both exist, the result is tm_1.tmx. A path that does not exist is returned as is.
		/// </summary>
		private IUrl GetUniqueFileUrl(IUrl theFile)
		{
			if (!theFile.DoesFileExist())
				return theFile;

			int i = 0;
			while (theFile.ToFolder().AddFile(theFile.GetFileName() + "_" + i, theFile.Extension).DoesFileExist())
				i++;

			return theFile.ToFolder().AddFile(theFile.GetFileName() + "_" + i, theFile.Extension);
		}

		private void MakeBundle()
		{
			if (!Project.ExportingFolder.DoesDirectoryExist())
				FileSystemManager.CreateDirectory(Project.ExportingFolder);

			GeneratedBundle = Project.NewBundleUrl;
			// Scratch folder for exported TMX/TBX files, named after the bundle plus "_Resources".
			// Its zip is saved beside it, and the folder is removed at the end.
			IUrl resourcePath = Project.ExportingFolder.AddFolder(Project.NewBundleUrl.NameWithoutExtension + "_Resources");
			using (var bundle = new ZipFile(Project.NewBundleUrl.ToFileSystemPath()))
			{
				ExecContext.LogStandard("Adding files to the bundle...");
				// Only existing files without skl or props extensions are zipped, and each
				// distinct URL is handled once.
				foreach (IUrl u in FilesToBundle.Where(a=>(a.HasExtensionIn("skl;props") == false) && a.DoesFileExist()).Distinct())
				{
					if (u.HasExtensionIn("skl;props"))
						continue;

					foreach(var language in this.TargetLanguages)
					{
						IUrl statusUrl = u;
						// If no status exists at the URL for this language, the language-free URL
						// is used instead.
						if (Project.GetTranslationStatus(u, language) == null)
							statusUrl = statusUrl.GetUrlWithoutLanguage(); // handle bundles made before the text freeze so we could have everything at the proper URL
						Project.SetTranslationStatus(statusUrl, FileTranslationStatus.SentForTranslation, language);
					}

					Url relative = u.ToFolder().ToRelative(Project.TargetFolder);
					// Entries go into a folder named after the bundle, followed by the file's
					// folder relative to the target folder. For example, bundle Pack and folder
					// docs give Pack/docs.
					string lfsPath =  string.Format("{0}/{1}", Project.NewBundleUrl.NameWithoutExtension, relative.ToString());
					if (u.HasExtensionIn(LingoProject.ImageExtensionList))
                    {
						// on image files bundle the output image
						if (GeneratedLocalizedImages != null && GeneratedLocalizedImages.Contains(u)) {
							// this image was generated per target language and is added as is
							bundle.AddFile(u.ToFileSystemPath(), lfsPath);
						} else {
							// Images that were not generated get a per-language copy, made from
							// the image when missing, and each copy is zipped.
							foreach (var language in this.TargetLanguages)
							{
								IUrl languageImage = u.GetLanguageUrl(language);
								if (languageImage.DoesExist() == false)
									FileSystem.Shared.Copy(u, languageImage);
								bundle.AddFile(languageImage.ToFileSystemPath(), lfsPath);
							}
						}
					}
                    else
                        bundle.AddFile(u.ToFileSystemPath(), lfsPath);
				}

				// The resources zip is only created when at least one requested TM connection or
				// termbase exists.
				if (mIncludeTM || mIncludeTermbase) {
					if ((mIncludeTM && Project.ProjectTMController.TMConnections.Count > 0)
						|| (mIncludeTermbase && Project.ProjectTermbaseController.ReferenceTermbases.Count() > 0)) {
						using (ZipFile sub = new ZipFile(resourcePath.AddExtension("zip").ToFileSystemPath())) {
							if (mIncludeTM) {
								ExecContext.LogStandard("Adding TM(s) to the bundle...");
								for (int i = 0; i < Project.ProjectTMController.TMConnections.Count; i++) {
									// Here every TM connection, local or not, is exported to TMX
									// and stored at the root of the resources zip.
									IUrl tmxFileUrl = GetUniqueFileUrl(resourcePath.AddFile(Project.ProjectTMController.TMConnections[i].DatabaseName, TMXFile.Extension));
									TMXExportController controller = new TMXExportController(Project.ProjectTMController, Project.ProjectTMController.TMConnections[i].ConnectionUrl, tmxFileUrl);
									controller.Export();
									sub.AddFile(tmxFileUrl.ToFileSystemPath(), string.Empty);
								}
							}

							if (mIncludeTermbase) {
								ExecContext.LogStandard("Adding Termbase(s) to the Lingo bundle...");
								foreach (Termbase termbase in Project.ProjectTermbaseController.ReferenceTermbases) {
									TBXExportController cont = new TBXExportController();
									((TbxController)cont).Termbase = termbase;
									((TbxController)cont).Url = GetUniqueFileUrl(resourcePath.AddFile(termbase.Name, TBXFile.Extension));

									cont.Export();

									sub.AddFile(((TbxController)cont).Url.ToFileSystemPath(), string.Empty);
								}
							}
							sub.Save();
						}
					}
				}

				// Generated localized images are deleted once the bundle is saved, since the zip
				// now holds them.
				bundle.Save();

				// Make sure to delete these since our local copies are now redundant
				if (GeneratedLocalizedImages != null) {
					foreach (var u in GeneratedLocalizedImages) {
						FileSystem.Shared.DeleteFile(u);
					}
				}
			}

			if (!GeneratedBundle.DoesFileExist())
				GeneratedBundle = null;

			FileSystem.Shared.TryDeleteFolder(resourcePath);
		}

		/// <summary>
		/// Finds the row whose id is the StatisticsRow name and parses its first cell as the
		/// segment count. It returns 0 when there is no node or row, when the row has fewer than
		/// two cells, or when the text is not a number.
		/// </summary>
		protected int ReadSegmentCountFromNode(XmlNode node, StatisticsRow row)
		{
			if (node == null)
				return 0;
			XmlNode rowNode = node.LookupDecendantWithId(row.ToString());
			if (rowNode == null)
				return 0;
			XmlNodeList children = rowNode.LookupDecendants("td");
			if (children == null || children.Count < 2)
				return 0;
			return children[0].InnerText.GetIntValue(0);
		}

		/// <summary>
		/// Same lookup as ReadSegmentCountFromNode, but it reads the second cell, the word count.
		/// </summary>
		protected int ReadWordCountFromNode(XmlNode node, StatisticsRow row)
		{
			if (node == null)
				return 0;
			XmlNode rowNode = node.LookupDecendantWithId(row.ToString());
			if (rowNode == null)
				return 0;
			XmlNodeList children = rowNode.LookupDecendants("td");
			if (children == null || children.Count < 2)
				return 0;
			return children[1].InnerText.GetIntValue(0);
		}

		/// <summary>
		/// Builds a mismatches section with one row per missing entry, holding the escaped file
		/// path and the XPath of the first missing node. The section is inserted directly after the
		/// report's summary element.
		/// </summary>
		protected override void HandleMissingNodes()
		{
			XmlNodeCreator creator = new XmlNodeCreator("div");
			creator.OuterXml = string.Format("<div class=\"mismatches\" id=\"mismatches\"><h3>{0}</h3><table><thead><tr><th>{1}</th><th>{2}</th></tr></thead><tbody/></table></div>", "Files with missing or empty segments", "File", "XPath of first missing node");

			XmlNode node = creator.Node;
			XmlNode display = node.SelectSingleNode("//table[1]/tbody[1]");
			foreach (KeyValuePair<IUrl, string> missing in MissingNodes)
			{
				XmlNodeCreator tr = new XmlNodeCreator("tr");
				tr.AppendInnerXml(string.Format("<td>{0}</td><td>{1}</td>", XmlNodeCreator.ToXmlText(missing.Key.ToFileSystemPath()), missing.Value));
				display.AppendChild(tr.Node);
			}

			XmlNode mismatchKey = Report.DocumentElement.LookupDecendantWithId("summary");
			mismatchKey.ParentNode.InsertAfter(Report.ImportNode(node, true), mismatchKey);
		}

		protected override Dictionary<string, int> ProcessStringMap(LingoStringMap lingoStringMap)
		{
			// The XLIFF is built for the current pass's target language. A fresh duplicate
			// dictionary means duplicates are counted within this file only.
			XliffFile xlf = XliffFile.GetXliff(lingoStringMap.SourceUrl, Project.SourceLanguage, mCurTarget, null);			
			Dictionary<string, int> projectDup = new Dictionary<string, int>(); // for counting duplicates
			return ProcessXliff(xlf, projectDup);
		}
		
		protected override void ProcessResource(IUrl url)
		{
			// Resources are not analysed; they are only queued for bundling.
			this.FilesToBundle.Add(url);
		}

		/// <summary>
		/// Computed once and then reused. Props, skl and xlf files are excluded, so only source
		/// documents are gathered.
		/// </summary>
		protected override System.Collections.Generic.IEnumerable<IUrl> GatherFiles()
		{
			if (GatheredFiles != null)
				return GatheredFiles;
			GatheredFiles = Project.CollectSourceFiles()
				.Where(u => u.HasExtensionIn("props;skl;xlf") == false)
				.Select(u => (IUrl) u);
			return GatheredFiles;
		}

		protected override void ProcessSuggestion(ITokenizedString source, ITranslationSuggestion suggestion, Action<SegmentStatus> method)
		{
			base.ProcessSuggestion(source, suggestion, method);
			// Rank-100 suggestions are kept once each, after the base handling has run.
			if (suggestion != null && suggestion.Rank == 100 && !ExactMatchingSuggestions.Contains(suggestion))
			{
				ExactMatchingSuggestions.Add(suggestion);
			}
		}
	}
}
