/*
 * Segments eligible files under a source folder and writes the results back to the same files.
 * Segment collects files matching a static pattern list and works through them one by one. For
 * each file it checks for cancellation, advances progress, and skips listed bad files, non-XML
 * files and project-structure XML. It then loads the document, unwraps empty segments left from an
 * earlier pass, segments it and saves it back as XHTML. Segmenters are cached per lowercase
 * extension, and each saved file's segment count goes into SegmentedFiles.
 */
namespace TELTATRO.LingoProjectKit
{
	using System;
	using System.Xml;
	using System.Linq;
	using System.Collections.Generic;
	using TELTATRO.CoreKit;
	using TELTATRO.XmlKit;
	using TELTATRO.TextUtilitiesKit;
	using TELTATRO.CatapultProjectKit;

#region ProjectSegmenterController Class
	/// <summary>Controller to segment files in a given project</summary>
	public class ProjectSegmenterController : Controller
	{
		private string LanguageCode
		{
			get;
			set;
		}

		private IUrl SourceFolder
		{
			get;
			set;
		}

		/// <summary>
		/// Static and only built while null, so the list made by the first Segment call is reused
		/// by every later controller instance.
		/// </summary>
		public static IList<string> FilterList
		{
			get;
			private set;
		}

		// Keep track of segmented files and the number of segments created
		private IDictionary<IUrl, int> mSegmentedFiles;
		/// <summary>
		/// Maps each saved file to the segment count read from its root element, 0 when that
		/// attribute is absent; processing a file again overwrites its entry.
		/// </summary>
		public IDictionary<IUrl, int> SegmentedFiles
		{
			get
			{
				return mSegmentedFiles;
			}
			private set
			{
				mSegmentedFiles = value;
			}
		}

		private IDictionary<string, XmlSegmenter> Segmenters
		{
			get;
			set;
		}

		/// <summary>
		/// Files in this collection are skipped without being opened; the two-argument constructor
		/// supplies an empty list.
		/// </summary>
		public ICollection<IUrl> BadXmlFiles
		{
			get;
			set;
		}

		public IEnumerable<IUrl> ExcludeFolders
		{
			get;
			set;
		}

		public ProjectSegmenterController
		(
			IUrl sourceFolder,
			string languageCode
		)
			: this(sourceFolder, languageCode, new List<IUrl>())
		{
		}

		public ProjectSegmenterController
		(
			IUrl sourceFolder,
			string languageCode,
			ICollection<IUrl> badXmls
		)
		{
			SourceFolder = sourceFolder;
			LanguageCode = languageCode;

			SegmentedFiles = new Dictionary<IUrl, int>();
			Segmenters = new Dictionary<string, XmlSegmenter>();

			BadXmlFiles = badXmls;
		}

		/// <summary>
		/// Returns true whenever Segment finishes without throwing.
		/// </summary>
		public override object DoThreadedJob(object argument)
		{
			Segment();
			return true;
		}

