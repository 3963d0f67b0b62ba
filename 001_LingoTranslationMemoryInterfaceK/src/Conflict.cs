/*
 * Records a translation clash: one source segment with its language pair, the target currently
 * held in translation memory, and a newly proposed target. Equality, hashing and ordering all work
 * over these five values, so two conflicts with equal fields count as the same conflict.
 */
#region Using Directives

using System;

using TELTATRO.AppKit;

#endregion

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class Conflict : IComparable<Conflict>
	{
		private ITokenizedString mSource;
		private string mSourceLanguage;
		private ITokenizedString mCurrentTMTarget;
		private string mTargetLanguage;
		private ITokenizedString mProposed;

		public ITokenizedString Source
		{
			get { return mSource; }
			set { mSource = value; }
		}

		public ITokenizedString CurrentTM
		{
			get { return mCurrentTMTarget; }
			set { mCurrentTMTarget = value; }
		}

		public ITokenizedString Proposed
		{
			get { return mProposed; }
			set { mProposed = value; }
		}

		public string SourceLanguage
		{
			get { return mSourceLanguage; }
			set { mSourceLanguage = value; }
		}

		public string TargetLanguage
		{
			get { return mTargetLanguage; }
			set { mTargetLanguage = value; }
		}

		public Conflict(string srcLang, ITokenizedString src, string tgtLang, ITokenizedString tm, ITokenizedString proposedTranslation)
		{
			mSource = src;
			mCurrentTMTarget = tm;
			mProposed = proposedTranslation;
			mSourceLanguage = srcLang;
			mTargetLanguage = tgtLang;
		}

		public override string ToString()
		{
			return String.Format("Source: {0}, TM: {1}, New: {2}", Source, CurrentTM, Proposed);
		}

		public override bool Equals(object obj)
		{
			// Only objects of exactly this runtime type can be equal, so a subclass instance
			// returns false before CompareTo is reached.
			if (obj == null || GetType() != obj.GetType())
				return false;

			return (this.CompareTo(obj as Conflict) == 0);
		}

		public override int GetHashCode()
		{
			// Sums the five field hashes, so conflicts that CompareTo treats as equal also hash
			// alike, as hashed collections need.
			return SourceLanguage.GetHashCode() + TargetLanguage.GetHashCode() + Source.GetHashCode() +
				      Proposed.GetHashCode() + CurrentTM.GetHashCode();
		}

		/// <summary>
		/// Compares source language, then target language, then source, then TM target, then
		/// proposed text, and the first nonzero result decides, so sorting groups conflicts by
		/// language pair first.
		/// </summary>
		public int CompareTo(Conflict other)
		{
			int i = this.SourceLanguage.CompareTo(other.SourceLanguage);
			if (i != 0)
				return i;

			i = this.TargetLanguage.CompareTo(other.TargetLanguage);
			if (i != 0)
				return i;

			i = this.Source.CompareTo(other.Source);
			if (i != 0)
				return i;

			i = this.CurrentTM.CompareTo(other.CurrentTM);
			if (i != 0)
				return i;

			return this.Proposed.CompareTo(other.Proposed);
		}
	}
}
