using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using TELTATRO.AppKit;
using TELTATRO.CompressionKit;
using TELTATRO.CoreKit;
using TELTATRO.DitaKit;
using TELTATRO.LingoMachineTranslationKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.LingoProjectUserInterfaceKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using TELTATRO.ReplicatedFileSystemKit;


namespace TELTATRO.LingoProjectKit
{
	/// <summary>
	/// A <see cref="Controller"/> class for Lingo project process.
	/// </summary>
	/// <remarks>
	/// <para>This class is abstracted away from the code to run translation processes on a file which is part of
	/// a Lingo project. Descendants need to implement the code, for example counting words or adding of translation memory entries.</para>
	/// <para>You need to override the following methods: <see cref="LogDescription"/>, <see cref="ReportUrl"/>,
	/// <see cref="ReportTitle"/>, <see cref="ProcessStringMap"/>, <see cref="ProcessXliff"/> and <see cref="Process"/>.</para>
	/// </remarks>
	public abstract class LingoFileProcessController : Controller
	{

		#region abstract dependends

		// Descendants need to implement following methods and/or properties:
		public abstract IUrl ReportUrl { get; }
		public abstract string  ReportTitle { get; }
		public abstract string LogDescription { get; }
		/// <summary>
		/// Runs on the worker thread through DoThreadedJob; whatever it produces has to be left in
		/// Report, XMLReport or other state, because the job result carries nothing.
		/// </summary>
		public abstract void Process();
		/// <summary>
		/// String maps and XLIFF files have separate overrides, but both return the same shape of
		/// string keys mapped to counts.
		/// </summary>
		protected abstract Dictionary<string, int> ProcessStringMap(LingoStringMap lingoStringMap);
		protected abstract Dictionary<string, int> ProcessXliff(XliffFile xlf);
		
		#endregion
		

		#region properties
		
		protected LingoProject Project { get; set; }
		/// <summary>
		/// Null means no explicit list has been set; TargetLanguages then falls back to the
		/// project's languages.
		/// </summary>
		private StringList mTargetLanguages = null;

		/// <summary>
		/// An <see cref="XmlDocument"/> template with a placeholder &lt;LOCALFILENAME/&gt; and the string table.
		/// </summary>
		/// <remarks>
		/// <para>Placeholders are replace later after succesful processing. These are:</para>
		/// <list type="bullet">
		///		<item>&lt;LOCALFILENAME/&gt; with the filename of the file.</item>
		///		<item>&lt;hasErrors&gt; with the value true or false, whether the file has parse errors etc.</item>
		///	</list>
		/// </remarks>
		public XmlDocument Report { get; protected set; }
		
		/// <summary>
		/// An <see cref="XmlDocument"/> with the count of segments sorted by extension.
		/// </summary>
		/// <remarks>
		/// The Report XML file has a placeholders with the tag name &lt;countsByExtension&gt; that needs to be
		/// filled with the result of this XmlDocument, in the current implementation. e.g <literal>wxml;10</literal>.
		/// </remarks>
		public virtual XmlDocument XMLReport 
		{
			get;
			protected set;
		}

		/// <summary>
		/// Gets/sets the files for the Report <see cref="XmlDocument"/>
		/// </summary>
		public IEnumerable<IUrl> GatheredFiles { get; set; }

		/// <summary>
		/// <para>Gets the XPaths mapping table for <see cref="TELTATRO.XmlKit.XmlWordCountController"/> set the value for <see cref="XPaths"/>
		/// to Tags/TagRules.tags from the Resources area, as per MAD-843.</para>
		/// <para>The key is the extension, and the value a string with the XPaths. If there is no specific mapping the string is empty</para>
		/// </summary>
		protected Dictionary<string, string> XPaths { get; set; }

		protected Dictionary<IUrl, String> MissingNodes { get; set; }
		protected ITranslationMemoryController TranslationMemory { get; set; }

		#endregion

		#region public method
		
		/// <summary>
		/// The argument is ignored and the result is always true, so a failure inside Process
		/// reaches the caller only as an exception.
		/// </summary>
		public override object DoThreadedJob(Object argument)
		{
			Process();
			return true;
		}

		/// <summary>
		/// Project must be assigned before this is read while no list is set. Setting null restores
		/// the fallback to Project.Languages.
		/// </summary>
		public virtual StringList TargetLanguages
		{
			get
			{
				if (null == mTargetLanguages)
				{
					return Project.Languages;
				}
				return mTargetLanguages;
			}
			set
			{
				mTargetLanguages = value;
			}
		}

		#endregion

		#region protected method

