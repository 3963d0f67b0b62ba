using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

using TELTATRO.AppKit;
using TELTATRO.CatapultD2HImportKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.DitaKit;
using TELTATRO.FilePackageKit;
using TELTATRO.FramePluginKit;
using TELTATRO.HtmlKit;
using TELTATRO.InDesignKit;
using TELTATRO.LingoMachineTranslationKit;
using TELTATRO.MifKit;
using TELTATRO.SqlKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
	public class ExportProjectController : Controller
	{
		IUrl mOriginalFile = null;
		XmlSegmenter mSegmenter = null;
		FramePlugin mPlugin = null;
		string mTargetLanguage;
		UrlList mCopiedFiles;

		protected FramePlugin Plugin
		{
			get
			{
				if (mPlugin != null)
					return mPlugin;

				// Create utility class with the FrameMaker plugin
				mPlugin = new FramePlugin();

				// Make sure the FrameMaker plugin is installed
				if (!mPlugin.CheckFrameMakerPluginInstalled())
					mPlugin.InstallFrameMakerPlugin();

				return mPlugin;
			}
		}

		public IUrl WorkingFolder { get; protected set; }

		private IEnumerable<IUrl> WorkingFiles
		{
			get
			{
				if (LingoProject == null)
					throw new ApplicationException();

				// use it without actually copying files until we actually need them
				return LingoProject.TargetProjectFiles;
			}
		}

		/// <summary>
		/// Returns the original project file. If not already known, try to to find it (may yield incorrect results
		/// if we pick the wrong one!)
		/// </summary>
		public IUrl OriginalProjectFile
		{
			get
			{
				if (mOriginalFile != null)
					return mOriginalFile;

				if (LingoProject == null)
					throw new ApplicationException();

				// The first working file is taken as the project file, so the result depends on
				// the order of TargetProjectFiles. It stays null when that list is empty.
				var e = WorkingFiles.GetEnumerator();
				if (e.MoveNext())
					mOriginalFile = e.Current;
				return mOriginalFile;
			}
		}

		public IUrl TargetFile { get; private set; }

		private LingoProject LingoProject { get; set; }

		public IUrl DestinationFolder { get; private set; }

		public IEnumerable<IUrl> DestinationFiles
		{
			get
			{
				return WorkingFiles.Select(u => u.ToReplacedPrefix(WorkingFolder, DestinationFolder));
			}
		}

		private object Argument { get; set; }

		public XmlSegmenter Segmenter
		{
			get
			{
				return mSegmenter ?? (mSegmenter = XmlSegmenter.Create(LingoProject.SourceLanguage));
			}
		}

		protected bool DoMakeZip { get; set; }

		public ExportProjectController(LingoProject proj, IUrl url)
			: this(proj, url, false, string.Empty)
		{
		}

		public ExportProjectController(LingoProject proj, IUrl url, bool zip, string targetLanguage)
		{
			LingoProject = proj;
			DestinationFolder = url.ToFolder();
			TargetFile = url;
			mTargetLanguage = targetLanguage;
			DoMakeZip = zip;
		}

		public override object DoThreadedJob(object argument)
		{
			Argument = argument;
			try
			{
				Export();
			}
			catch (Exception e)
			{
				// The real exception is kept in ExecContext before the abort is thrown. The thrown
				// exception carries nothing about the cause.
				ExecContext.Abort = true;
				ExecContext.LastException = e;
				throw new ThreadUserAbortedException();
			}

			return true;
		}

		public void Export()
		{
			DisplayMessageIfTrial(); ExecContext.LogStandard("Checking the received files...");
			ExecContext.SetProgress(0, 1);

			mCopiedFiles = new UrlList();
			FileSystem fs = new FileSystem { CopiedFiles = mCopiedFiles };
			fs.SetExcludeFilter(LingoProject.ExcludeFilter);

			if (!LingoProject.BaseUrl.IsSpecialFolder)
			{
				// if the files were collected from the project's BaseUrl
				// but BaseUrl is not known to be a special folder, we should exclude
				// any files and folders that are owned by source control folders

				// but exclude the SCC folders after we find all files to ignore
				fs.SetExcludeFilter2(null);
				// Filter2 is cleared while scanning, so the source-control folders are not hidden
				// from the very search that lists them. It is set again once they are in
				// ExcludeFolders.
				fs.ExcludeFolders.AppendUnique(fs.CollectFolders(LingoProject.BaseUrl, LingoProject.SourceControlFolderFilter,
					FileTreeOperation.AllDirectories));
				fs.SetExcludeFilter2(LingoProject.SourceControlFolderFilter);
			}

			//We need to make a temporary lingo project because all of the keyword query/concept code requires a lingoproject.baseurl or other
			//LingoProject attributes. The short translatable keywords are captured very late in the TMX parsing. So, the caching code for concepts is inside
			//of the baseurl and divides concepts incorrectly. It was just easier and less risky to create an entirely new lingoproject to get around the 
			//problem.
			LingoProject oldLingoProject = null;
			if (LingoProject.SupportsKeywords)
			{
				// UpdateKeywords swaps LingoProject for a temporary copy. Every export step below
				// runs against that copy until it is swapped back after the type switch.
				oldLingoProject = UpdateKeywords();
			}
			// Read after the swap, so this is the copy's target folder, not the original's.
			WorkingFolder = LingoProject.TargetFolder;

			if (LingoProject is PackageLingoProject)
				ExportPackageProject(fs);
			else if (LingoProject is CatapultLingoProject)
				ExportCatapultProject(fs);
			else if (LingoProject is DocToHelpLingoProject)
				ExportDocToHelpProject(fs);
			else if (LingoProject is MimicLingoProject)
				ExportMimicProject(fs);
			else if (LingoProject is QuantizedLingoProject)
			{
				if (LingoProject.IsLingoBundle)
					ExportLingoBundle();
				else
					ExportQuantizedProject(fs);
			}
			else if (LingoProject is DitaLingoProject)
				ExportDitaProject(fs);
			else if (LingoProject is FrameLingoProject)
				ExportFrameProject(fs, oldLingoProject.BaseUrl);
			else if (LingoProject is InDesignLingoProject)
				ExportInDesignProject(fs);
			else if (LingoProject is McappLingoProject)
				ExportMcappProject(fs);
			if (LingoProject.SupportsKeywords)
			{

				IUrl ConceptBaseFolder = LingoProject.BaseUrl;
				// The original project is restored and the copy's folder deleted. MarkExported
				// below therefore marks the original.
				LingoProject = oldLingoProject;
				FileSystem.Shared.TryDeleteFolder(ConceptBaseFolder);
			}

			LingoProject.MarkExported();

			if (DoMakeZip)
				ZipUpExported();
		}

		private void ExportLingoBundle()
		{
			using (var package = new FilePackage())
			{
				package.ReferenceFolder = LingoProject.BaseUrl;
				package.Create(TargetFile.AddExtension(LingoProject.PackageExtension));

				foreach (var url in FileSystem.Shared.CollectFiles(LingoProject.BaseUrl, FileTreeOperation.AllDirectories))
					package.AddFile(url);

				package.Close();
			}
		}

		private void ExportMcappProject(FileSystem fs)
		{
			foreach (var wf in WorkingFiles) fs.CopyFileToFolder(wf, DestinationFolder);

			var strings = DestinationFolder.AddFolder("Resources").AddFolder("Strings");
			fs.TryCreateDirectory(strings);
			var mcstrings = fs.CollectFiles(WorkingFolder, "*.mcstrings",
				 TELTATRO.CoreKit.FileTreeOperation.AllDirectories);

			foreach (Url m in mcstrings)
			{
				var xlf = XliffFile.GetXliff(m, mTargetLanguage);
				xlf.Restore(strings.AddFile(m.Name));
			}

		}

		private void ZipUpExported()
		{
			CompressionKit.CompressionHelper.CompressFolder(DestinationFolder);
		}
		
		LingoProject UpdateKeywords()
		{
			ExecContext.LogStandard("Updating keywords");
			Url TempConceptFolder = Url.GenerateTemporaryDirectory("LINGOKEYWORD");
			//Make a copy of the lingo project so we can restore it when done

			var oldLingoProject = LingoProject;
			FileSystem.Shared.CopyContents(FileCopy.OverwriteIfNewer, LingoProject.BaseUrl, TempConceptFolder,
				"*.*", String.Empty, FileTreeOperation.AllDirectories, default(FolderCopy), ReadOnlyAction.AsConfigured,
				PostCopyAction.ClearReadOnly);
			// The copy is opened by the original project file's name inside the temporary folder.
			IUrl ProjectFile = TempConceptFolder.AddFileEscaped(LingoProject.SourceUrl.Name);

			// Reloading from the copied project file makes the keyword scan write its concept
			// caches under the temporary folder. The original project folder is left as it was.
			LingoProject = LingoProject.Create(ProjectFile);
			UpdateKeywordsConceptsController updateController = new UpdateKeywordsConceptsController(LingoProject, mTargetLanguage)
				{ ExecContext = this.ExecContext };
			updateController.ScanProject();

			return oldLingoProject;
		}
		
		private void ExportFrameProject(FileSystem fs, IUrl activeRoot)
		{
			ExecContext.SetStatus("Exporting...");

			// TargetFile is the same as WorkingFile if we are exporting to the working folder
			DestinationFolder = DestinationFolder.AddFolder(TargetFile.NameWithoutExtension);

			IUrl inputMif = OriginalProjectFile;
			IUrl outputMif = TargetFile = DestinationFolder.AddFileEscaped(TargetFile.Name).ToExtension(OriginalProjectFile.Extension);

			XliffFile xlf = XliffFile.GetXliff(inputMif, mTargetLanguage);
			if (xlf != null)
			{
				try
				{
					xlf.Restore(outputMif);
				}
				catch (Exception e)
				{
					LogEntry le = new LogEntry();
					le.Message = String.Format("There was an error exporting {0} to {1}. Please report to TorbeTra Software.",
						xlf.SourceUrl.Name, outputMif.Name);
					le.File = xlf.SourceUrl.ToFileSystemPath();
					le.Subsystem = "Xliff Restore";
					le.LongMessage = e.Message;
					ExecContext.LogException(le);
				}
			}
			else
			{
				ExecContext.LogStandard("Copying file: {0}", outputMif.ToFileSystemPath());
				fs.CopyFile(inputMif, outputMif, DeleteOldAction.AsConfigured,
					ReadOnlyAction.AsConfigured);
			}

			MifDocument mainXlfFileOutput = outputMif.LoadMifDocument();
			var graphicsToUpdate = mainXlfFileOutput.UpdateLinks(WorkingFolder);
			// Two progress steps per graphic: one before the restore and one after it.
			ExecContext.SetProgress(0, graphicsToUpdate.Count() * 2);

			foreach (var kv in graphicsToUpdate)
			{
				//Throw on abort?
				ExecContext.ThrowOnAborted();
				ExecContext.IncProgress(1);

				IUrl graphicsInput = kv.Key;
				IUrl graphicsOuput = kv.Value;
				IUrl tempGraphicsInput = null;
				IUrl tempGraphicsOuput = null;

				// A graphic outside the working folder is looked up under the working folder by
				// its name and mirrored into the destination.
				if (!WorkingFolder.IsPrefixOf(graphicsInput))
				{
					tempGraphicsInput = WorkingFolder.AddFolder(graphicsInput.Name);
					tempGraphicsOuput = tempGraphicsInput.ToReplacedPrefix(WorkingFolder, DestinationFolder);
				}
				else
				{
					tempGraphicsInput = graphicsInput;
					tempGraphicsOuput = graphicsOuput;
				}

				xlf = XliffFile.GetXliff(tempGraphicsInput, mTargetLanguage);
				if (xlf != null)
				{
					try
					{
						xlf.Restore(tempGraphicsOuput);
					}
					catch (Exception e)
					{
						LogEntry le = new LogEntry();
						le.Message = String.Format("There was an error exporting {0} to {1}. Please report to TorbeTra Software.",
							xlf.SourceUrl.Name, tempGraphicsOuput.Name);
						le.File = xlf.SourceUrl.ToFileSystemPath();
						le.Subsystem = "Xliff Restore";
						le.LongMessage = e.Message;
						ExecContext.LogException(le);
						// After a failed restore, the MIF handling and the second progress step
						// are skipped for that graphic.
						continue;
					}
				}
				else
				{
					if (tempGraphicsInput.DoesFileExist())
						fs.CopyFile(tempGraphicsInput, tempGraphicsOuput, DeleteOldAction.AsConfigured,
							ReadOnlyAction.AsConfigured);
				}

				ExecContext.IncProgress(1);

				// check for MIF 
				if (tempGraphicsOuput.DoesFileExist())
				{
					MifDocument mainXlfFileAFrameOutputSeek = tempGraphicsOuput.LoadMifDocument();

					ExportFrameExternalImages(mainXlfFileAFrameOutputSeek);

					// resave original MIF as FM with fixed links to AFrame image
					if (tempGraphicsOuput.HasExtensionIn("book;fm"))
						ConvertMifToBinary(fs, tempGraphicsOuput);
				}
			}

			// The main document's images are exported after all graphics. The save below then
			// replaces what Restore or the copy wrote at the start.
			ExportFrameExternalImages(mainXlfFileOutput);

			// overwrite inserted xliff files
			mainXlfFileOutput.Save(outputMif);

			// Only a book is converted to binary and then updated through the plugin; other
			// outputs stay as saved.
			if (outputMif.HasExtensionIn("book"))
			{
				// resave original MIF as FM with fixed links to AFrame image
				ConvertMifToBinary(fs, outputMif);

				//issue #70937
				//Bug in FramePlugin.UpdateBook which converts some extensions to ConditionedTextExcludeBinding (.cnp->.cng). 
				//This bug happens when opening a .mif book and saving it with a new name 
				this.Plugin.UpdateBook(outputMif);
			}
		}

		/// <summary>
		/// If the MIF has AFrame graphics, export those
		/// </summary>
		/// <param name="book"></param>
		private void ExportFrameExternalImages(MifDocument book)
		{
			ExecContext.LogStandard("Exporting...");
			string AFrameCategory = "AFrames";
			string FrameCategory = "Frame";
			string ImportObjectCatgeory = "ImportObject";
			string ImportObjectFileDi = "ImportObFileDI";
			string ImportObjectFile = "ImportObFile";

			// Only ImportObject nodes nested as AFrames, then Frame, then ImportObject are
			// considered.
			var importObjects = (from aframe in book.RootNode.CollectChildNodesByTagName(AFrameCategory)
						   from frame in aframe.CollectChildNodesByTagName(FrameCategory)
						   from importObject in frame.CollectChildNodesByTagName(ImportObjectCatgeory)
						   select importObject)
						   .ToList();


			// Paths in the DI form are resolved against the original project file's folder. Plain
			// paths are used as written. Entries whose file does not exist are dropped.
			var diGraphics = from importObject in importObjects
							 let diFilename = importObject.GetChildStringValue(ImportObjectFileDi)
							 where !String.IsNullOrEmpty(diFilename)
							 let cnv = new MifDIPath2UrlConverter(diFilename)
							 let img = new Url(OriginalProjectFile.ToFolder(),cnv.UrlSource)
							 where img.DoesFileExist()
							 select new { importObject = importObject, Image = img };

			var nondiGraphics = from importObject in importObjects
								let filename = importObject.GetChildStringValue(ImportObjectFile)
								where !String.IsNullOrEmpty(filename)
								let nondiimg = new Url(filename)
								where nondiimg.DoesFileExist()
								select new { importObject = importObject, Image = nondiimg };

			foreach (var graphic in nondiGraphics.Union(diGraphics))
			{
				var image = graphic.Image;
				// Every image goes flat into DestinationFolder under its own name, whatever folder
				// it came from.
				IUrl imageTarget = DestinationFolder.AddFileEscaped(image.Name);
				FileSystem.Shared.CopyFile(image, imageTarget, DeleteOldAction.AsConfigured,
					ReadOnlyAction.AsConfigured);
			}

		}
		private void ConvertMifToBinary(FileSystem fs, IUrl f)
		{
			// The conversion writes a temporary file beside the MIF, which then replaces the MIF.
			// The lock file named after the temporary output is removed last.
			IUrl binaryOutput = Url.GenerateTemporary(f.ToFolder(), "MC_", f.Extension);
			ExecContext.LogStandard("Converting file: {0}", binaryOutput.ToFileSystemPath());
			Plugin.ConvertToFm(f, binaryOutput, true, false);
			fs.DeleteFile(f);
			fs.TryMoveFile(binaryOutput, f);
			fs.TryDeleteFile(new Url(binaryOutput.ToString() + ".lck"));
		}

		private void ExportDitaProject(FileSystem fs)
		{
			ExecContext.LogStandard("Exporting...");

			// For DITA, the target URL itself serves as the destination folder.
			DestinationFolder = TargetFile;

			DitaLingoProject proj = LingoProject as DitaLingoProject;

			foreach (var map in proj.Ditamaps)
				ExportDitaMap(map, fs);
		}

		private void ExportDitaMap(DitamapDitaXmlFile map, FileSystem fs)
		{
			XDocument doc;

			var xrefXLinkedFiles = new UrlList();

			// collect all files referens by the map
			ExecContext.SetProgress(0, map.ReachableFiles.Count());
			foreach (IUrl wf in map.ReachableFiles)
			{
				ExecContext.ThrowOnAborted();
				ExecContext.IncProgress();

				IUrl outputurl = wf.ToReplacedPrefix(WorkingFolder, DestinationFolder);

				XliffFile xlf = this.LingoProject.GetXliffFile(wf, mTargetLanguage);
				xlf.Restore(outputurl);
				try
				{
					// The restored file is reparsed only to collect its href targets. A file that
					// does not parse is logged with its line number, and its links are skipped.
					doc = new XDocument().Load(outputurl);
				}
				catch (XmlException ex)
				{
					LogEntry le = new LogEntry();
					le.Message = String.Format("Bad XML in {0}", outputurl.ToUIString());
					le.File = outputurl.ToFileSystemPath();
					le.Subsystem = "Exporter";
					le.LineIndex = ex.LineNumber;
					ExecContext.LogException(le);
					continue;
				}

				IEnumerable evalResult = doc.Root.XPathEvaluate("//@href") as IEnumerable;
				foreach (XAttribute att in evalResult.Cast<XAttribute>())
				{
					// Each href is resolved against the topic's folder and its fragment dropped,
					// so "topic.dita#sec" becomes topic.dita. Only existing local files are kept,
					// each once.
					Url url = new Url(wf.ToFolder(), att.Value);
					url.Fragment = null;
					if (url.IsLocalFile && url.DoesFileExist())
						xrefXLinkedFiles.AddUnique(url);
				}
			}


			// copy files to destination folder
			foreach (IUrl wf in xrefXLinkedFiles)
			{
				IUrl outputurl = wf.ToReplacedPrefix(WorkingFolder, DestinationFolder);
				fs.CopyFile(wf, outputurl, DeleteOldAction.AsConfigured, ReadOnlyAction.AsConfigured);
				CleanupXmlFile(fs, outputurl);
			}

			// and save ditamap
			IUrl outputMapUrl = map.SourceUrl.ToReplacedPrefix(WorkingFolder, DestinationFolder);
			// The map is written from the loaded map object, not through XLIFF, after all topics.
			map.Save(outputMapUrl);
		}

		private void UpdateImage(FileSystem fs, XliffFile xlf, IUrl image, IUrl destination)
		{
			// no modification? undo the xliff mod
			if (xlf == null || xlf.Count == 0)
			{
				if (!image.Equals(destination))
				{
					if (image.GetLanguageUrl(mTargetLanguage).DoesFileExist())
						fs.CopyFile(image.GetLanguageUrl(mTargetLanguage), destination);
					else
						fs.CopyFile(image, destination);
				}

				// copy PNG property if exists
				IUrl imgSrc = image.AddExtension(FileSystem.PropertyFileExtension);
				if (imgSrc.DoesFileExist())
				{
					IUrl imgDst = destination.AddExtension(FileSystem.PropertyFileExtension);
					fs.CopyFile(imgSrc, imgDst);
					CleanupXmlFile(fs, imgDst);
				}
			}

			// A non-null but empty XLIFF still runs Restore after the copy above.
			if (xlf != null)
			{
				try
				{
					xlf.Restore(destination);
				}
				catch (Exception e)
				{
					LogEntry le = new LogEntry();
					le.Message = String.Format("There was an error exporting {0} to {1}. Please report to TorbeTra Software.",
						xlf.SourceUrl.Name, destination.Name);
					le.File = xlf.SourceUrl.ToFileSystemPath();
					le.Subsystem = "Xliff Restore";
					le.LongMessage = e.Message;
					ExecContext.LogException(le);
				}
			}
		}

		private void ExportDocToHelpProject(FileSystem fs)
		{
			// copy ptojec to Exporting folder
			// and collecting files to copy after update
			FileSystem.Shared.CopyContents(FileCopy.OverwriteIfNewer,
				this.LingoProject.TargetFolder,
				this.LingoProject.TargetFolder.ToFolder().AddFolder("Exporting"), null, null, FileTreeOperation.AllDirectories, FolderCopy.MakeSubFolder);

			WorkingFolder = this.LingoProject.TargetFolder.ToFolder().AddFolder("Exporting");
			UrlList files = fs.CollectFiles(WorkingFolder, "*", FileTreeOperation.AllDirectories);
			DestinationFolder = DestinationFolder.AddFolder(TargetFile.NameWithoutAnyExtensions());
			foreach (Url u in files)
				ProcessFileQuantized(u, fs);

			// remove TorbeTra group atr
			var xhtmlfiles = fs.CollectFiles(DestinationFolder, "*", FileTreeOperation.AllDirectories).FindFilesWithExtensionIn(FileExtensions.DocToHelpXmlTopics);
			foreach (Url file in xhtmlfiles)
			{
				var xhtml = new System.Xml.XmlDocument();
				xhtml.Load(file.ToFileSystemPath());
				List<XmlAttribute> toRemove = new List<XmlAttribute>();
				foreach (XmlAttribute attr in xhtml.DocumentElement.Attributes)
				{
					// Attributes on the root element whose local name or prefix equals the tool's
					// namespace name are removed.
					if (attr.LocalName == "TorbeTra" || attr.Prefix == "TorbeTra")
						toRemove.Add(attr);
				}
				foreach (XmlAttribute attr in toRemove)
					XmlNodeWrapper.RemoveAttribute(xhtml.DocumentElement, attr.Name);
				// iF TorbeTra:paracat appear B/E, should write &nbsp; intead
				var allParas = XmlNodeWrapper.LookupDecendants(xhtml.DocumentElement, "p");
				foreach (XmlNode node in allParas)
				{
					// Empty paragraphs get an &nbsp; entity, so none is written out empty.
					if (String.IsNullOrEmpty(node.InnerXml))
						node.InnerXml = "&nbsp;";
				}
				XmlDocumentWrapper.SaveWithDocType(xhtml, "html", file);
			}
			// delete exporting folder
			FileSystem.Shared.TryDeleteFolder(LingoProject.TargetFolder.ToFolder().AddFolder("Exporting"));
		}
		
		private void ExportQuantizedProject(FileSystem fs)
		{
			ExecContext.LogStandard("Exporting...");

			fs.SetExcludeFilter(BuildExcludeFilter());

			// TargetFile is the same as WorkingFile if we are exporting to the working folder
			DestinationFolder = DestinationFolder.AddFolder(TargetFile.NameWithoutExtension);
			TargetFile = DestinationFolder.AddFileEscaped(OriginalProjectFile.Name).ToExtension(OriginalProjectFile.Extension);

			if (!DestinationFolder.DoesDirectoryExist())
				fs.CreateDirectory(DestinationFolder);

			// Three steps per working file: one here and one or two in ProcessFileQuantized.
			// Images use only two. Files under a wildcard entry add their own steps.
			ExecContext.SetProgress(0, WorkingFiles.Count() * 3);
			foreach (IUrl u in WorkingFiles)
			{
				ExecContext.ThrowOnAborted();
				ExecContext.IncProgress();
				// wildcard? export all files
				if (u.GetFileName().StartsWith("*"))
				{
					fs.SetExcludeFilter(string.Empty);

					UrlList files = fs.CollectFiles(u.ToFolder(), "*", FileTreeOperation.AllDirectories);
					foreach (Url f in files)
					{
						if (f.HasExtensionIn("xlf") && f.IsInternalXliff())
							continue;
						if (f.HasExtensionIn("skl"))
							continue;
						if (f.HasExtensionIn("xml") && f.RemoveExtension().HasExtensionIn("ppt"))
							continue;

						ProcessFileQuantized(f, fs);
					}

					fs.SetExcludeFilter(BuildExcludeFilter());
				}
				else
				{
					ProcessFileQuantized(u, fs);
				}
			}
		}

		private void ProcessFileQuantized(IUrl u, FileSystem fs)
		{
			// if the input file is not to be exported to the main folder, we should replace it with the exported counterpart
			IUrl destFile = u.ToReplacedPrefix(WorkingFolder, DestinationFolder);
			XliffFile xlf;

			ExecContext.IncProgress();
			xlf = XliffFile.GetXliff(u, mTargetLanguage);
			if (xlf != null)
			{
				xlf.IsDocToHelpFile = this.LingoProject is DocToHelpLingoProject;
			}
			// topic links in DocToHelp projects are not stored in the filename list
			// we may treat well defined IS filename extensions as export targets
			if (u.HasExtensionIn(LingoProject.ImageExtensionList))
			{
				//Issue 41178: This code is to determine if the url is a localized version of an image (button_de.png), if it is that means that the original file (button.png) was already there. 
				//If the original file is there, we want to skip this section of code.
				if (u.GetUrlWithoutLanguage().Name != u.Name && u.GetUrlWithoutLanguage().DoesExist())
				{
					if (this.LingoProject.Languages.Where(lang => u.NameWithoutExtension.EndsWith(lang)).Count() > 0)
						return;
				}
				UpdateImage(fs, xlf, u, destFile);
			}
			else
			{
				ExecContext.IncProgress();
				// A file is restored only when its destination does not exist yet. Bilingual files
				// take the next branch, which deletes the destination and restores again.
				if (xlf != null && !destFile.DoesFileExist())
				{
					// TargetFile follows each restored file in turn.
					TargetFile = xlf.Restore(destFile);
					//if the file is a DocToHelp xml topic, then run the xsl to change the code format structure.
					if (xlf.IsDocToHelpFile && TargetFile.HasExtensionIn(FileExtensions.DocToHelpXmlTopics))
					{
						DocToHelpLingoProject.ProcessDocToHelpXml(TargetFile);
					}

					if (u.HasExtensionIn(FrameLingoProject.TranslationCandidateExtensions))
					{
						// load original Mif and review all images and special import file
						MifDocument mainXlfFileOutput = destFile.LoadMifDocument();
						ExportFrameExternalImages(mainXlfFileOutput);

						// resave every MIF as FM with fixed links to AFrame image
						if (!u.HasExtensionIn("mif"))
							ConvertMifToBinary(fs, destFile);
					}

					// Restored XML that is not XLIFF is cleaned. Bilingual files also lose the
					// tool's attributes and whitespace formatting, and they are not indented.
					if (!TargetFile.HasExtensionIn(XliffFile.ExtensionList) &&
					   XmlDocumentWrapper.IsXmlFile(TargetFile))
					{
						if (TargetFile.HasExtensionIn(LingoProject.BilingualExtensionList))
						{
							XmlWriterSettings settings = new XmlWriterSettings
							{
								NewLineOnAttributes = false,
								NewLineHandling = NewLineHandling.Replace,
								Indent = false
							};

							CleanupXmlFile(fs, TargetFile, true, settings, false);
						}
						else
						{
							CleanupXmlFile(fs, TargetFile);
						}
					}
				}
				else if (xlf != null && u.HasExtensionIn(LingoProject.BilingualExtensionList))
				{
					if (destFile.DoesFileExist())
						fs.DeleteFile(destFile, true);

					TargetFile = xlf.Restore(destFile);
					if (!TargetFile.HasExtensionIn(XliffFile.ExtensionList) &&
					   XmlDocumentWrapper.IsXmlFile(TargetFile))
					{
						XmlWriterSettings settings = new XmlWriterSettings
						{
							NewLineOnAttributes = false,
							NewLineHandling = NewLineHandling.None,
							Indent = false
						};

						CleanupXmlFile(fs, TargetFile, true, settings, false);
					}
				}
				else
				{
					// quantized view like *.h needs everything de-split as well
					if (XmlDocumentWrapper.IsXmlFile(u))
					{
						fs.CopyFile(u, destFile, DeleteOldAction.AsConfigured, ReadOnlyAction.AsConfigured);
						CleanupXmlFile(fs, destFile);
					}
					else if (xlf != null && u.HasExtensionIn("xlf"))
					{
						fs.CopyFile(xlf.SourceUrl, destFile);
					}
					else
					{
						fs.CopyFile(u, destFile);
					}
				}
			}
		}

		private string BuildExcludeFilter()
		{
			StringList excludeList = new StringList(';');

			excludeList.Add(".DS*"); // HACK: exclude other OS hidden directories
			excludeList.Add("._*");

			foreach (IUrl manifestEntry in LingoProject.TargetProjectFiles)
				excludeList.Add(manifestEntry.Name);

			return excludeList.ToString();
		}

		private void ExportMimicProject(FileSystem fs)
		{
			ExecContext.LogStandard("Exporting...");

			var originalEvaluator = fs.Evaluator;

			try
			{
				//It is not cheap to evaluate extensions on large numbers of files.
				//For Mimic, essentially the only files to export are topic html files.
				//I also need to exclude Thumbs.db because of a really weird bug
				//in .NET's implementation of their FilenameWildcardMatch function.
				//Thumbs.db actually matches on their algorithm for excluding Thumbs.db,
				//it is a serious flaw in their wildcard matching.
				FileSystem.CollectorDelegate eval = u =>
				!u.HasExtensionIn("props;skl;xlf") &&
				!u.Name.Equals("Thumbs.db");

				if (originalEvaluator == null)
					fs.Evaluator = eval;
				else
					fs.Evaluator = u => eval(u) && originalEvaluator(u);

				var files = fs.CollectFiles(WorkingFolder, "*.*", FileTreeOperation.AllDirectories);
				DestinationFolder = DestinationFolder.AddFolder(TargetFile.Name);

				var originalProjectUrl = OriginalProjectFile;

				TargetFile = DestinationFolder.AddFileEscaped(TargetFile.Name).ToExtension(OriginalProjectFile.Extension);

				ExecContext.SetProgress(0, files.Count * 2);
				foreach (Url wf in files)
				{
					ExecContext.ThrowOnAborted();
					ExecContext.IncProgress();

					// if the input file is not to be exported to the main folder, we should replace it with the exported counterpart (but don't modify the main mimov)
					var destFile = wf.Equals(OriginalProjectFile) ? TargetFile : wf.ToRelative(WorkingFolder).ToAbsolute(DestinationFolder);
					var xlf = XliffFile.GetXliff(wf, mTargetLanguage);

					ExecContext.IncProgress();
					if (xlf != null)
						xlf.Restore(destFile);
					else
					{
						fs.CopyFile(wf, destFile);

						ScrambleUrlIfTrial(destFile);
					}

					if (XmlDocumentWrapper.IsXmlFile(wf))
						CleanupXmlFile(fs, destFile);
				}
			}
			finally
			{
				fs.Evaluator = originalEvaluator;
			}
		}

		private void ExportPackageProject(FileSystem fs)
		{
			ExecContext.LogStandard("Exporting...");

			IUrl manifestUrl = WorkingFolder.AddFileEscaped("Manifest.limanifest");
			var files = XmlDocumentWrapper.LoadUrlList(manifestUrl);

			// When the manifest holds absolute paths outside the working folder, they are rebased
			// from the folder that holds "_Root.htm".
			if (files.Any(u => !u.IsRelative && !WorkingFolder.IsPrefixOf(u)))
			{
				IUrl brokenRoot = files.Where(u => u.Name == "_Root.htm").Select(u => u.ToFolder()).FirstOrDefault();
				IEnumerable<IUrl> fixedfiles = files.Select(u => u.ToReplacedPrefix(brokenRoot, WorkingFolder));
				files = new UrlList(fixedfiles);
			}

			IUrl originalProjectUrl = OriginalProjectFile;
			IUrl targetFileUrl = TargetFile;

			// if any of the files refer to HTML or PageLayout files, we should cleanup RoboHelp!=TorbeTra garbage
			string cleanupExtensions = string.Join(";",
				CatapultTopicFile.HtmlExtensionList,
				CatapultPageLayoutFile.ExtensionList
				);

			// export all files listed in the manifest into a new package
			ExecContext.SetProgress(0, files.Count * 2);
			// The package is built at the original project URL and moved to TargetFile at the end.
			using (var package = FileSystem.Shared.CreatePackage(originalProjectUrl))
			{
				package.ReferenceFolder = WorkingFolder;
				foreach (Url file in files)
				{
					ExecContext.ThrowOnAborted();
					ExecContext.IncProgress();

					var full = new Url(WorkingFolder, file);
					var xlf = XliffFile.GetXliff(full, mTargetLanguage);
					if (xlf == null)
					{
						// A file with no XLIFF is backed up before it may be changed in place.
						// After packaging, the backups are moved back, so the working folder gets
						// its own content again.
						fs.CopyFile(full, full.AddExtension("backup"));
						ScrambleUrlIfTrial(full);
					}
					else
					{
						// XLIFF files are restored in place, into the working folder, before being
						// packed.
						xlf.Restore();
					}

					if (full.HasExtensionIn(cleanupExtensions))
						CleanupXmlFile(fs, full);

					package.AddFile(full);
				}
			}

			// replace project with the new version of backup files
			var backedUpFiles = from outfile in files
						 let full = new Url(WorkingFolder, outfile)
						 let backup = full.AddExtension("backup")
						 where backup.DoesFileExist()
						 select new { FullPath = full, Backup = backup };

			foreach (var file in backedUpFiles)
			{
				ExecContext.ThrowOnAborted();
				ExecContext.IncProgress();
				fs.DeleteFile(file.FullPath, true);
				fs.MoveFile(file.Backup, file.FullPath);
			}

			// move to output project
			if (!DestinationFolder.DoesDirectoryExist())
				fs.CreateDirectory(DestinationFolder);
			fs.MoveFile(originalProjectUrl, targetFileUrl);
		}

		private void ExportInDesignProject(FileSystem fs)
		{
			ExecContext.LogStandard("Exporting...");

			// Find all indesign files in Lingo project
			IUrl sourceFolder = WorkingFolder.AddFolder(OriginalProjectFile.NameWithoutExtension);
			IUrl destFolder = DestinationFolder;

			fs.CreateDirectory(destFolder);
			UrlList files = fs.CollectFiles(sourceFolder, "*", FileTreeOperation.AllDirectories);
			UrlList foldersUpdated = new UrlList();

			// Initialize progress status bar
			ExecContext.SetProgress(0, files.Count * 2);

			// The archive goes to the job argument when that is a Url, or else the original file
			// name in the destination folder. A unique name keeps an existing archive from being
			// overwritten.
			IUrl newOutputFile = (Argument != null && Argument is Url) ? (Url)Argument : new Url(destFolder.ToFileSystemPath() + OriginalProjectFile.Name);
			newOutputFile = FileSystem.Shared.GenerateUniqueUrl(newOutputFile);
			using (Ionic.Zip.ZipFile outPackage = new Ionic.Zip.ZipFile(newOutputFile.ToFileSystemPath()))
			{
				// Copy files to updated folder while converting and cleaning them
				foreach (IUrl wf in files)
				{
					ExecContext.ThrowOnAborted();
					ExecContext.IncProgress();

					// Files that match the target are left out of the archive entirely.
					if (LingoProject.GetFileDiffStatus(wf) != XmlDiffStatus.SameAsTarget)
					{
						XliffFile xlf = XliffFile.GetXliff(wf, mTargetLanguage);
						IUrl destFile = wf.ToReplacedPrefix(sourceFolder, destFolder);

						ExecContext.IncProgress();
						if (xlf != null)
						{
							// bring back the original XML
							try
							{
								xlf.Restore(destFile);
								SaveToZipHelper(outPackage, destFile, destFolder);
								// Folders of restored files are deleted after zipping, except the
								// destination root, since their content is in the archive.
								foldersUpdated.Add((Url)destFile.ToFolder());
							}
							catch (Exception e)
							{
								LogEntry le = new LogEntry();
								le.Message = String.Format("There was an error exporting {0} to {1}. Please report to TorbeTra Software.",
									xlf.SourceUrl.Name, destFile.Name);
								le.File = xlf.SourceUrl.ToFileSystemPath();
								le.Subsystem = "Xliff Restore";
								le.LongMessage = e.Message;
								ExecContext.LogException(le);
							}
						}
						else
						{
							// Keep non-Lingo files the same
							SaveToZipHelper(outPackage, wf, sourceFolder);
						}
					}
				}

				// Clean up old folders
				foreach (var updatedFolder in foldersUpdated)
				{
					if (updatedFolder.DoesExist() && !updatedFolder.Equals(destFolder))
					{
						//Delete old folders to prevent overwrite issues.
						FileSystem.Shared.TryDeleteFolder(updatedFolder);
					}
				}
			}
		}

		private void SaveToZipHelper(Ionic.Zip.ZipFile outPackage, IUrl itemToAdd, IUrl fromFolder)
		{
			ExecContext.LogStandard("Composing file : {0}", itemToAdd.Name);
			// The entry folder is the path with fromFolder and the file name removed. For example,
			// "C:/w/src/a/b.xml" with fromFolder "C:/w/src/" gives "a/".
			string saveAsFolder = itemToAdd.ToFileSystemPath().Replace(fromFolder.ToFileSystemPath(), "");
			saveAsFolder = saveAsFolder.Replace(itemToAdd.Name, "");

			outPackage.AddFile(itemToAdd.ToFileSystemPath(), saveAsFolder);
			// The archive is saved after every added file.
			outPackage.Save();
		}

		private void ExportCatapultProject(FileSystem fs)
		{
			ExecContext.LogStandard("Exporting...");

			// ensure CatapultProject will override the project set language with the current language
			(LingoProject as CatapultLingoProject).SetProjectLanguage(mTargetLanguage);

			// TargetFile is the same as WorkingFile if we are exporting to the working folder
			DestinationFolder = DestinationFolder.AddFolder(TargetFile.Name);
			IUrl inputProjectFile = OriginalProjectFile;
			IUrl outputProjectFile = TargetFile = DestinationFolder.AddFileEscaped(TargetFile.Name).ToExtension(OriginalProjectFile.Extension);
			fs.CopyFile(inputProjectFile, outputProjectFile);
			// Read-only is cleared so the later package step can rewrite the copied project file.
			fs.SetReadOnly(outputProjectFile, false);

			// copy project files
			IUrl inputProject = WorkingFolder.AddFolder("Project");
			IUrl outputProject = DestinationFolder.AddFolder("Project");

			// Remove reports folder from the files to check
			fs.ExcludeFolders.AddUnique(inputProject.AddFolder("Reports").ToUrl());

			fs.CreateDirectory(outputProject);
			IList<Url> files = fs.CollectFiles(inputProject, "*", FileTreeOperation.AllDirectories);
			ExecContext.SetProgress(0, files.Count * 2);

			// we should insert/replace translated files and copy anything else
			foreach (IUrl wf in files)
			{
				ExecContext.ThrowOnAborted();
				ExecContext.IncProgress();

				if (LingoProject.GetFileDiffStatus(wf) == XmlDiffStatus.SameAsTarget)
					continue;

				// if the input file is not to be exported to the main folder, we should replace it with the exported counterpart
				XliffFile xlf = XliffFile.GetXliff(wf, mTargetLanguage);
				IUrl destFile = wf.ToReplacedPrefix(inputProject, outputProject);

				ExecContext.IncProgress();
				if (xlf != null)
				{
					try
					{
						xlf.Restore(destFile);
						mCopiedFiles.AddUnique(destFile as Url);

					}
					catch (Exception e)
					{
						LogEntry le = new LogEntry();
						le.Message = String.Format("There was an error exporting {0} to {1}. Please report to TorbeTra Software.",
							xlf.SourceUrl.Name, destFile.Name);
						le.File = xlf.SourceUrl.ToFileSystemPath();
						le.Subsystem = "Xliff Restore";
						le.LongMessage = e.Message;
						ExecContext.LogException(le);
					}
				}
				else
				{
					fs.CopyFile(wf, destFile, DeleteOldAction.AsConfigured, ReadOnlyAction.AsConfigured);
				}
			}

			// copy content files
			IUrl inputContent = WorkingFolder.AddFolder("Content");
			IUrl outputContent = DestinationFolder.AddFolder("Content");
			fs.CreateDirectory(outputContent);
			files = fs.CollectFiles(inputContent, "*", FileTreeOperation.AllDirectories);
			ExecContext.SetProgress(0, files.Count * 2);

			// we should insert/replace translated files and copy anything else
			foreach (IUrl wf in files)
			{
				ExecContext.ThrowOnAborted();
				ExecContext.IncProgress();

				if (LingoProject.GetFileDiffStatus(wf) == XmlDiffStatus.SameAsTarget)
					continue;

				if (wf.HasExtensionIn(FileSystem.PropertyFileExtension))
				{
					// do not cleanup PNG or JPG or SVG property file
					IUrl img = wf.RemoveExtension();
					if (img.HasExtensionIn(LingoProject.ImageExtensionList))
					{
						// The property file of an existing image is skipped here, since
						// UpdateImage copies it with the image. Without the image, it is exported
						// like any other file.
						if (img.DoesFileExist()) continue;
						// else handle it as a property file!
					}
				}

				// if the input file is not to be exported to the main folder, we should replace it with the exported counterpart
				IUrl destFile = wf.ToReplacedPrefix(inputContent, outputContent);

				XliffFile xlf;
				try
				{
					xlf = XliffFile.GetXliff(wf, mTargetLanguage);
				}
				catch (System.Xml.XmlException e)
				{
					LogEntry le = new LogEntry();
					le.Message = String.Format("There was an error exporting {0} to {1}. Please report to TorbeTra Software.",
						wf.Name, outputContent.ToFileSystemPath());
					le.File = wf.ToFileSystemPath();
					le.Subsystem = "Xliff Restore";
					le.LongMessage = e.Message;
					ExecContext.LogException(le);
					continue;
				}
				ExecContext.IncProgress();
				if (wf.HasExtensionIn(LingoProject.ImageExtensionList))
				{
					//Issue 41178: This code is to determine if the url is a localized version of an image (button_de.png), if it is that means that the original file (button.png) was already there. 
					//If the original file is there, we want to skip this section of code.
					if (wf.GetUrlWithoutLanguage().Name != wf.Name)
					{
						if (this.LingoProject.Languages.Where(lang => wf.NameWithoutExtension.EndsWith(lang)).Count() > 0)
							continue;
					}
					UpdateImage(fs, xlf, wf, destFile);
				}
				else
				{
					if (xlf != null)
					{
						try
						{
							xlf.Restore(destFile);
							mCopiedFiles.AddUnique(destFile as Url);
						}
						catch (Exception e)
						{
							LogEntry le = new LogEntry();
							le.Message = String.Format("There was an error exporting {0} to {1}. Please report to TorbeTra Software.",
								xlf.SourceUrl.Name, destFile.Name);
							le.File = xlf.SourceUrl.ToFileSystemPath();
							le.Subsystem = "Xliff Restore";
							le.LongMessage = e.Message;
							ExecContext.LogException(le);
						}
					}
					else
						fs.CopyFile(wf, destFile, DeleteOldAction.AsConfigured, ReadOnlyAction.AsConfigured);
				}
			}

			// cleanup inserted Xliff files (in total)
			// cleanup master pages too
			IList<Url> targetFiles = fs.CollectFiles(DestinationFolder,
				string.Join(";", CatapultTopicFile.FilePatterns, CatapultMasterPageFile.FilePatterns, CatapultSnippetFile.FilePatterns,
				CatapultPageLayoutFile.FilePatterns, "*.mimov;*.miprj"), FileTreeOperation.AllDirectories);
			ExecContext.SetProgress(0, targetFiles.Count);

			foreach (IUrl targetFile in targetFiles)
			{
				ExecContext.ThrowOnAborted();
				ExecContext.IncProgress();

				CleanupXmlFile(fs, targetFile);
			}

			// generate packages.
			if (FileSystem.Shared.CollectFiles(
				inputProjectFile.ToFolder(),
				"*." + CatapultProject.FlarePackageExtensionList,
				FileTreeOperation.TopDirectoryOnly
			).Count > 0)
			{
				var packageCreator = new FilePackageCreator { SourceUrl = outputProjectFile };
				// we must move the original project to Export folder
				packageCreator.CreatePackage(DestinationFolder
					.AddFileEscaped(TargetFile.NameWithoutExtension)
					.AddExtension(CatapultProject.FlarePackageExtensionList), ExecContext);

				//Issue 33442.  This is a workaround.  `CreatePackage` above add's the source URI < as a base. When a FLAREPKG > is created and it's put into the destination project's folder
				//you can't create a package for that project.  To workaround this problem the < outputProjectFile > url is set to the < TargetFile > below
				//resulting in the FlareProj > correctly referencing itself.  And to prevent some cruft from building up, we use FileSystem to cleanup the stray Flarpkg and Flarproj that
				//may have been left alone in the output directory
				var cleanup = new FileSystem();
				// Everything in DestinationFolder except the new package is deleted, and
				// TargetFile then points at that package.
				cleanup.AddExcludeFilter(TargetFile.RemoveExtension().AddExtension(CatapultProject.FlarePackageExtensionList).Name);
				foreach (var folder in cleanup.CollectFolders(DestinationFolder))
					cleanup.DeleteFolder(folder);

				foreach (var file in cleanup.CollectFiles(DestinationFolder))
					cleanup.DeleteFile(file);

				TargetFile = outputProjectFile.RemoveExtension().AddExtension(CatapultProject.FlarePackageExtensionList);
			}
		}

		private void CleanupXmlFile(FileSystem fs, IUrl earl)
		{
			CleanupXmlFile(fs, earl, false);
		}

		private void CleanupXmlFile(FileSystem fs, IUrl earl, bool stripAttributes)
		{
			CleanupXmlFile(fs, earl, stripAttributes, new XmlWriterSettings(), true);
		}

		/// <summary>
		/// Defaults from the shorter overloads: no attribute stripping, default writer settings,
		/// whitespace kept.
		/// </summary>
		private void CleanupXmlFile(FileSystem fs, IUrl earl, bool stripAttributes,
			XmlWriterSettings settings, bool preserveWhiteSpace)
		{
			XDocument doc;
			try
			{
				doc = new XDocument().Load(earl);
			}
			catch (XmlException ex)
			{
				// Invalid XML is logged and left unchanged on disk.
				ExecContext.LogException("{0} is not a valid XML file and cannot be opened in {1}.", earl.Name, LingoProject.ExportApplicationName);
				return;
			}

			XName diff = XNamespace.Get(XmlDocumentWrapper.TorbeTraURI) + "diff";
			XName space = XNamespace.Xml + "space";

			// strip difference attributes
			foreach (XElement e in doc.Descendants())
			{
				// The diff and xml:space attributes are removed from every element.
				e.SetAttributeValue(diff, null);
				e.SetAttributeValue(space, null);
			}

			ScrambleIfTrial(doc);

			// Read-only is cleared so the save below can overwrite the file.
			if (earl.DoesFileExist())
				fs.SetReadOnly(earl, false);

			if (stripAttributes) // images are already validly encoded on read
			{
				IEnumerable evalResult = doc.XPathEvaluate("./@TorbeTra:* | //@TorbeTra:* | ./@xmlns:TorbeTra | //@xmlns:TorbeTra", Segmenter.NamespaceManager) as IEnumerable;
				foreach (XAttribute xa in evalResult.Cast<XAttribute>())
					xa.Remove();

				doc.Root.SetAttributeValue(XNamespace.Xmlns + "TorbeTra", null);
			}

			if (!preserveWhiteSpace)
			{
				// Reparsing the root's unformatted text drops whitespace-only nodes and anything
				// outside the root element, such as the declaration.
				doc = XDocument.Parse(doc.Root.ToString(SaveOptions.DisableFormatting));
			}

			doc.Save(earl, settings);
		}

		private void DisplayMessageIfTrial()
		{
			if (!GlobalVariables.InTrial)
				return;

			(new UserAssistent
			{ Caption = "Trial Mode", Message = "Lingo is in trial mode, so your content will be scrambled after export." }).ReportWarning();
		}

		private void ScrambleIfTrial(XDocument doc)
		{
			if (!GlobalVariables.InTrial)
				return;
		}

		private void ScrambleUrlIfTrial(IUrl url)
		{
			if (!GlobalVariables.InTrial)
				return;

			// Only XML files are reloaded and saved back.
			if (!XmlDocumentWrapper.IsXmlFile(url))
				return;

			XDocument doc = new XDocument().Load(url);
			ScrambleIfTrial(doc);
			doc.Save(url);
		}
	}
}
