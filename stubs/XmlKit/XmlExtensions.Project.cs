// A stand-in for the maker's kit TELTATRO.XmlKit: the node helpers the project kit calls (lookups by name, id and
// attribute, children made on demand, attributes as ints, string lists, URLs and enums, URL lists kept in XML,
// simple paths, the program's own TorbeTra: attributes) and loading and saving documents through URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit {
	/// <summary>A node list made of chosen nodes.</summary>
	public class XmlNodeArrayList : XmlNodeList, IEnumerable<XmlNode> {
		readonly List<XmlNode> mNodes;

		public XmlNodeArrayList(IEnumerable<XmlNode> nodes) {
			mNodes = nodes.ToList();
		}

		public override int Count { get { return mNodes.Count; } }
		public override XmlNode Item(int index) { return index >= 0 && index < mNodes.Count ? mNodes[index] : null; }
		public override System.Collections.IEnumerator GetEnumerator() { return mNodes.GetEnumerator(); }
		IEnumerator<XmlNode> IEnumerable<XmlNode>.GetEnumerator() { return mNodes.GetEnumerator(); }
	}

	public static partial class XmlExtensions {
		static IEnumerable<XmlElement> Descendants(XmlNode node) {
			if (node == null)
				yield break;
			foreach (XmlNode child in node.ChildNodes) {
				var element = child as XmlElement;
				if (element == null)
					continue;
				yield return element;
				foreach (XmlElement below in Descendants(element))
					yield return below;
			}
		}

		#region Lookups
		public static XmlNodeList LookupDecendants(this XmlNode node, string name) {
			return new XmlNodeArrayList(Descendants(node).Where(e => e.Name == name));
		}

		public static XmlNode LookupDecendant(this XmlNode node, string name) {
			return Descendants(node).FirstOrDefault(e => e.Name == name);
		}

		/// <summary>The first element below whose id attribute has the value.</summary>
		public static XmlNode LookupDecendantWithId(this XmlNode node, string id) {
			return Descendants(node).FirstOrDefault(e => e.GetAttribute("id") == id);
		}

		/// <summary>Elements below with the name whose attribute has the value (any value when it is null).</summary>
		public static XmlNodeList LookupDescendantsWithAttribute(this XmlNode node, string name, string attribute, string value = null) {
			return new XmlNodeArrayList(Descendants(node).Where(e => e.Name == name && e.HasAttribute(attribute) && (value == null || e.GetAttribute(attribute) == value)));
		}

		/// <summary>Child elements with the name whose attribute has the value (any value when it is null).</summary>
		public static XmlNodeList LookupChildrenWithAttribute(this XmlNode node, string name, string attribute, string value) {
			return new XmlNodeArrayList(node.LookupChildren(name).Cast<XmlElement>().Where(e => e.HasAttribute(attribute) && (value == null || e.GetAttribute(attribute) == value)).Cast<XmlNode>());
		}
		#endregion

		#region Children
		static XmlDocument OwnerOf(XmlNode node) {
			return node as XmlDocument ?? node.OwnerDocument;
		}

		/// <summary>Appends a new child element (in the parent's namespace when the name has no prefix).</summary>
		public static XmlNode AddChild(this XmlNode node, string name) {
			XmlDocument doc = OwnerOf(node);
			XmlElement child;
			int colon = name.IndexOf(':');
			if (colon > 0) {
				string ns = node.GetNamespaceOfPrefix(name.Substring(0, colon));
				if (string.IsNullOrEmpty(ns) && name.StartsWith("TorbeTra:"))
					ns = XmlDocumentWrapper.TorbeTraURI;
				child = doc.CreateElement(name, ns);
			} else {
				child = doc.CreateElement(name, node is XmlDocument ? string.Empty : node.NamespaceURI);
			}
			return node.AppendChild(child);
		}

		/// <summary>The first child with the name, made when there is none.</summary>
		public static XmlNode AcquireChild(this XmlNode node, string name) {
			return node.LookupChild(name) ?? node.AddChild(name);
		}

		public static XmlNode AquireChildWithAttribute(this XmlNode node, string name, string attribute, string value) {
			XmlNode child = node.LookupChildWithAttribute(name, attribute, value);
			if (child == null) {
				child = node.AddChild(name);
				child.SetAttributeString(attribute, value);
			}
			return child;
		}

		public static void RemoveChildren(this XmlNode node, string name) {
			foreach (XmlNode child in node.LookupChildren(name))
				node.RemoveChild(child);
		}
		#endregion

		#region Attributes
		public static StringList GetAttributeStringList(this XmlNode node, string name, char separator) {
			return new StringList(node.GetAttributeString(name, null), separator);
		}

		/// <summary>An attribute holding a URL relative to <paramref name="baseUrl"/>; the default when there is none.</summary>
		public static IUrl GetAttributeUrl(this XmlNode node, string name, IUrl baseUrl, IUrl defaultValue) {
			string value = node.GetAttributeString(name, null);
			if (string.IsNullOrEmpty(value))
				return defaultValue;
			return baseUrl == null ? new Url(value) : new Url(baseUrl, value);
		}

		/// <summary>Writes a URL as relative to <paramref name="baseUrl"/> when it lies below it.</summary>
		public static void SetAttribute(this XmlNode node, string name, IUrl baseUrl, IUrl url) {
			if (url == null) {
				node.SetAttributeString(name, null);
				return;
			}
			string value = baseUrl != null && baseUrl.IsPrefixOf(url) ? url.ToRelative(baseUrl).PlainPath : url.ToFileSystemPath();
			node.SetAttributeString(name, value);
		}

		public static void SetAttribute(this XmlNode node, string name, string value) {
			node.SetAttributeString(name, value);
		}

		public static void SetAttribute(this XmlNode node, string name, object value) {
			node.SetAttributeString(name, value == null ? null : value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
		}

		public static string GetMadCapAttributeString(this XmlNode node, string name, string defaultValue) {
			XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name, XmlDocumentWrapper.MadCapURI];
			return attribute == null ? node.GetAttributeString("MadCap:" + name, defaultValue) : attribute.Value;
		}

		public static string GetTorbeTraAttributeString(this XmlNode node, string name, string defaultValue) {
			XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name, XmlDocumentWrapper.TorbeTraURI];
			return attribute == null ? node.GetAttributeString("TorbeTra:" + name, defaultValue) : attribute.Value;
		}

		public static int GetTorbeTraAttributeInt(this XmlNode node, string name, int defaultValue = 0) {
			return node.GetTorbeTraAttributeString(name, null).GetIntValue(defaultValue);
		}

		/// <summary>Sets a TorbeTra: attribute (in the program's namespace).</summary>
		public static void SetTorbeTraAttribute(this XmlNode node, string name, object value) {
			var element = (XmlElement)node;
			if (value == null) {
				element.RemoveAttribute(name, XmlDocumentWrapper.TorbeTraURI);
				return;
			}
			XmlAttribute attribute = element.OwnerDocument.CreateAttribute("TorbeTra", name, XmlDocumentWrapper.TorbeTraURI);
			attribute.Value = value.ToString();
			element.SetAttributeNode(attribute);
		}
		#endregion

		#region URL lists
		/// <summary>A child element holding URLs as &lt;Url&gt; children, relative to a base folder.</summary>
		public static void AddUrlList(this XmlNode node, IEnumerable<IUrl> urls, string name, IUrl baseUrl) {
			XmlNode list = node.AddChild(name);
			if (urls == null)
				return;
			foreach (IUrl url in urls)
				list.AddChild("Url").InnerText = baseUrl != null && baseUrl.IsPrefixOf(url) ? url.ToRelative(baseUrl).PlainPath : url.ToFileSystemPath();
		}

		public static UrlList GetUrlList(this XmlNode node, string name, IUrl baseUrl) {
			var list = new UrlList();
			XmlNode child = node.LookupChild(name);
			if (child == null)
				return list;
			foreach (XmlNode url in child.LookupChildren("Url"))
				list.Add(baseUrl == null ? new Url(url.InnerText) : new Url(baseUrl, url.InnerText));
			return list;
		}
		#endregion

		#region Documents
		public static void LoadWithoutDocType(this XmlDocument doc, IUrl url) {
			XmlDocumentWrapper.LoadWithoutDocType(doc, url);
		}

		public static void SaveAsXhtml(this XmlDocument doc, IUrl url) {
			XmlDocumentWrapper.SaveAsXhtml(doc, url);
		}

		/// <summary>Removes the TorbeTra:diff marks that a diff left.</summary>
		public static void RemoveDiffStatus(this XmlDocument doc) {
			foreach (XmlElement element in Descendants(doc).ToList()) {
				element.RemoveAttribute("diff", XmlDocumentWrapper.TorbeTraURI);
				element.RemoveAttribute("TorbeTra:diff");
			}
		}

		public static XDocument Load(this XDocument doc, IUrl url) {
			return XDocument.Load(url.ToFileSystemPath(), LoadOptions.PreserveWhitespace);
		}

		public static void Save(this XDocument doc, IUrl url) {
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			doc.Save(url.ToFileSystemPath(), SaveOptions.DisableFormatting);
		}

		public static void Save(this XDocument doc, IUrl url, XmlWriterSettings settings) {
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			using (XmlWriter writer = XmlWriter.Create(url.ToFileSystemPath(), settings))
				doc.Save(writer);
		}

		public static void Save(this XDocument doc, IUrl url, SaveOptions options) {
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			doc.Save(url.ToFileSystemPath(), options);
		}
		#endregion
	}

	public static partial class XmlNodeWrapper {
		public static XmlNode LookupChild(XmlNode node, string name) { return node.LookupChild(name); }
		public static XmlNode LookupChildWithAttribute(XmlNode node, string name, string attribute, string value) { return node.LookupChildWithAttribute(name, attribute, value); }
		public static XmlNode LookupDecendant(XmlNode node, string name) { return node.LookupDecendant(name); }
		public static XmlNodeList LookupDecendants(XmlNode node, string name) { return node.LookupDecendants(name); }
		public static XmlNodeList LookupDescendantsWithAttribute(XmlNode node, string name, string attribute, string value) { return node.LookupDescendantsWithAttribute(name, attribute, value); }
		public static XmlNode AddChild(XmlNode node, string name) { return node.AddChild(name); }
		public static XmlNode AcquireChild(XmlNode node, string name) { return node.AcquireChild(name); }
		public static XmlNode AquireChildWithAttribute(XmlNode node, string name, string attribute, string value) { return node.AquireChildWithAttribute(name, attribute, value); }
		public static int GetAttributeInt(XmlNode node, string name, int defaultValue) { return node.GetAttributeInt(name, defaultValue); }
		public static StringList GetAttributeStringList(XmlNode node, string name, char separator) { return node.GetAttributeStringList(name, separator); }
		public static IUrl GetAttributeUrl(XmlNode node, string name, IUrl baseUrl, IUrl defaultValue) { return node.GetAttributeUrl(name, baseUrl, defaultValue); }
		public static string GetTorbeTraAttributeString(XmlNode node, string name, string defaultValue) { return node.GetTorbeTraAttributeString(name, defaultValue); }
		public static void SetTorbeTraAttribute(XmlNode node, string name, object value) { node.SetTorbeTraAttribute(name, value); }
		public static void SetAttribute(XmlNode node, string name, object value) { node.SetAttribute(name, value); }
		public static void SetAttribute(XmlNode node, string name, IUrl baseUrl, IUrl url) { node.SetAttribute(name, baseUrl, url); }
		public static void SetAttributeString(XmlNode node, string name, string value) { node.SetAttributeString(name, value); }
		public static void RemoveAttribute(XmlNode node, string name) { node.RemoveAttribute(name); }
		public static void AddUrlList(XmlNode node, IEnumerable<IUrl> urls, string name, IUrl baseUrl) { node.AddUrlList(urls, name, baseUrl); }
		public static UrlList GetUrlList(XmlNode node, string name, IUrl baseUrl) { return node.GetUrlList(name, baseUrl); }

		public static T GetAttributeEnum<T>(XmlNode node, string name, T defaultValue) where T : struct {
			T value;
			return Enum.TryParse(node.GetAttributeString(name, null) ?? string.Empty, true, out value) ? value : defaultValue;
		}

		/// <summary>The attribute of the node or, when it has none, of the nearest ancestor that has it.</summary>
		public static string GetInheritedAttributeString(XmlNode node, string name, string defaultValue) {
			for (XmlNode n = node; n != null && !(n is XmlDocument); n = n.ParentNode) {
				string value = n.GetAttributeString(name, null);
				if (value != null)
					return value;
			}
			return defaultValue;
		}

		/// <summary>The node at a simple path of child names below the root (the root itself for an empty path); null when
		/// a step is missing.</summary>
		public static XmlNode LookupSimplePath(XmlNode root, PropertyPath path) {
			XmlNode node = root;
			foreach (string step in path.Parts) {
				node = node.LookupChild(step);
				if (node == null)
					return null;
			}
			return node;
		}

		/// <summary>The node at a simple path, made where steps are missing.</summary>
		public static XmlNode CreateSimplePath(XmlNode root, PropertyPath path) {
			XmlNode node = root;
			foreach (string step in path.Parts)
				node = node.AcquireChild(step);
			return node;
		}

		/// <summary>The diff mark (TorbeTra:diff) of a node; None when it has none.</summary>
		public static XmlDiffStatus GetDiffStatus(XmlNode node) {
			return GetEnumFromString(node.GetTorbeTraAttributeString("diff", null), XmlDiffStatus.None);
		}

		static XmlDiffStatus GetEnumFromString(string text, XmlDiffStatus defaultValue) {
			XmlDiffStatus value;
			return Enum.TryParse(text ?? string.Empty, true, out value) ? value : defaultValue;
		}

		/// <summary>Puts copies of the nodes in the place of <paramref name="node"/> (unwraps it).</summary>
		public static void ReplaceChildWithClones(XmlNode node, XmlNodeList nodes) {
			XmlNode parent = node.ParentNode;
			foreach (XmlNode child in nodes.Cast<XmlNode>().ToList())
				parent.InsertBefore(child.CloneNode(true), node);
			parent.RemoveChild(node);
		}
	}

	public partial class XmlNodeCreator {
		/// <summary>Replaces the node by the element that the markup makes.</summary>
		public string OuterXml {
			get { return Node.OuterXml; }
			set {
				lock (sScratchLock) {
					var doc = new XmlDocument { PreserveWhitespace = true };
					doc.LoadXml(value);
					Node = (XmlElement)Node.OwnerDocument.ImportNode(doc.DocumentElement, true);
				}
			}
		}

		static readonly object sScratchLock = new object();

		/// <summary>Text escaped for use inside XML markup.</summary>
		public static string ToXmlText(string text) {
			return System.Security.SecurityElement.Escape(text ?? string.Empty);
		}
	}

	public partial class XmlLanguage {
		static readonly string[] sRightToLeft = { "ar", "he", "fa", "ur", "yi" };

		public bool IsRightToLeft {
			get { return sRightToLeft.Contains((Code ?? string.Empty).Split('-')[0].ToLowerInvariant()); }
		}
	}
}
