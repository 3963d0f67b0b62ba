/*
 * Holds a project's global concept set in an XML document rooted at CatapultGlobalConceptSet. It
 * keeps concept entries in case-insensitive alphabetical order, the source urls, and a map from
 * source files to a terms string. Cache reads these from Document after the base load, and Uncache
 * rebuilds the root's children from them before saving. Both resolve relative paths against
 * Project.SourceFolder, so Project must be set before either runs. AquireEntry returns an existing
 * entry or inserts a new one in order.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using TELTATRO.XmlKit;
using TELTATRO.CatapultProjectKit;
using System.Linq;
using System.Xml.XPath;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;

namespace TELTATRO.LingoProjectKit
{
	internal class LingoConceptSet : LingoFile
	{
		#region Fields

		private LingoProject mProject;

		private IList<ConceptEntry> mEntries;

		/// <summary>
		/// After Cache each source url maps to itself, so this serves as a lookup set of
		/// mSourceUrls.
		/// </summary>
		private Dictionary<IUrl, IUrl> mSourceMap;

		private UrlList mSourceUrls;
		/// <summary>
		/// Keys are absolute source-file urls; values are the raw Terms attribute text, which is
		/// null when the attribute is absent.
		/// </summary>
		private Dictionary<IUrl, string> mFilesWithConcepts;
		#endregion

		#region Properties

		public IList<ConceptEntry> Entries
		{
			get { return mEntries; }
		}

		internal Dictionary<IUrl, IUrl> SourceMap
		{
			get { return mSourceMap; }
			set { mSourceMap = value; }
		}

		internal UrlList SourceUrls
		{
			get
			{
				return mSourceUrls;
			}
			set 
			{
				mSourceUrls = value;
			}
		}
		
		internal Dictionary<IUrl, string> FilesWithConcepts
		{
			get
			{
				return mFilesWithConcepts;
			}
		}
		internal LingoProject Project
		{
			get
			{
				return mProject;
			}
			set
			{
				mProject = value;
			}
		}
		#endregion

		#region Construction

		public LingoConceptSet(LingoProject proj)
		{
			this.mFilesWithConcepts=new Dictionary<IUrl, string>();	
			mProject = proj;
			mEntries = new List<ConceptEntry>();
			Document = new XmlDocument();
			// A new set starts with an empty root element, so Uncache has a DocumentElement even
			// if nothing was ever loaded.
			Document.InnerXml = "<CatapultGlobalConceptSet/>";
		}

		#endregion

		#region Reading/Writing

		protected override void Cache()
		{
			base.Cache();

			if (Document == null || Document.DocumentElement == null)
				return;

			XmlNode n = Document.DocumentElement;
			XmlNode nodeConcepts = XmlNodeWrapper.LookupChild(n, "Concepts");
			if (nodeConcepts != null)
			{
				foreach (XmlNode cn in nodeConcepts.ChildNodes)
				{
					ConceptEntry e = new ConceptEntry(null, null);
					e.LoadXml(cn, Project.SourceFolder);
					// Entries are appended in document order, so the alphabetical order
					// AquireEntry relies on comes from the saved order.
					mEntries.Add(e);
				}
			}
			mSourceUrls = XmlNodeWrapper.GetUrlList(n, "SourceUrls", Project.SourceFolder);
			mSourceMap = new Dictionary<IUrl, IUrl>();
			foreach(Url u in mSourceUrls)
			{
				mSourceMap[u] = u;
			}
			
			XmlNode fileListParentNode=XmlNodeWrapper.LookupChild(n, "UsedUrls");
			if(fileListParentNode!=null)
			{
				foreach(XmlNode urlNode in fileListParentNode.ChildNodes)
				{
					// Only "Url" children with a non-empty Source attribute are kept; others are
					// skipped silently.
					if(urlNode.Name!="Url")
						continue;
					string relSourceUrl = XmlNodeWrapper.GetAttributeString(urlNode, "Source", null);
					if(!string.IsNullOrEmpty(relSourceUrl))
					{
						string terms=XmlNodeWrapper.GetAttributeString(urlNode, "Terms", null);						
						Url sourceUrl=new Url(Project.SourceFolder, relSourceUrl);
						this.mFilesWithConcepts[sourceUrl]=terms;
					}
				}
			}
		}

		protected override void Uncache()
		{
			XmlNode n = Document.DocumentElement;
			// Every existing child of the root is wiped, so only what the fields hold survives a
			// save.
			n.InnerXml = "";
			XmlNode nodeConcepts = XmlNodeWrapper.AddChild(n, "Concepts");
			foreach (ConceptEntry e in mEntries)
			{
				nodeConcepts.AppendChild(e.ToXml(nodeConcepts, Project.SourceFolder));
			}
			XmlNodeWrapper.AddUrlList(n, mSourceUrls, "SourceUrls", Project.SourceFolder);
			
			XmlNode fileListParentNode=XmlNodeWrapper.AddChild(n, "UsedUrls");
			foreach(Url sourceUrl in this.mFilesWithConcepts.Keys)
			{
				string termStr=this.mFilesWithConcepts[sourceUrl];
				XmlNode termNode=XmlNodeWrapper.AddChild(fileListParentNode, "Url");
				// Stored relative to SourceFolder, matching how Cache resolves Source back into an
				// absolute url.
				XmlNodeWrapper.SetAttribute(termNode, "Source", sourceUrl.ToRelative(Project.SourceFolder));
				XmlNodeWrapper.SetAttribute(termNode, "Terms", termStr);
			}
			
			base.Uncache();
		}

		#endregion

		#region Fetching/Updating

		/// <summary>
		/// An exact match ignoring case wins. Otherwise the new entry goes before the first entry
		/// whose lowercased term sorts after it, or at the end. Example: with "apple" and "pear",
		/// "Mango" compares below "pear" at index 1, so it is inserted at 1.
		/// </summary>
		internal ConceptEntry AquireEntry(string term)
        {
            // first look for an exact match
            foreach (var e in mEntries)
            {
                if (term.Equals(e.Term, System.StringComparison.InvariantCultureIgnoreCase))
                    return e;
            }

            // then try alphabetically with insertion
            int insp = mEntries.Count;      // start out at the end
            int i = 0;
            foreach (var e in mEntries)
            {
                int cmp = term.ToLower().CompareTo(e.Term.ToLower());
                if (cmp < 0)        // from term to entry is going downhill, so we've found the right spot to insert
                {
                    insp = i;
                    break;
                }
                ++i;
            }
            var newKw = new ConceptEntry(term, null);
            mEntries.Insert(insp, newKw);
            return newKw;
        }

		#endregion
	}
}
