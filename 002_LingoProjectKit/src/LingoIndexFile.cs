/*
 * Reads and writes a project's global index XML, resolving stored paths against the project's
 * source folder. Cache fills the entry tree, the source URL list and the used-URL terms from
 * Document, and Uncache rebuilds the root element's children from those fields before calling the
 * base. The constructor seeds an empty root element so there is a DocumentElement to fill.
 */
using System;
using System.Collections.Generic;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using System.Xml;

namespace TELTATRO.LingoProjectKit
{
	internal class LingoIndexFile : LingoFile
	{
		private LingoProject mProject;
		/// <summary>
		/// After Cache, each source URL read from the document maps to itself.
		/// </summary>
		private Dictionary<IUrl, IUrl> mSourceMap;
		private UrlList mSourceUrls;
		private IndexEntry mRootEntry;
		private Dictionary<IUrl, string> mFilesWithKeywords;

		internal Dictionary<IUrl, IUrl> SourceMap
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return mSourceMap; }
			[System.Diagnostics.DebuggerStepThrough()]
			set { mSourceMap = value; }
		}
		internal UrlList SourceUrls
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return mSourceUrls; }
			[System.Diagnostics.DebuggerStepThrough()]
			set { mSourceUrls = value; }
		}
		internal IndexEntry RootEntry
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return mRootEntry; }
		}
		internal Dictionary<IUrl, string> FilesWithKeywords
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return mFilesWithKeywords; }
		}

		internal LingoProject Project
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return mProject; }
			[System.Diagnostics.DebuggerStepThrough()]
			set { mProject = value; }
		}

		public LingoIndexFile(LingoProject proj)
		{
			mFilesWithKeywords = new Dictionary<IUrl, string>();
			// Root with null arguments; Cache loads the stored IndexEntry element into it.
			mRootEntry = new IndexEntry(null, null);

			mProject = proj;
			Document = new XmlDocument();
			Document.InnerXml = "<CatapultGlobalIndex/>";
		}

		protected override void Cache()
		{
			base.Cache();
			if(Document == null || Document.DocumentElement == null)
			{
				return;
			}
			XmlNode tDocNode = Document.DocumentElement;
			XmlNode tEntryNode = tDocNode.LookupChild("IndexEntry");
			if(tEntryNode != null)
			{
				// Entry keys are compared case-insensitively with the invariant culture.
				mRootEntry.LoadXml(tEntryNode, Project.SourceFolder, StringComparer.InvariantCultureIgnoreCase);
			}
			mSourceUrls = tDocNode.GetUrlList("SourceUrls", Project.SourceFolder);
			mSourceMap = new Dictionary<IUrl, IUrl>();
			foreach(Url tSourceUrl in mSourceUrls)
			{
				mSourceMap[tSourceUrl] = tSourceUrl;
			}

			XmlNode tUsedUrlsNode = tDocNode.LookupChild("UsedUrls");
			if(tUsedUrlsNode != null)
			{
				foreach(XmlNode tUsedUrlNode in tUsedUrlsNode.ChildNodes)
				{
					if(tUsedUrlNode.Name != "Url")
						continue;

					string tSource = tUsedUrlNode.GetAttributeString("Source", null);
					// Url elements with a missing or empty Source are skipped; a repeated Source
					// overwrites the earlier terms. Terms is null when absent.
					if(string.IsNullOrEmpty(tSource) == false)
					{
						string tTerms = tUsedUrlNode.GetAttributeString("Terms", null);
						Url tUrl = new Url(Project.SourceFolder, tSource);
						mFilesWithKeywords[tUrl] = tTerms;
					}
				}
			}
		}

		protected override void Uncache()
		{
			XmlNode tDocNode = Document.DocumentElement;
			// Clears existing children first, so saving twice does not duplicate the lists.
			tDocNode.InnerXml = "";

			// Add entry tree
			tDocNode.AppendChild(RootEntry.ToXml(tDocNode, Project.SourceFolder));

			// Add source URL lists
			tDocNode.AddUrlList(mSourceUrls, "SourceUrls", Project.SourceFolder);

			// Add used URLs list
			XmlNode tUsedUrlsNode = tDocNode.AddChild("UsedUrls");
			foreach(Url tUrl in mFilesWithKeywords.Keys)
			{
				string tTerms = mFilesWithKeywords[tUrl];
				XmlNode tUsedUrlNode = tUsedUrlsNode.AddChild("Url");
				// Written relative to the source folder, matching how Cache resolves Source with
				// that folder.
				tUsedUrlNode.SetAttribute("Source", tUrl.ToRelative(Project.SourceFolder));
				tUsedUrlNode.SetAttribute("Terms", tTerms);
			}

			// Runs after the element is rebuilt, so the base step sees the new content.
			base.Uncache();
		}
	}
}
