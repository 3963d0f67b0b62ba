// A stand-in for the maker's kit TELTATRO.CatapultProjectKit: what a Flare target includes. The dependency computer
// follows a file's links (href, src, MadCap:snippetBlock...) to the project files it needs; the Flare export
// controller applies a target's conditions to its TOC and lists the files in TOC order. The Flare build itself is not
// here: nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultProjectKit {
	/// <summary>Finds the files a file links to, and the files those link to.</summary>
	public class DependencyComputer : IDisposable {
		static readonly string[] sLinkAttributes = { "href", "src", "Link", "MasterPage", "Stylesheet", "PageLayout", "MasterToc" };
		readonly CatapultProject mProject;

		public DependencyComputer(CatapultProject project) {
			mProject = project;
		}

		/// <summary>Adds to <paramref name="found"/> every existing project file reachable from the file through links
		/// that the conditions keep.</summary>
		public void CollectReferences(IUrl file, UrlDictionary found, ConditionApplyer conditions) {
			var todo = new Stack<IUrl>();
			todo.Push(file);
			while (todo.Count > 0) {
				IUrl current = todo.Pop();
				if (!current.DoesFileExist() || !XmlDocumentWrapper.IsXmlFile(current))
					continue;
				var doc = new XmlDocument();
				XmlDocumentWrapper.Load(doc, current);
				if (conditions != null)
					conditions.Apply(doc.DocumentElement);
				foreach (XmlAttribute attribute in doc.SelectNodes("//@*").Cast<XmlAttribute>().Where(a => sLinkAttributes.Contains(a.LocalName))) {
					string link = attribute.Value.Split('#')[0];
					if (link.Length == 0 || link.Contains("://") || link.StartsWith("mailto:"))
						continue;
					IUrl target = link.StartsWith("/") ? mProject.ResolveProjectPath(link) : new Url(current, link);
					if (target.DoesFileExist() && found.AddUnique(target))
						todo.Push(target);
				}
			}
		}

		public void Dispose() { }
	}

	/// <summary>The Flare kit's export controller: conditions applied to a TOC, files in TOC order.</summary>
	public class ExportProjectController : Controller {
		readonly CatapultProject mProject;

		public ExportProjectController(CatapultProject project, IUrl target, IUrl outputFolder, object options, object log) {
			mProject = project;
		}

		/// <summary>A copy of the TOC without the entries the conditions exclude.</summary>
		public CatapultTocFile ApplyConditions(CatapultTocFile toc, ConditionApplyer conditions) {
			var copy = new CatapultTocFile(mProject);
			copy.LoadNode(toc.XmlRoot, toc.SourceUrl);
			conditions.Apply(copy.XmlRoot);
			return copy;
		}

		/// <summary>The files the TOC entries link to, in TOC order.</summary>
		public UrlList CollectTocOrder(XmlElement root, object parent, object options) {
			var list = new UrlList();
			foreach (XmlElement entry in root.SelectNodes(".//*[@Link]").Cast<XmlElement>()) {
				string link = entry.GetAttribute("Link").Split('#')[0];
				if (link.Length > 0)
					list.AddUnique(mProject.ResolveProjectPath(link));
			}
			return list;
		}

		/// <summary>Adds the files the target itself needs (its TOC, master pages, style sheets).</summary>
		public void CollectReferencedContent(CatapultTargetFile target, DependencyComputer computer, UrlDictionary included, ConditionApplyer conditions) {
			computer.CollectReferences(target.SourceUrl, included, conditions);
		}

		/// <summary>Adds the TOC's files and what they link to.</summary>
		public void AddFiles(UrlList tocOrder, UrlDictionary included, Dictionary<Url, Url> referenceMap, DependencyComputer computer, ConditionApplyer conditions) {
			foreach (IUrl file in tocOrder) {
				if (included.AddUnique(file))
					computer.CollectReferences(file, included, conditions);
			}
		}
	}
}
