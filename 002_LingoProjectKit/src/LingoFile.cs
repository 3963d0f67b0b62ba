/*
 * Base class for XML-backed project files: it holds the XmlDocument and its source url, and
 * exposes attributes through property paths. Load reads the XML, then LoadDocument calls Clear,
 * stores the document and calls Cache so subclasses can pull their fields out. SaveToMemory calls
 * Uncache before serializing so subclasses write their fields back first; Save and SaveTo both go
 * through it. A property path starts with a kind token ("attribute", "iattribute", "nattribute",
 * and "pattribute" for writes), the middle segments name the element path, and the last names the
 * attribute.
 */
using System;
using System.IO;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.XliffKit;

namespace TELTATRO.LingoProjectKit
{
    public class LingoFile : Controller, IDisposable, IPropertyHolder
    {
		private bool mDisposed;
		
		#region IPropertyHolder Members
		
		/// <summary>
		/// Fallback for attributes missing from the XML; only HomePageURL has a built-in value, and
		/// subclasses can override to add more.
		/// </summary>
		public virtual object GetDefaultAttributeValue(string attribute, object defValue)
		{
			if (attribute == "HomePageURL")
				return "http://www.software-vendor.example";
			return defValue;
		}

		public virtual object GetDefaultValue(PropertyPath path, object defValue)
		{
			// Path kinds other than the attribute kinds return defValue unchanged.
			string First = path.TryGetAt(0);
			if (First == "attribute" || First == "nattribute" || First == "iattribute")
			{
				string Prop = path.Last;
				return GetDefaultAttributeValue(Prop, defValue);
			}
			return defValue;
		}

		public virtual bool LookupAttributeBool(string prop)
		{
			// A missing or unparsable attribute gives false, since null is passed as the string
			// default.
			return Value.GetBooleanValue(LookupAttributeString(prop, null), false);
		}

		public virtual int LookupAttributeInt(string prop, int def)
		{
			PropertyPath p = new PropertyPath("attribute", prop);
			return Value.GetIntValue(TryGetProperty(p, null), def);
		}

		public virtual string LookupAttributeString(string prop, string def)
		{
			PropertyPath p = new PropertyPath("attribute", prop);
			return Value.GetStringValue(TryGetProperty(p, null), def);
		}

		public virtual void SetAttribute(string prop, object value)
		{
			PropertyPath p = new PropertyPath("attribute", prop);
			SetProperty(p, value);
		}

		public virtual void SetProperty(PropertyPath path, object value)
		{
			XmlNode Root = this.Root;
			string First = path.TryGetAt(0);
			if (First == "attribute" || First == "iattribute" || First == "nattribute" || First == "pattribute")
			{
				string Prop = path.Last;

				// Drops the kind token and the attribute name; ("attribute","Settings","Lang")
				// addresses attribute "Lang" on element path "Settings", and a two-part path
				// leaves an empty element path.
				PropertyPath SimplePath = path.Subpath(1, path.Count - 2);
				// Missing elements are created so a write always has a target; "pattribute" then
				// writes on the parent of the addressed element.
				XmlNode Node = XmlNodeWrapper.CreateSimplePath(Root, SimplePath);
				if (First == "pattribute")
				{
					XmlNodeWrapper.SetAttribute(Node.ParentNode, Prop, value);
				}
				else
				{
					XmlNodeWrapper.SetAttribute(Node, Prop, value);
				}
			}
			else
				throw new ArgumentException("SetProperty:Unsupported property path type " + path);
		}

		public virtual object TryGetProperty(PropertyPath path, object defValue)
		{
			XmlNode Root = this.Root;
			string First = path.TryGetAt(0);
			if (First == "attribute" || First == "nattribute" || First == "iattribute")
			{
				string Prop = path.Last;
				PropertyPath SimplePath = path.Subpath(1, path.Count - 2);
				// Reads use lookup, which creates nothing; a missing element returns defValue
				// directly, bypassing GetDefaultValue.
				XmlNode Node = XmlNodeWrapper.LookupSimplePath(Root, SimplePath);
				if (Node == null)
					return defValue;
				if (First == "iattribute")
				{
					// The cast needs defValue to be a string or null, otherwise it throws
					// InvalidCastException.
					return XmlNodeWrapper.GetInheritedAttributeString(Node, Prop, (string) defValue);
				}
				else
				{
					object val = XmlNodeWrapper.GetAttributeString(Node, Prop, null);
					if (val == null)
					{
						// A missing attribute on an existing element falls through to
						// GetDefaultValue, which subclasses can override to supply defaults.
						return GetDefaultValue(path, defValue);
					}
					else
						return val;
				}
			}
			else
				throw new ArgumentException("TryGetProperty: Unsupported property path type " + path);
		}
		
		#endregion
		
		#region IDisposable Members
		
		public bool IsDisposed
		{
			get { return mDisposed; }
		}

		protected virtual void Clear()
		{
		}

		
		void Dispose(bool disposing)
		{
			// The flag makes a second Dispose a no-op, so Clear runs at most once through this
			// path.
			if (mDisposed)
				return;
			mDisposed = true;

			if (disposing)
			{
				Clear();
				Document = null;
			}
		}
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		#endregion
		
