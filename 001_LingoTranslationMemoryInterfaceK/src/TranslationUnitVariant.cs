using System;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit {
	/// <summary>
	/// One language's variant of a translation unit: the TMX &lt;tuv&gt; with its segment and metadata.
	/// Until ToXml() is called the root holds only the segment text.
	/// </summary>
	public class TranslationUnitVariant {

		#region Instance fields
		string mLanguage;
		ITokenizedString mTokenizedString;
		#endregion

		#region Properties

		/// <summary>The id of the segment in a translation memory; -1 when not from one.</summary>
		public int ID { get; set; }

		/// <summary>The lower-case language code.</summary>
		public string Language {
			get { return mLanguage; }
			set {
				// A null code stays null; any change marks the node stale.
				mLanguage = value == null ? null : value.ToLowerInvariant();
				IsUpToDate = false;
			}
		}

		/// <summary>The segment's text, with a marker where each tag stands.</summary>
		public string SegmentText {
			get { return mTokenizedString != null ? mTokenizedString.ComparisonString : Root.InnerText; }
			set {
				Root.InnerText = value ?? string.Empty;
				// Dropping the tokenized string makes the getter read the root text, and ToXml
				// rebuilds the tokens from it.
				mTokenizedString = null;
				IsUpToDate = false;
			}
		}

		public ITokenizedString TokenizedString {
			get { return mTokenizedString; }
			set {
				mTokenizedString = value;
				IsUpToDate = false;
			}
		}

		public XmlNode Root { get; private set; }

		public bool IsUpToDate { get; set; }

		public DateTime? CreationDate { get; set; }
		public DateTime? ChangeDate { get; set; }
		public string Creator { get; set; }
		public string LastModifier { get; set; }
		public string Document { get; set; }
		public string Project { get; set; }
		public string Domain { get; set; }
		public string Client { get; set; }
		#endregion

		#region Constructors

		public TranslationUnitVariant() {
			Root = XmlNodeCreator.SafeCreate("tuv").Node;
			ID = -1;
		}

		/// <summary>
		/// Reads a &lt;tuv&gt; node: its language, dates, creator, modifier, props and segment.
		/// </summary>
		public TranslationUnitVariant(XmlNode tuv) {
			// Root is assigned first because Prop searches it for the prop children.
			Root = tuv;
			ID = -1;
			// xml:lang wins over lang; with neither, the language is an empty string, never null.
			mLanguage = (tuv.GetAttributeString("xml:lang", null) ?? tuv.GetAttributeString("lang", string.Empty)).ToLowerInvariant();
			CreationDate = tuv.GetAttributeString("creationdate", null).FromTmx8601();
			ChangeDate = tuv.GetAttributeString("changedate", null).FromTmx8601();
			Creator = tuv.GetAttributeString("creationid", null);
			LastModifier = tuv.GetAttributeString("changeid", null);
			Document = Prop("x-document");
			Project = Prop("x-project");
			Domain = Prop("x-domain");
			Client = Prop("x-client");
			XmlNode seg = tuv.LookupChild("seg");
			// A tuv without a seg gets an empty segment rather than a null one.
			mTokenizedString = TELTATRO.TextUtilitiesKit.TokenizedString.CreateFromTmx(seg == null ? string.Empty : seg.InnerXml);
			// Freshly read values match the node, so nothing needs writing yet.
			IsUpToDate = true;
		}

		public TranslationUnitVariant(string language, ITokenizedString segment)
			: this() {
			Language = language;
			// Set through the field; the Language setter above has already marked the variant
			// stale.
			mTokenizedString = segment;
		}
		#endregion

		#region Methods

		string Prop(string type) {
			XmlNode prop = Root.LookupChildWithAttribute("prop", "type", type);
			return prop == null ? null : prop.InnerText;
		}

		void AddProp(string type, string value) {
			// Null or empty values write no prop, so they read back as null.
			if (string.IsNullOrEmpty(value))
				return;
			XmlElement prop = Root.OwnerDocument.CreateElement("prop");
			prop.SetAttribute("type", type);
			prop.InnerText = value;
			Root.AppendChild(prop);
		}

		/// <summary>
		/// Writes the variant into its root node as a TMX &lt;tuv&gt; and returns it.
		/// </summary>
		public XmlNode ToXml() {
			// the segment is kept as a tokenized string: after this call the root's text holds the metadata as well
			if (mTokenizedString == null)
				mTokenizedString = new TELTATRO.TextUtilitiesKit.TokenizedString(Root.InnerText);
			// The TMX form is taken before RemoveAll clears the root's attributes and children,
			// including any segment text.
			string tmx = mTokenizedString.TmxString;
			// Attributes not written below, such as a plain lang, are dropped; ID is never
			// written.
			Root.RemoveAll();
			Root.SetAttributeString("xml:lang", Language);
			Root.SetAttributeString("creationdate", CreationDate.HasValue ? CreationDate.Value.ToTmx8601() : null);
			Root.SetAttributeString("creationid", Creator);
			Root.SetAttributeString("changedate", ChangeDate.HasValue ? ChangeDate.Value.ToTmx8601() : null);
			Root.SetAttributeString("changeid", LastModifier);
			AddProp("x-document", Document);
			AddProp("x-project", Project);
			AddProp("x-domain", Domain);
			AddProp("x-client", Client);
			XmlElement seg = Root.OwnerDocument.CreateElement("seg");
			seg.InnerXml = tmx;
			Root.AppendChild(seg);
			IsUpToDate = true;
			return Root;
		}

		public override string ToString() {
			return string.Format("{0}: {1}", Language, mTokenizedString == null ? Root.InnerText : mTokenizedString.DisplayString);
		}
		#endregion
	}
}
