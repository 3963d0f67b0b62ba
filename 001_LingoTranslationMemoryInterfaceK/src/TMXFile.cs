using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;

using TELTATRO.XmlKit;
using TELTATRO.Net3CoreKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit {
	/// <summary>
	/// This class represents a TMX file in C#. 
	/// It can load TMX files from url, update them or create new ones.
	/// </summary>
	public class TMXFile : Controller {

		#region Instance fields
		private XmlDocument mDocument;
		private XmlNode mRoot;
		private IUrl mSourceUrl;
		private IList<TranslationUnit> mTranslationUnits;
		#endregion
		#region Class members

		public static string Extension {
			get { return "tmx"; }
		}
		#endregion
		#region Properties

		public IUrl SourceUrl {
			get { return mSourceUrl; }
			internal set { mSourceUrl = value; }
		}

		public XmlDocument Document {
			get { return mDocument; }
			internal set { mDocument = value; }
		}

		/// <summary>
		/// This returns the root element of the Document, if the root element of the XmlDocument if null
		/// it returns the XmlNode member variable root. So mainly, its lets you set the root.
		/// </summary>
		/// <value>The root.</value>
		public XmlNode Root {
			// Returns null only when no root was set and no document is loaded. Header and Body
			// below dereference it without a check, so both need a loaded document.
			get {
				if (mRoot != null)
					return mRoot;
				else {
					if (mDocument == null) return null;
					return mDocument.DocumentElement;
				}

			}
			set {
				mRoot = value;
			}
		}

		public Int32 NumUnits { get; set; }

		/// <summary>
		/// Gets The xmlNode that contains header information for a TMX file.
		/// I.e: creationtool
		/// </summary>
		/// <value>The header.</value>
		XmlNode Header {
			get {
				if (!Root.HasChildNodes)
					return null;
				return Root.LookupChild("header");
			}
		}

		/// <summary>
		/// Returns an XmlElement for the body xmlnode
		/// </summary>
		/// <value>The body.</value>
		XmlElement Body {
			get {
				if (!Root.HasChildNodes)
					return null;
				// The body is taken as the root's last child rather than looked up by name, so it
				// must be the final node under the root. A trailing comment or text node makes
				// this null.
				return Root.LastChild as XmlElement;
			}
		}


		//Accessors for the TMX file Attributes
		public String CreationTool {
			get {
				return Header.GetAttributeString("creationtool", Branding.Name.ToString());
			}
			set {
				Header.SetAttributeString("creationtool", value);
			}
		}

		public String CreationToolVersion {
			get {
				return Header.GetAttributeString("creationtoolversion", Branding.Version.ToString());
			}
			set {
				Header.SetAttributeString("creationtoolversion", value);
			}
		}

		public DateTime? CreationDate {
			get {
				string time = Header.GetAttributeString("creationdate", null);
				return time.FromTmx8601();
			}
			set {
				if (!value.HasValue) {
					Header.RemoveAttribute("creationdate");
					return;
				}
				Header.SetAttributeString("creationdate", value.Value.ToTmx8601());
			}
		}


		public DateTime? ChangeDate {
			get {
				string time = Header.GetAttributeString("changedate", null);
				return time.FromTmx8601();
			}
			set {
				if (!value.HasValue) {
					Header.RemoveAttribute("changedate");
					return;
				}
				Header.SetAttributeString("changedate", value.Value.ToTmx8601());
			}
		}

		public SegmentationType SegmentationType {
			get {
				string str = Header.GetAttributeString("segtype", "sentence");
				// Enum.Parse is case-sensitive here, so the attribute must spell a
				// SegmentationType member exactly. Any other value throws ArgumentException.
				return (SegmentationType)Enum.Parse(typeof(SegmentationType), str);
			}
			set {
				Header.SetAttributeString("segtype", value.ToString());
			}
		}

		public IEnumerable<TranslationUnit> TranslationUnits {
			get {
				return mTranslationUnits;
			}
			set {
				// Copies the sequence, so later changes to the caller's collection are not seen.
				mTranslationUnits = new List<TranslationUnit>(value);
				// if the document is already cached, then make sure the changes are shown
				// immediately in the XML as well.
				if (Document != null) {
					Uncache();
				}
			}
		}

		/// <summary>
		/// Gets or sets the source language from the header. Returns null when the file holds all languages.
		/// </summary>
		/// <value>The source language.</value>

		public string SourceLanguage {
			get {
				// The header value is lowercased, and the "*all*" marker stands for a multilingual
				// file, which reads back as null.
				string lang = Header.GetAttributeString("srclang", "*all*").ToLowerInvariant();
				if (lang == "*all*")
					return null;
				return lang;
			}
			set {
				string lang;
				// An empty value or "multiple" (any case) stores the "*all*" marker.
				if (string.IsNullOrEmpty(value) || value.EqualsIgnoreCase("multiple"))
					lang = "*all*";
				else
					lang = value.ToLowerInvariant();
				Header.SetAttributeString("srclang", lang);
			}
		}

		public int TranslationUnitCount {
			get {
				return mTranslationUnits.Count;
			}
		}

		public int TranslationUnitVariantCount {
			get {
				// Sums variants over all units, so 3 units holding 2 variants each give 6.
				int count = 0;
				foreach (TranslationUnit unit in mTranslationUnits) {
					count += unit.Count;
				}
				return count;
			}
		}
		#endregion
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="TMXFile"/> class with no translation units.
		/// </summary>
		public TMXFile()
			: this(string.Empty, string.Empty, null) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TMXFile"/> class. When suggestions are given,
		/// the template is loaded and a translation unit is added for each suggestion,
		/// provided both languages are set.
		/// </summary>
		public TMXFile(string sourceLanguage, string targetLanguage, IEnumerable<ITranslationSuggestion> suggestions) {
			mTranslationUnits = new List<TranslationUnit>();
			// Only this path loads the template. The parameterless constructor leaves Document
			// null, so Load or LoadDocument must run before any header, body, ToXml or save member
			// is used.
			if (suggestions != null) {
				LoadTemplate();
				// this check is necesessary in-case we initialize a TMXFile with a bunch of trimmings. 
				if (string.IsNullOrEmpty(sourceLanguage) || string.IsNullOrEmpty(targetLanguage))
					return;
				// Reached only with both languages set. Otherwise the file keeps the template
				// header with no units.
				foreach (ITranslationSuggestion candidate in suggestions) {
					TranslationUnit translationUnit = new TranslationUnit(sourceLanguage, targetLanguage, candidate);
					mTranslationUnits.Add(translationUnit);
				}
			}
		}
		#endregion
		#region Methods

		public XmlDocument ToXml() {
			// Rewrites the body from the unit list first, so the returned document matches the
			// cached units.
			Uncache();
			return Document;
		}

		/// <summary>
		/// Adds a unit to the unit collection.
		/// </summary>
		/// <param name="tu"></param>
		public void AddUnit(TranslationUnit tu) {
			mTranslationUnits.Add(tu);
		}

		/// <summary>
		/// returns the first TranslationUnit that contains the given TranslationUnitVariant.
		/// </summary>
		/// <param name="tuv">Tuv</param>
		/// <returns>Translation Unit</returns>
		public TranslationUnit UnitWithSource(TranslationUnitVariant tuv) {
			return mTranslationUnits.Where(u => u.Contains(tuv)).FirstOrDefault();
		}


		/// <summary>
		/// Reads the translation units from the body of our XmlDocument into our cached list.
		/// </summary>
		protected virtual void Cache() {
			// Replaces the list outright. An abort from ThrowOnAborted leaves it holding only the
			// units read so far.
			var Xtus = Body.LookupChildren("tu");
			mTranslationUnits = new List<TranslationUnit>(Xtus.Count);
			ExecContext.SetProgress(0, Xtus.Count);
			foreach (XmlNode Xtu in Xtus) {
				ThrowOnAborted();
				TranslationUnit translationUnit = new TranslationUnit(Xtu);
				mTranslationUnits.Add(translationUnit);
				ExecContext.IncProgress(1);
			}

		}

		public void Reload() {
			Load(SourceUrl);
		}

		/// <summary>
		/// Loads up the doc information and does set up. I.e Caches the TranslationUnits.
		/// </summary>
		/// <param name="url"></param>
		public void Load(IUrl url) {
			var newdoc = new XmlDocument();
			newdoc.Load(url);
			LoadDocument(newdoc);
		}

		public void LoadDocument(XmlDocument doc) {
			// SourceUrl follows the document's BaseURI, so after LoadTemplate it names the
			// template's location. Set it or use SaveTo before calling Save.
			mSourceUrl = new Url(doc.BaseURI);
			mDocument = doc;
			Cache();
		}

		/// <summary>
		/// Loads the TMX template into our XmlDocument and sets the creation tool, version and date.
		/// </summary>
		public void LoadTemplate() {
			var url = new Url("resources:Templates/Template.tmx");
			// Load must come first, because the three setters below write into the header of the
			// freshly loaded template.
			Load(url);
			CreationTool = GlobalVariables.ProgramTitle;
			CreationToolVersion = System.Windows.Forms.Application.ProductVersion;
			CreationDate = DateTime.UtcNow;

		}

		/// <summary>
		/// saves this class's cached data into the xmldocument instance variable, then saves that instance variable to the source url
		/// </summary>
		public virtual void Save() {
			// Without a source url there is nowhere to write, so this does nothing.
			if (mSourceUrl == null)
				return;
			using (MemoryStream stream = SaveToMemory(mSourceUrl)) {
				// stream gets closed in WriteToDisk
				FileSystem.Shared.WriteToDisk(stream, mSourceUrl);
			}
		}
		public virtual bool SaveTo(IUrl url, bool uncached) {
			// The new url is kept as SourceUrl even when the write fails and TryWriteToDisk
			// returns false.
			SourceUrl = url;
			// With uncached=false, Uncache rebuilds the body from the list alone, dropping units
			// flushed earlier by PartialUncache. After batching, pass true once every pending unit
			// has been flushed.
			MemoryStream stream = uncached ? SaveToMemoryAlreadyUncached(url) : SaveToMemory(url);
			//stream gets closed in WriteToDisk
			return FileSystem.Shared.TryWriteToDisk(stream, url);
		}

		public virtual MemoryStream SaveToMemoryAlreadyUncached(IUrl url) {
			// the xml is expected to be up to date already
			return mDocument.SaveToMemory(Encoding.UTF8);
		}

		public virtual MemoryStream SaveToMemory(IUrl url) {
			// make sure our xml is up to date, then save the file for good measure!
			Uncache();
			return mDocument.SaveToMemory(Encoding.UTF8);
		}

		/// <summary>
		/// This saves our cached data into our xmlDocument, with out writing it back to file.
		/// </summary>
		protected virtual void Uncache() {

			// delete the body
			Body.InnerText = string.Empty;
			// Clearing first means repeated calls never duplicate units. It also drops anything
			// PartialUncache appended, since those units are no longer in the list.
			foreach (TranslationUnit item in this.mTranslationUnits) {
				Body.AppendChildWithClone(item.ToXml());
			}
			NumUnits = mTranslationUnits.Count;
		}

		public virtual void PartialUncache() {
			// Appends without clearing and then empties the list, so the list only holds unwritten
			// units and NumUnits keeps the running total. Batches of 500 and 300 leave NumUnits at
			// 800 and TranslationUnitCount at 0.
			foreach (TranslationUnit item in this.mTranslationUnits) {
				Body.AppendChildWithClone(item.ToXml());
			}
			NumUnits += mTranslationUnits.Count;
			mTranslationUnits = new List<TranslationUnit>();
			// Lets the flushed units be reclaimed between batches. The second Collect picks up
			// objects released by finalizers.
			GC.Collect();

			// these two should come in pairs
			GC.WaitForPendingFinalizers();

			GC.Collect();
		}


		/// <summary>
		/// Returns an empty string.
		/// </summary>
		/// <returns>an empty string.</returns>
		public string Dump() {
			return "";
		}
		#endregion

		public IEnumerable<ITranslationSuggestion> ToSuggestions() {
			// Lazy: TranslationUnits is read only when the result is enumerated, so a change made
			// before then is reflected.
			foreach (TranslationUnit tu in TranslationUnits) {
                yield return tu.ToSuggestion();
			}
		}

        internal TagToken LookupTagByID(string id, TagType type) {
            // Searches the whole header for a tag element whose id attribute matches. An unknown
            // id throws ArgumentOutOfRangeException.
            XmlNode n = this.Header.LookupDescendantWithAttribute("tag", "id", id);
			if (n == null)
				throw new ArgumentOutOfRangeException("id");
			string contents = n.InnerText;
			// A closing tag takes its text from the endmrk attribute, empty when that is absent.
			// Other tag types use the element's inner text.
			if (type == TagType.Close) {
				contents = n.GetAttributeString("endmrk", string.Empty);
			}
			return new TagToken(-1, contents, type, id.GetIntValue(-1));
		}
	}
}