		public IUrl BaseUrl
		{
			get
			{
				if (SourceUrl == null)
					return null;
				return SourceUrl.ToFolder();
			}
		}

		public XmlDocument Document { get; protected set; }
		public XmlNode Root
		{
			get
			{
				if (Document == null)
					return null;
				return Document.DocumentElement;
			}

			set
			{
				if (Document == null)
					throw new NullReferenceException("Document is null");

				// The given node's outer XML replaces the document content as text, so the passed
				// node itself is not attached.
				Document.InnerXml = value.OuterXml;
			}
		}

		public int FileFormatVersion
		{
			// Defaults to 1 when the attribute is absent or not an integer.
			get { return this.LookupAttributeInt("FileFormatVersion", 1); }
			protected set { this.SetAttribute("FileFormatVersion", value); }
		}

		public IUrl SourceUrl { get; set; }

		public virtual string SourceLanguage { get; protected set; }

		public LingoFile()
		{
		}

		protected virtual void Cache()
		{
		}

		public void Reload()
		{
			Load(SourceUrl);
		}

        public virtual void Load(IUrl url)
        {
        	SourceUrl = url;
            var doc = new XmlDocument();
            XmlDocumentWrapper.Load(doc, url);
            LoadDocument(doc);
        }

		public void LoadDocument(XmlDocument doc)
		{
			// Clear runs before the new document is stored so subclasses can drop old state. An
			// existing SourceUrl is kept, and doc.BaseURI is used only when none is set.
			Clear();
			IUrl url = SourceUrl;
			if (url == null)
				url = new Url(doc.BaseURI);

			SourceUrl = url;
			Document = doc;
			Cache();
		}

		public void LoadXml(string xml)
		{
			XmlDocument d = new XmlDocument();
			// Starts from a shallow clone of the current root, which keeps its attributes but no
			// children, so a null xml keeps the root and empties its content; a non-null xml
			// replaces it entirely.
			if (this.Root != null)
				d.InnerXml = this.Root.CloneNode(false).OuterXml;
			if (xml != null)
				d.InnerXml = xml;
			LoadDocument(d);
		}

        public virtual void Save()
        {
	        // Without a SourceUrl nothing is written. The read-only flag is cleared so an existing
	        // file can be overwritten.
	        if (SourceUrl == null)
				return;
			if (SourceUrl.DoesFileExist())
				FileSystem.Shared.SetReadOnly(SourceUrl, false);
			using (MemoryStream ms = SaveToMemory(SourceUrl))
			{
				FileSystem.Shared.WriteToDisk(ms, SourceUrl);
			}
		}

        public virtual bool SaveTo(IUrl url)
        {
			// SourceUrl is left unchanged, and the method returns true whenever no exception is
			// thrown.
			MemoryStream ms = SaveToMemory(url);
            FileSystem.Shared.WriteToDisk(ms, url);
			return true;
        }

		public virtual MemoryStream SaveToMemory(IUrl url)
		{
			Uncache();
			return XmlDocumentWrapper.SaveToMemory(Document);
		}

		public bool TryLoad(IUrl url)
        {
            // Reset first so that, after a false result, LastException holds this call's
            // exception.
            ExecContext.LastException = null;
            try
            {
                Load(url);
                return true;
            }
            catch (Exception e)
            {
                ExecContext.LastException = e;
            }
            return false;
        }

		protected virtual void Uncache()
		{
		}

		protected IUrl ResolveUrl(string src)
		{
			return new Url(BaseUrl, src);
		}

		public static SegmentStatus GetStatusForSegment(XmlNode t)
		{
			// An element keeps its status in its own TorbeTra:segmentStatus attribute. An
			// attribute's status is stored on the owning element under a suffixed name, so
			// attribute "title" uses "TorbeTra:segmentStatus-title". Only elements and attributes
			// are handled, and a missing status reads as NeedsTranslation.
			if (t.NodeType == XmlNodeType.Element)
			{
				return XmlNodeWrapper.GetAttributeEnum<SegmentStatus>(t, "TorbeTra:segmentStatus", SegmentStatus.NeedsTranslation);
			}
			string fullName = string.Format("TorbeTra:segmentStatus-{0}", t.LocalName);
			XmlElement e = (t as XmlAttribute).OwnerElement;
			return XmlNodeWrapper.GetAttributeEnum<SegmentStatus>(e, fullName, SegmentStatus.NeedsTranslation);
		}

		public static void SetStatusForSegment(XmlNode n, SegmentStatus status)
		{
			if (n.NodeType == XmlNodeType.Element)
			{
				// Writes the same names that GetStatusForSegment reads, with the TorbeTra prefix
				// added by SetTorbeTraAttribute.
				XmlNodeWrapper.SetTorbeTraAttribute(n, "segmentStatus", status);
				return;
			}
			XmlElement e = (n as XmlAttribute).OwnerElement;
			XmlNodeWrapper.SetTorbeTraAttribute(e, "segmentStatus-" + n.LocalName, status);
		}
		
		#region Object Overrides
		
		public override string ToString()
		{
			if (SourceUrl == null)
				return base.ToString();
			return SourceUrl.ToString();
		}
		#endregion
    }
}
