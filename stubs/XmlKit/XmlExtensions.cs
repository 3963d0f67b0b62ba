// A stand-in for the maker's kit TELTATRO.XmlKit: helpers on XML nodes and documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit {
	public static partial class XmlExtensions {
		public static XmlNode LookupChild(this XmlNode node, string name) {
			return node == null ? null : node.ChildNodes.Cast<XmlNode>().FirstOrDefault(c => c is XmlElement && c.Name == name);
		}

		/// <summary>The child elements of that name, as an XmlNodeList (that LINQ can also read as XmlNodes).</summary>
		public static XmlNodeArrayList LookupChildren(this XmlNode node, string name) {
			return new XmlNodeArrayList(node == null ? Enumerable.Empty<XmlNode>() : node.ChildNodes.Cast<XmlNode>().Where(c => c is XmlElement && c.Name == name));
		}

		public static XmlNode LookupChildWithAttribute(this XmlNode node, string name, string attribute, string value) {
			return node.LookupChildren(name).FirstOrDefault(c => c.GetAttributeString(attribute, null) == value);
		}

		public static XmlNode LookupDescendantWithAttribute(this XmlNode node, string name, string attribute, string value) {
			if (node == null)
				return null;
			foreach (XmlNode child in node.ChildNodes) {
				if (child is XmlElement && child.Name == name && child.GetAttributeString(attribute, null) == value)
					return child;
				XmlNode found = child.LookupDescendantWithAttribute(name, attribute, value);
				if (found != null)
					return found;
			}
			return null;
		}

		public static string GetAttributeString(this XmlNode node, string name, string defaultValue) {
			XmlAttribute attribute = node == null || node.Attributes == null ? null : node.Attributes[name];
			return attribute == null ? defaultValue : attribute.Value;
		}

		/// <summary>Sets the attribute; null removes it.</summary>
		public static void SetAttributeString(this XmlNode node, string name, string value) {
			var element = (XmlElement)node;
			if (value == null)
				element.RemoveAttribute(name);
			else
				element.SetAttribute(name, value);
		}

		public static bool GetAttributeBool(this XmlNode node, string name, bool defaultValue) {
			bool value;
			return bool.TryParse(node.GetAttributeString(name, null), out value) ? value : defaultValue;
		}

		public static int GetAttributeInt(this XmlNode node, string name, int defaultValue) {
			return node.GetAttributeString(name, null).GetIntValue(defaultValue);
		}

		public static void SetAttribute(this XmlNode node, string name, bool value) {
			node.SetAttributeString(name, value ? "true" : "false");
		}

		public static void SetAttribute(this XmlNode node, string name, int value) {
			node.SetAttributeString(name, value.ToString());
		}

		public static void RemoveAttribute(this XmlNode node, string name) {
			((XmlElement)node).RemoveAttribute(name);
		}

		/// <summary>Appends a copy of a node that may belong to another document; returns the copy.</summary>
		public static XmlNode AppendChildWithClone(this XmlNode node, XmlNode child) {
			XmlDocument owner = node as XmlDocument ?? node.OwnerDocument;
			return node.AppendChild(owner.ImportNode(child, true));
		}

		/// <summary>An XPath that finds this node again from the document's root.</summary>
		public static string XPath(this XmlNode node, XmlNamespaceManager manager) {
			var steps = new List<string>();
			for (XmlNode n = node; n != null && !(n is XmlDocument); n = n.ParentNode) {
				string name = n.Name;
				if (n.NamespaceURI.Length > 0 && n.Prefix.Length == 0 && manager != null) {
					string prefix = manager.LookupPrefix(n.NamespaceURI);
					if (!string.IsNullOrEmpty(prefix))
						name = prefix + ":" + n.LocalName;
				}
				int index = 1;
				for (XmlNode s = n.PreviousSibling; s != null; s = s.PreviousSibling)
					if (s.Name == n.Name)
						index++;
				steps.Insert(0, name + "[" + index + "]");
			}
			return "/" + string.Join("/", steps);
		}

		/// <summary>Loads the document from a URL (file:, resources:, app: or a path).</summary>
		public static void Load(this XmlDocument doc, IUrl url) {
			doc.Load(url.ToFileSystemPath());
		}

		public static MemoryStream SaveToMemory(this XmlDocument doc, Encoding encoding) {
			var stream = new MemoryStream();
			var settings = new XmlWriterSettings { Encoding = encoding };
			using (XmlWriter writer = XmlWriter.Create(stream, settings))
				doc.Save(writer);
			stream.Position = 0;
			return stream;
		}
	}

	/// <summary>Makes elements in one shared scratch document.</summary>
	public partial class XmlNodeCreator {
		static readonly XmlDocument sScratch = new XmlDocument();

		public XmlNodeCreator(string name) {
			lock (sScratch)
				Node = sScratch.CreateElement(name);
		}

		public static XmlNodeCreator SafeCreate(string name) {
			return new XmlNodeCreator(name);
		}

		public XmlElement Node { get; private set; }

		public void SetAttribute(string name, string value) {
			Node.SetAttribute(name, value);
		}

		public void AppendInnerXml(string xml) {
			lock (sScratch) {
				XmlDocumentFragment fragment = sScratch.CreateDocumentFragment();
				fragment.InnerXml = xml;
				Node.AppendChild(fragment);
			}
		}
	}

	public static partial class XmlNodeWrapper {
		public static string GetAttributeString(XmlNode node, string name, string defaultValue) {
			return node.GetAttributeString(name, defaultValue);
		}
	}
}
