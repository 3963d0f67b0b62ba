using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.Net3CoreKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit {
	/// <summary>
	/// The entire purpose of this class is to manage Translation units, 
	/// photo-copying another translation memory format, and then rendering it into .TMX.
	/// </summary>

	public class TranslationUnit : ICollection<TranslationUnitVariant>, IEnumerable<TranslationUnitVariant>, INotifyPropertyChanged {

		/// <summary>
		/// Units without a creation id sort after those with one, and two missing ids compare
		/// equal.
		/// </summary>
		public static int CompareByCreator(TranslationUnit firstUnit, TranslationUnit secondUnit) {
			if (firstUnit.CreationId == null) {
				if (secondUnit.CreationId == null) {
					return 0;
				}
				return 1;
			}
			if (secondUnit.CreationId == null) {
				return -1;
			}
			return firstUnit.CreationId.CompareTo(secondUnit.CreationId);
		}
		/// <summary>
		/// Only the first variant's Project counts. If either unit has no variants the result is 0.
		/// A null Project sorts after any non-null one.
		/// </summary>
		public static int CompareByProject(TranslationUnit firstUnit, TranslationUnit secondUnit) {
			if (firstUnit.HasFirstVariant() && secondUnit.HasFirstVariant()) {
				if (firstUnit.FirstVariant.Project == null) {
					if (secondUnit.FirstVariant.Project == null) {
						return 0;
					}
					return 1;
				}
				if (secondUnit.FirstVariant.Project == null) {
					return -1;
				}
				return firstUnit.FirstVariant.Project.CompareTo(secondUnit.FirstVariant.Project);
			}
			return 0;
		}

		public static int CompareByDomain(TranslationUnit firstUnit, TranslationUnit secondUnit) {
			if (firstUnit.HasFirstVariant() && secondUnit.HasFirstVariant()) {
				if (firstUnit.FirstVariant.Domain == null) {
					if (secondUnit.FirstVariant.Domain == null) {
						return 0;
					}
					return 1;
				}
				if (secondUnit.FirstVariant.Domain == null) {
					return -1;
				}
				return firstUnit.FirstVariant.Domain.CompareTo(secondUnit.FirstVariant.Domain);
			}
			return 0;
		}
		public static int CompareByClient(TranslationUnit firstUnit, TranslationUnit secondUnit) {
			if (firstUnit.HasFirstVariant() && secondUnit.HasFirstVariant()) {
				if (firstUnit.FirstVariant.Client == null) {
					if (secondUnit.FirstVariant.Client == null) {
						return 0;
					}
					return 1;
				}
				if (secondUnit.FirstVariant.Client == null) {
					return -1;
				}
				return firstUnit.FirstVariant.Client.CompareTo(secondUnit.FirstVariant.Client);
			}
			return 0;
		}
        public static int CompareByDocument(TranslationUnit firstUnit, TranslationUnit secondUnit) {
            if (firstUnit.HasFirstVariant() && secondUnit.HasFirstVariant()) {
                if (firstUnit.FirstVariant.Document == null) {
                    if (secondUnit.FirstVariant.Document == null) {
                        return 0;
                    }
                    return 1;
                }
                if (secondUnit.FirstVariant.Document == null) {
                    return -1;
                }
                return firstUnit.FirstVariant.Document.CompareTo(secondUnit.FirstVariant.Document);
            }
            return 0;
        }

		public static int CompareByLastModifier(TranslationUnit firstUnit, TranslationUnit secondUnit) {
			if (firstUnit.HasFirstVariant() && secondUnit.HasFirstVariant()) {
				if (firstUnit.FirstVariant.LastModifier == null) {
					if (secondUnit.FirstVariant.LastModifier == null) {
						return 0;
					}
					return 1;
				}
				if (secondUnit.FirstVariant.LastModifier == null) {
					return -1;
				}
				return firstUnit.FirstVariant.LastModifier.CompareTo(secondUnit.FirstVariant.LastModifier);
			}
			return 0;
		}

		/// <summary>
		/// A missing creation date sorts after any present date.
		/// </summary>
		public static int CompareByDateCreated(TranslationUnit firstUnit, TranslationUnit secondUnit) {
			if (firstUnit.CreationDate == null) {
				if (secondUnit.CreationDate == null) {
					return 0;
				}
				return 1;
			}
			if (secondUnit.CreationDate == null) {
				return -1;
			}
			return DateTime.Compare((DateTime)firstUnit.CreationDate, (DateTime)secondUnit.CreationDate);
		}

		public static int CompareByDateModified(TranslationUnit firstUnit, TranslationUnit secondUnit) {
			// the later change date of the first two variants; a missing variant or date counts as none
			DateTime? firstdate;
			// Nullable.Compare ranks null below any date, so a single present date wins. On equal
			// dates, variant 1's date is taken.
			if (Nullable.Compare(firstUnit[0].ChangeDate, firstUnit[1].ChangeDate) > 0) {
				firstdate = firstUnit[0].ChangeDate;
			} else {
				firstdate = firstUnit[1].ChangeDate;
			}

			DateTime? seconddate;
			if (Nullable.Compare(secondUnit[0].ChangeDate, secondUnit[1].ChangeDate) > 0) {
				seconddate = secondUnit[0].ChangeDate;
			} else {
				seconddate = secondUnit[1].ChangeDate;
			}
			if (firstdate == null) {
				if (seconddate == null) {
					return 0;
				}
				return 1;
			}
			if (seconddate == null) {
				return -1;
			}
			return DateTime.Compare((DateTime)firstdate, (DateTime)seconddate);
		}

		#region Instance fields
		IList<TranslationUnitVariant> mVariants;
		string mContext;
		int mIndex;
		#endregion

		#region Properties

		/// <summary>
		/// This returns a list of all variants meeting that language.
		/// </summary>
		/// <value></value>
		public IEnumerable<TranslationUnitVariant> this[string language] {
			get {
				// The argument is lowercased but the variant's Language is compared as stored. A
				// null argument throws. The filter runs lazily, so it sees the variants present
				// when it is enumerated.
				return mVariants.Where(v => v.Language == language.ToLowerInvariant());
			}
		}

		/// <summary>
		/// Provides access to the variant that is in the right spot.
		/// </summary>
		/// <value>Off of our index</value>
		public TranslationUnitVariant this[int i] {
			get {
				// An index past the end returns a new variant that is not stored in this unit, so
				// changes to it are lost. A negative index still throws.
				if (mVariants.Count > i) {
					return mVariants[i];
				} else {
					return new TranslationUnitVariant();
				}
			}
		}

		/// <summary>
		/// Returns the first variant language
		/// </summary>
		/// <value>The source language.</value>
		public TranslationUnitVariant FirstVariant {
			get {
				// Throws when the unit has no variants; check HasFirstVariant first.
				return mVariants[0];
			}
		}

		/// <summary>
		/// Returns the target variant of a TranslationUnit.
		/// </summary>
		/// <value>The target language.</value>
		public TranslationUnitVariant SecondVariant {
			get {
				// Throws unless there are at least two variants; see HasSecondVariant.
				return mVariants[1];
			}
		}

		/// <summary>
		/// Gets the root node.
		/// </summary>
		/// <value>The root.</value>
		XmlNode Root { get; set; }

		public DateTime? CreationDate {
			get {
				string time = Root.GetAttributeString("creationdate", null);
				return time.FromTmx8601();
			}
			set {
				// A null date removes the attribute instead of writing an empty value.
				if (!value.HasValue) {
					Root.RemoveAttribute("creationdate");
					return;
				}
				Root.SetAttributeString("creationdate", value.Value.ToTmx8601());
			}
		}

		public DateTime? ChangeDate {
			get {
				string time = Root.GetAttributeString("changedate", null);
				return time.FromTmx8601();
			}
			set {
				if (!value.HasValue) {
					Root.RemoveAttribute("changedate");
					return;
				}
				Root.SetAttributeString("changedate", value.Value.ToTmx8601());
			}
		}
		public string SourceLanguage {
			get {
				// An empty srclang reads as null; any other value is returned lowercase.
				string lang = Root.GetAttributeString("srclang", string.Empty);
				if (string.IsNullOrEmpty(lang))
					return null;
				return lang.ToLowerInvariant();
			}
			set {
				if (string.IsNullOrEmpty(value)) {
					value = null;
				} else {
					value = value.ToLowerInvariant();
				}
				// Compares against the old value before the attribute is overwritten, so the
				// source variant is marked stale only on a real change.
				if (SourceLanguage != value && mVariants.Count > 0) {
					mVariants[0].IsUpToDate = false;
				}
				Root.SetAttributeString("srclang", value);
			}
		}

		public string CreationId {
			get {
				// An empty creationid attribute is reported as null.
				string creationId = Root.GetAttributeString("creationid", string.Empty);
				if (string.IsNullOrEmpty(creationId))
					return null;
				return creationId;
			}
			set {
				Root.SetAttributeString("creationid", value);
			}
		}

		/// <summary>
		/// -1 means unknown; ToXml then writes no x-rank prop.
		/// </summary>
		int mRank = -1;

		/// <summary>
		/// The rank of this unit, read from the x-rank property; -1 when unknown.
		/// </summary>
		internal int Rank {
			get {
				return mRank;
			}
			private set {
				mRank = value;
			}
		}


		internal bool ShouldDelete {
			// Stored as an attribute on the tu node itself, so it is carried into ToXml output.
			get { return Root.GetAttributeBool("Deleted", false); }
			set { Root.SetAttribute("Deleted", value); }
		}

		/// <summary>
		/// The tuid of this unit; -1 when not set.
		/// </summary>
		/// <value></value>
		public int ID {
			get { return Root.GetAttributeInt("tuid", -1); }
			set { Root.SetAttribute("tuid", value); }
		}

		internal bool IsUpToDate {
			get {
				// A unit with no variants counts as up to date.
				foreach (TranslationUnitVariant tuv in this.mVariants) {
					if (!tuv.IsUpToDate)
						return false;
				}
				return true;
			}
		}

		/// <summary>
		/// This property is useful when were attach context to Document Context.
		/// Something like tu.Context = doc.DocumentUrl + pos.
		/// </summary>
		public string Context {
			get {
				return mContext;
			}
			set {
				mContext = value;
			}
		}

		/// <summary>
		/// The index of this unit. Raises PropertyChanged when set.
		/// </summary>
		public int Index {
			get {
				return mIndex;
			}
			set {
				// Raises the event even when the value is unchanged.
				mIndex = value;
				RaisePropertyChanged("Index");
            }
		}


		#endregion
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="TranslationUnit"/> class.
		/// </summary>
		public TranslationUnit() {
            XmlNodeCreator xnc = XmlNodeCreator.SafeCreate("tu");
            Root = xnc.Node;
			mVariants = new List<TranslationUnitVariant>();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TranslationUnit"/> class.
		/// </summary>
		/// <param name="tu">The tu.</param>
		public TranslationUnit(XmlNode tu) {
			Root = tu;
			mVariants = new List<TranslationUnitVariant>();
			// An absent x-rank prop parses from an empty string, with -1 as the fallback.
			this.mRank = ParseProp(tu, "x-rank").GetIntValue(-1);
			this.mContext = ParseProp(tu, "x-context");
			// ParseProp never returns null, so Contains is safe here. A context without a comma is
			// stored as empty.
			if (!mContext.Contains(","))
				this.mContext = "";



			// Load replaces the variant list just created.
			Load();
		}
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="TranslationUnit"/> class.
		/// </summary>
		/// <param name="sourceLanguage">Source language.</param>
		/// <param name="targetLanguage">Target language.</param>
		/// <param name="translation">Translation.</param>
		public TranslationUnit(string sourceLanguage, string targetLanguage, ITranslationSuggestion translation) {
			XmlNodeCreator xnc = XmlNodeCreator.SafeCreate("tu");
            Root = xnc.Node;
			mVariants = new List<TranslationUnitVariant>(2);
			TranslationUnitVariant sourceVariant = new TranslationUnitVariant(sourceLanguage, translation.SourceSegment);
			TranslationUnitVariant targetVariant = new TranslationUnitVariant(targetLanguage, translation.TargetSegment);
			mVariants.Add(sourceVariant);
			mVariants.Add(targetVariant);
			mRank = translation.Rank;
			// Assigned after both variants are added, so a non-empty language that differs from
			// the current srclang marks the source variant out of date. The ID is left unset.
			this.SourceLanguage = sourceLanguage; //we use srclang now, the whole indexing thing was kind of messy.
		}

		/// <summary>
		/// A simple function to check if this contains the first variant.
		/// </summary>
		/// <returns></returns>
		public bool HasFirstVariant() {
			return mVariants.Count >= 1;
		}

		/// <summary>
		/// A simple function to check if this contains the second variant.
		/// </summary>
		/// <returns></returns>
		public bool HasSecondVariant() {
			return mVariants.Count >= 2;
		}

		/// <summary>
		/// converts this to a representation in XML, the xml nodes are never found in our document, we make a copy in where this is called.
		/// </summary>
		/// <returns></returns>
		public XmlNode ToXml() {
				// Setting InnerText to empty drops all child nodes, so props and variants are
				// rebuilt on each call instead of piling up. Attributes are kept. The unit's own
				// node is returned.
				Root.InnerText = String.Empty;
				AddProp("x-rank", Rank.ToString());
				// Written even when the context is empty.
				AddProp("x-context", mContext);
			
				foreach (TranslationUnitVariant tuv in mVariants) {
					// Each variant's XML is cloned before it is appended.
					Root.AppendChildWithClone(tuv.ToXml());
				}
			
			return Root;
		}

		private void AddProp(string type, string value) {
			if (Rank < 0 && type == "x-rank")
				return;
            
			TELTATRO.XmlKit.XmlNodeCreator creator = new XmlNodeCreator("prop");
			creator.SetAttribute("type", type);
			creator.Node.InnerText = value;
			Root.AppendChildWithClone(creator.Node);
		}

		private string ParseProp(XmlNode n, string type) {
			XmlNode prop = n.LookupChildWithAttribute("prop", "type", type);
			if (prop == null) {
				return "";
			} else {
				return prop.InnerText;
			}
		}

		internal ITranslationSuggestion ToSuggestion() {
	        // A missing variant gives an unstored empty variant through the indexer. The
	        // suggestion gets ID 0, no context and no source URL.
	        return new TranslationSuggestion(this[0].TokenizedString, this[1].TokenizedString, "", "", Rank, null);
		}

		void Load() {
			XmlNode Xtu = this.Root;
			// A tu that has children but no tuv elements loads with zero variants.
			if (Xtu.Name != "tu") {
				throw new ArgumentOutOfRangeException(String.Format("Attempt failed to load a TranslationUnit from a {0} node instead of a tu node.", Xtu.Name));
			}
			if (!Xtu.HasChildNodes) {
				throw new ArgumentOutOfRangeException("tu node has no translation data.");
			}

			var variants = Xtu.LookupChildren("tuv");
			mVariants = new List<TranslationUnitVariant>(variants.Count);
			foreach (XmlNode variant in variants) {
				TranslationUnitVariant tuv = new TranslationUnitVariant(variant);
				mVariants.Add(tuv);
			}

		}

		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("TUVs: {0}", mVariants.Count.ToString());
			return sb.ToString();
		}
		#region ICollection<TranslationUnitVariant> Wrappers

		public void Add(TranslationUnitVariant item) {
			// An item already present, by the list's equality, is ignored, so Add never
			// duplicates.
			if (this.mVariants.Contains(item)) {
				return;
			}
			this.mVariants.Add(item);
		}

		public void Clear() {
			this.mVariants.Clear();
		}

		public bool Contains(TranslationUnitVariant item) {
			return this.mVariants.Contains(item);
		}

		public void CopyTo(TranslationUnitVariant[] array, int arrayIndex) {
			this.mVariants.CopyTo(array, arrayIndex);
		}

		public int Count {
			get {
				return this.mVariants.Count;
			}
		}

		public bool IsReadOnly {
			get {
				return false;
			}
		}

		public bool Remove(TranslationUnitVariant item) {
			return this.mVariants.Remove(item);
		}


		#endregion


		#region IEnumerable<TranslationUnitVariant> Members

		public IEnumerator<TranslationUnitVariant> GetEnumerator() {
			return this.mVariants.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return this.mVariants.GetEnumerator();
		}


		#endregion

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string p) {
            // Raised synchronously on the caller's thread, and only when a handler is attached.
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(p));
            }

        }
    }
}
