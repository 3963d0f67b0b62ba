/*
 * Holds a source language, a target language and a direction flag, and is used as a value.
 * Equality compares language codes, and a bidirectional pair also equals its reversed pair.
 * Languages can be passed directly or looked up by code in the shared XmlLanguageManager.
 */
namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	using System;
	using TELTATRO.CoreKit;
	using TELTATRO.XmlKit;
	
	public class LanguagePair : ICloneable
	{
		#region fields
		private XmlLanguage mSourceLanguage;
		private XmlLanguage mTargetLanguage;
		private bool mBidirectional;
		#endregion
		
		#region Properties
		public XmlLanguage SourceLanguage
		{
			get
			{
				return this.mSourceLanguage;
			}
			set
			{
				this.mSourceLanguage = value;
			}
		}
		public XmlLanguage TargetLanguage
		{
			get
			{
				return this.mTargetLanguage;
			}
			set
			{
				this.mTargetLanguage = value;
			}
		}
		public bool IsBidirectional
		{
			get
			{
				return this.mBidirectional;
			}
			set
			{
				this.mBidirectional = value;
			}
		}
		#endregion
		
		#region constructors
		public LanguagePair()
		{
		}
		public LanguagePair(XmlLanguage src, XmlLanguage tgt)
		{
			this.mSourceLanguage = src;
			this.mTargetLanguage = tgt;
		}
		/// <summary>
		/// Looks both codes up in XmlLanguageManager.Shared, then delegates to the other
		/// constructor; IsBidirectional starts as false.
		/// </summary>
		public LanguagePair(string srcLang, string tgtLang)
			: this(XmlLanguageManager.Shared[srcLang], XmlLanguageManager.Shared[tgtLang])
		{
		}
		#endregion
		
		#region methods
		public override string ToString()
		{
			if(!IsBidirectional)
			{
				// Both languages must be set, because ToString, ToStringList and Equals
				// dereference them.
				return string.Format("{0} => {1}", SourceLanguage.ToString(), TargetLanguage.ToString());
			}
			return string.Format("{0} <=> {1}", SourceLanguage.ToString(), TargetLanguage.ToString());
		}
		public StringList ToStringList()
		{
			StringList result = new StringList();
			result.Add(SourceLanguage.Code);
			result.Add(TargetLanguage.Code);
			return result;
		}
		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}
			
			LanguagePair aPair = obj as LanguagePair;
			// Direction is compared first, so a one-way pair never equals a bidirectional one,
			// even when the languages match.
			bool sameDir = this.IsBidirectional == aPair.IsBidirectional;
			if(!sameDir)
			{
				return false;
			}
			
			if(this.IsBidirectional)
			{
				// Example: bidirectional en/fr equals bidirectional fr/en, because the second
				// clause compares the codes crosswise.
				return (this.SourceLanguage.Code == aPair.SourceLanguage.Code && this.TargetLanguage.Code == aPair.TargetLanguage.Code) ||
				       (this.SourceLanguage.Code == aPair.TargetLanguage.Code && this.TargetLanguage.Code == aPair.SourceLanguage.Code);
			}
			else
			{
				return (this.SourceLanguage.Code == aPair.SourceLanguage.Code &&
				        this.TargetLanguage.Code == aPair.TargetLanguage.Code);
			}
		}
		public override int GetHashCode()
		{
			// Addition does not depend on order, so swapping source and target gives the same
			// hash, which matches the crosswise equality used for bidirectional pairs.
			return this.SourceLanguage.GetHashCode() + this.TargetLanguage.GetHashCode();
		}
		#endregion
		#region member functions
		#region ICloneable implementation
		public object Clone()
		{
			// Makes a shallow copy, so the clone shares the same XmlLanguage objects.
			return this.MemberwiseClone();
		}
		#endregion
		#endregion
	}
}
