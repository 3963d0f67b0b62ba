// A stand-in for the maker's kit TELTATRO.DitaKit: a DITA map read for real: its topicref/mapref/chapter... href
// attributes name topics and submaps; the reachable files are those, followed through submaps and topics' own
// links (xref, conref, image).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.DitaKit {
	public class DitamapDitaXmlFile {
		XmlDocument mDocument;

		public DitamapDitaXmlFile() { }

		public DitamapDitaXmlFile(IUrl url) {
			Load(url);
		}

		public IUrl SourceUrl { get; private set; }
		public ExecContext ExecContext { get; set; } = new ExecContext();

		public void Load(IUrl url) {
			SourceUrl = url;
			mDocument = new XmlDocument();
			XmlDocumentWrapper.Load(mDocument, url);
		}

		public void Save(IUrl url) {
			XmlDocumentWrapper.Save(mDocument, url);
		}

		static IEnumerable<XmlAttribute> Links(XmlDocument doc) {
			return doc.SelectNodes("//@href|//@conref|//@src").Cast<XmlAttribute>()
				.Where(a => a.OwnerElement.GetAttribute("scope") != "external" && !a.Value.Contains("://") && a.Value.Split('#')[0].Length > 0);
		}

		/// <summary>The map's submaps and topics and what they link to, each once (the map itself not among them). A link
		/// to a file that does not exist is among them, for its caller to report; it is not followed.</summary>
		public IEnumerable<IUrl> ReachableFiles {
			get {
				var found = new UrlDictionary();
				var todo = new Queue<Tuple<IUrl, XmlDocument>>();
				todo.Enqueue(Tuple.Create(SourceUrl, mDocument));
				found.AddUnique(SourceUrl);
				var result = new UrlList();
				while (todo.Count > 0) {
					var current = todo.Dequeue();
					foreach (XmlAttribute link in Links(current.Item2)) {
						IUrl target = new Url(current.Item1, link.Value.Split('#')[0]);
						if (!found.AddUnique(target))
							continue;
						result.Add(target);
						if (target.DoesFileExist() && target.HasExtensionIn("ditamap;dita;xml") && XmlDocumentWrapper.IsXmlFile(target)) {
							var doc = new XmlDocument();
							XmlDocumentWrapper.Load(doc, target);
							todo.Enqueue(Tuple.Create(target, doc));
						}
					}
				}
				return result;
			}
		}

		/// <summary>Points the map's links at the files' new places (keys and values are absolute).</summary>
		public void UpdateLinks(IDictionary<IUrl, IUrl> replace) {
			foreach (XmlAttribute link in Links(mDocument).ToList()) {
				string[] parts = link.Value.Split(new[] { '#' }, 2);
				IUrl target = new Url(SourceUrl, parts[0]);
				IUrl moved = replace.Where(p => p.Key.EqualsPlain(target)).Select(p => p.Value).FirstOrDefault();
				if (moved == null)
					continue;
				string value = SourceUrl.ToFolder().IsPrefixOf(moved) ? moved.ToRelative(SourceUrl.ToFolder()).PlainPath : moved.ToFileSystemPath();
				link.Value = value + (parts.Length > 1 ? "#" + parts[1] : string.Empty);
			}
		}
	}
}