		public virtual void Segment()
		{
			SetProgress2(-1, -1);
			ExecContext.SetStatus2("Segmenting files");

			// Find all the files that could be segmented, including snippets
			FileSystem fs = new FileSystem();
			fs.HiddenHandling = HiddenAttributeOperation.Ignore;
			if (ExcludeFolders != null) fs.ExcludeFolders.AddRange(ExcludeFolders.Cast<Url>());
			if (FilterList == null)
			{
				// Generate pattern-matching file list from known extensions
				FilterList = new List<string>();
				FilterList.Add(Url.ExtensionListToPatternList(CatapultTopicFile.ExtensionList));
				FilterList.Add("*.flmsp;*.blmsp");
				FilterList.Add("*.flsnp;*.blsnp");
				FilterList.Add("*.xml");

				//this is a workaround for single pass segmentation.
				FilterList.Add("*.flpgl;*.blpgl");
			}
			// The groups are joined with ';' so the collector gets one flat list, e.g.
			// "*.flmsp;*.blmsp;*.flsnp;*.blsnp;*.xml;...".
			string patternList = String.Join(";", FilterList.ToArray());

			UrlList files = fs.CollectFiles(SourceFolder, patternList);
			if (files != null && files.Count > 0)
			{
				SetProgress2(0, files.Count);

				XmlSegmenter segmenter;
				XmlDocument document;

				foreach (IUrl url in files)
				{
					// Check to see if this operation has been canceled
					ThrowOnAborted();

					IncProgress2(1);

					// Skip over files with an unusable XML structure
					if (BadXmlFiles.Contains(url))
					{
						ExecContext.LogStandard("Skipping invalid file: {0}", url.Name);
						continue;
					}

					if (XmlDocumentWrapper.IsXmlFile(url))
					{
						segmenter = GetSegmenterForFile(url);

						// Only .xml files go through the project-file checks; other XML files such
						// as snippets go straight to loading.
						if (url.HasExtensionIn("xml"))
						{
							if (url.Name == "_Meta.xml")
							{
								// Ignore project data file
								continue;
							}
							KnownXmlFileType fileType = XmlDocumentWrapper.GetFileType(url);
							switch (fileType)
							{
								case KnownXmlFileType.ProjectFolder:
								case KnownXmlFileType.TocCollection:
								case KnownXmlFileType.TocFolder:
								case KnownXmlFileType.Resource:
									// Ignore TOC, Resource and snippets collection files for project scanning
									ExecContext.LogStandard("Processed xml file: {0}", url.Name);
									continue;
							}
						}

						document = new XmlDocument();
						try
						{
							// Load, segment and save each sit in their own try, so a failure is
							// logged against that file, the file gets no SegmentedFiles entry, and
							// the loop moves on.
							XmlDocumentWrapper.LoadWithoutDocType(document, url);
						}
						catch (XmlException)
						{
							LogEntry entry = new LogEntry("Load XML", String.Format("{0} is not valid XML.", url.Name));
							entry.File = url.ToFileSystemPath();
							ExecContext.LogException(entry);
							continue;
						}
						// A document segmented before first loses its whitespace-only segment
						// elements, so they are not carried into the new pass.
						if (XmlSegmenter.IsSegmentedDocument(document))
						{
							document = RemoveEmptySegmentTags(document);
						}
						try
						{
							ExecContext.LogStandard("Segmenting file: {0}", url.Name );
							document = segmenter.Segment(document);
						}
						catch (Exception exception)
						{
							LogEntry entry = new LogEntry("Segmenter", String.Format("Please report this segment failure to Fabrikam Software {0}:{1}{2}", url.ToUIString(), Environment.NewLine, exception.Message));
							entry.File = url.ToFileSystemPath();
							ExecContext.LogException(entry);
							continue;
						}
						try
						{
							XmlDocumentWrapper.SaveAsXhtml(document, url);
						}
						catch (Exception exception)
						{
							LogEntry entry = new LogEntry("Save XHTML", String.Format("Unable to save file after segmenting:{0}{1}", Environment.NewLine, exception.Message));
							entry.File = url.ToFileSystemPath();
							ExecContext.LogException(entry);
							continue;
						}
						// The count is read from the in-memory document that was just saved, not
						// by reloading the file.
						int segmentCount = XmlNodeWrapper.GetAttributeInt(document.DocumentElement, "TorbeTra:segmentCount", 0);
						SegmentedFiles[url] = segmentCount;
					}
				}
			}
		}

		/// <summary>
		/// Extensions are lowercased, so "A.HTM" and "b.htm" share one segmenter. All segmenters
		/// use this controller's language code, and the cache lives only as long as this instance.
		/// </summary>
		private XmlSegmenter GetSegmenterForFile(IUrl url)
		{
			string extension = url.Extension.ToLowerInvariant();
			if (Segmenters.ContainsKey(extension))
			{
				return Segmenters[extension];
			}
			else
			{
				return Segmenters[extension] = XmlSegmenter.Create(LanguageCode, url);
			}
		}

		// Unwrap segment tags that hold no text
		private XmlDocument RemoveEmptySegmentTags(XmlDocument doc)
		{
			XmlNodeList segments = XmlNodeWrapper.LookupDecendants(doc.DocumentElement, "TorbeTra:segment");
			foreach (XmlNode segment in segments)
			{
				// Trim makes whitespace-only segments count as empty, e.g. " \n " becomes "".
				// InnerText ignores markup, so a segment holding only elements without text also
				// qualifies.
				if (String.IsNullOrEmpty(segment.InnerText.Trim()))
				{
					XmlNodeWrapper.ReplaceChildWithClones(segment, segment.ChildNodes);
				}
			}
			// The document is changed in place, and the same instance is returned.
			return doc;
		}
	}
#endregion
}
