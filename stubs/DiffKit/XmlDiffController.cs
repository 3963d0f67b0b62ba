// A stand-in for the maker's kit TELTATRO.DiffKit: compares files and XML documents and applies the structure of a
// revised XML document to an older one, done for real on small files. Elements are matched by name and position among
// their siblings; text of matched elements is left alone (the older document may hold a translation).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.DiffKit {
	/// <summary>How documents are compared.</summary>
	public class XmlDiffer {
		public bool IgnoreWhitespace { get; set; } = true;
		public bool IgnoreNamespaces { get; set; }

		internal string Key(XmlElement element) {
			return IgnoreNamespaces ? element.LocalName : element.Name;
		}
	}

	public class XmlDiffController : Controller {
		public XmlDiffController(IUrl temporaryFolder) {
			TemporaryFolder = temporaryFolder;
		}

		public IUrl TemporaryFolder { get; private set; }
		public XmlDiffer Differ { get; } = new XmlDiffer();
		/// <summary>The number of changes the last TryApply made.</summary>
		public int ChangeCount { get; private set; }

		/// <summary>Makes <paramref name="original"/> follow the structure of <paramref name="revised"/>: elements new in
		/// the revised document are copied in (marked TorbeTra:diff="New"), and with <paramref name="removeDeleted"/>
		/// elements it no longer has are removed. False (with ExecContext.LastException) when the roots differ.</summary>
		public bool TryApply(XmlDocument revised, XmlDocument original, bool removeDeleted) {
			ChangeCount = 0;
			try {
				if (revised.DocumentElement == null || original.DocumentElement == null || Differ.Key(revised.DocumentElement) != Differ.Key(original.DocumentElement))
					throw new InvalidOperationException("The documents have different root elements.");
				Apply(revised.DocumentElement, original.DocumentElement, removeDeleted);
				return true;
			} catch (Exception e) {
				ExecContext.LastException = e;
				return false;
			}
		}

		void Apply(XmlElement revised, XmlElement original, bool removeDeleted) {
			var newer = revised.ChildNodes.OfType<XmlElement>().ToList();
			var older = original.ChildNodes.OfType<XmlElement>().ToList();
			var used = new HashSet<XmlElement>();
			XmlNode insertAfter = null;
			foreach (XmlElement child in newer) {
				int index = newer.Where(n => Differ.Key(n) == Differ.Key(child)).ToList().IndexOf(child);
				XmlElement match = older.Where(o => Differ.Key(o) == Differ.Key(child)).Skip(index).FirstOrDefault();
				if (match != null) {
					used.Add(match);
					Apply(child, match, removeDeleted);
					insertAfter = match;
					continue;
				}
				var copy = (XmlElement)original.OwnerDocument.ImportNode(child, true);
				copy.SetTorbeTraAttribute("diff", XmlDiffStatus.New.ToString());
				if (insertAfter == null)
					original.PrependChild(copy);
				else
					original.InsertAfter(copy, insertAfter);
				insertAfter = copy;
				ChangeCount++;
			}
			if (removeDeleted)
				foreach (XmlElement gone in older.Where(o => !used.Contains(o))) {
					original.RemoveChild(gone);
					ChangeCount++;
				}
		}
	}

	/// <summary>Compares two files.</summary>
	public static class FileDiffController {
		/// <summary>NewFile when the older is missing, Equal when both hold the same (XML compared without white space
		/// between elements), Changed otherwise.</summary>
		public static XmlDiffStatus Compare(IUrl older, IUrl newer) {
			if (older == null || !older.DoesFileExist())
				return XmlDiffStatus.NewFile;
			byte[] a = File.ReadAllBytes(older.ToFileSystemPath()), b = File.ReadAllBytes(newer.ToFileSystemPath());
			if (a.SequenceEqual(b))
				return XmlDiffStatus.Equal;
			if (XmlDocumentWrapper.IsXmlFile(older) && XmlDocumentWrapper.IsXmlFile(newer)) {
				var x = new XmlDocument();
				var y = new XmlDocument();
				x.Load(older.ToFileSystemPath());
				y.Load(newer.ToFileSystemPath());
				if (x.OuterXml == y.OuterXml)
					return XmlDiffStatus.Equal;
			}
			return XmlDiffStatus.Changed;
		}
	}
}