		/// <summary>
		/// Gather the sources files from the <see cref="LingoProject"/> to process.
		/// </summary>
		/// <remarks>
		/// This method returns all source files, i.e. the files in the first configured language of a <see cref="LingoProject"/> which have
		/// at least a count of one in the <see cref="LingoProject"/> count table.
		/// </remarks>
		/// <returns>An <see cref="IEnumerable{IUrl}"/> of the files to process. Currently the extensions <code>.skl</code> and <code>.props</code> are skipped.</returns>
		protected virtual IEnumerable<IUrl> GatherFiles()
		{
			// Gather the list of the files: it will be the source file in the project. This is the same list as in "Files" UI.
			if(null != GatheredFiles) return GatheredFiles;
			
			// Note: skl and props are source extensions (just like images and videos) they do not need to be translated.
			GatheredFiles = Project
				.CollectFiles()
				.Where(u => !(u.HasExtensionIn("props;skl")) && Project.LookupSegmentCount(u, string.Empty) > 0)
				.Select(u => Project.GetSourceUrl(u))
				.Distinct(); // in case by a bug the GatheredFiles has duplicates e.g. in books
			// The query is deferred: the segment-count lookups and Distinct run each time
			// GatheredFiles is enumerated, not when it is assigned here.
			return GatheredFiles;
		}

        /// <summary>
        /// This is a lazy iterator, so each XPath is built only during enumeration and the node
        /// list has to stay valid until then.
        /// </summary>
        protected IEnumerable<string> CollectXpathsFromNodes(XmlNodeList nodes, XmlNamespaceManager manager)
        {
            foreach (XmlNode node in nodes)
            {
                yield return node.XPath(manager);
            }
        }

		/// <summary>
		/// Determine the list of XPaths for the given file, matching the <code>.tags</code> file information and
		/// <see cref="XmlWordCountController.XPaths"/>.
		/// </summary>
		/// <param name="url">The <see cref="IUrl"/> to find the matching list of Xpath's, used in <see cref="Process"/></param>
		/// <returns>A string with the list of XPaths separated by a | or an empty string when no XPaths are defined for the given extension</returns>
		protected virtual string XPathForTranslatableNodes(IUrl url)
		{
			// Results are cached per extension, including results that hold nothing but the
			// segment path. XPaths must be non-null before the first call.
			if (XPaths.ContainsKey(url.Extension))
			{
				return XPaths[url.Extension];
			}
			// Every result starts with the segment descendant path. With no matching Map or
			// tagset, the result is just that path.
			StringBuilder completePath=new StringBuilder(@"descendant::TorbeTra:segment");
			// This code is based on TELTATRO.XmlKit.XmlWordCountController.ProcessDocument()
			XmlDocument tagsetDocument = new XmlDocument();
			IUrl tagsetFile = new Url("resources:Tags/TagRules.tags");
			// This is the same way the TagSetController finds it and loads it. This allows to work if the parameter "customization" is set with an alternate path
			// for TagRules.tags.
		    XmlDocumentWrapper.Load(tagsetDocument, tagsetFile); //XML Wrapper
			XmlNodeList maps = tagsetDocument.DocumentElement.LookupDecendants("Map"); //XML Wrapper
			StringList tagsetList = new StringList();
			// Find the <Map> node, where the extension is mentioned in the attribute "ExtensionList"
			// and pick the names of the tagsets in the attribute "TagsetNames", as per MAD-843 it is hardcoded here to Tags/TagRules.tags
			foreach (XmlNode node in maps)
			{
				string extensionList = node.GetAttributeString("ExtensionList", String.Empty); //XML Wrapper
				// A Map without ExtensionList matches every file. Because the loop stops at the
				// first match, such a Map shadows any specific Map that comes after it in the
				// file.
				if (String.IsNullOrEmpty(extensionList) || url.HasExtensionIn(extensionList))
				{
					// Tagset names are semicolon-separated; for example "A;B" gives two tagsets,
					// read in that order.
					tagsetList = node.GetAttributeStringList("TagsetNames", ';'); //XML Wrapper
					break;
				}
			}
			// Use the list of tagset names, to find them in the tagsetDocument
			foreach (string tagsetName in tagsetList)
			{
				// Pick the <Tagset> node with name attribute being the tagsetName
				string path = String.Format(@"/Tags/Tagset[@Name='{0}']/XPaths/XPath", tagsetName);
				// The path is absolute, so it is evaluated from the document root whatever the
				// context node is.
				XmlNodeList xPathList = tagsetDocument.DocumentElement.SelectNodes(path);// Document Element Contains the complete XML structure i.e. <Tags> Node.
				// extract the <Xpath> nodes for the list used in <TranslateableTags>
				if (null != xPathList)
				{
					foreach (XmlNode xPathNode in xPathList)
					{
						// Union separator. XPaths are appended in tagset-list order, then in
						// document order; for example XPaths a and b give "<segment path> | a |
						// b".
						completePath.Append(" | ");
						completePath.Append(xPathNode.InnerText);
					}
				}
			}

			string xPathString = completePath.ToString();
			// Later files with the same extension reuse this string and skip reloading
			// TagRules.tags.
			XPaths[url.Extension] = xPathString;
			return xPathString;

		}
		#endregion
	}
}
