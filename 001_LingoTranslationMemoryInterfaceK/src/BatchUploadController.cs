namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using TELTATRO.AppKit;
	using TELTATRO.CoreKit;

	/// <summary>
	/// Uploads a list of translations into a translation memory. In the Prompt mode the user confirms the
	/// upload (ConfirmUploadDialog, whose "don't ask again" is remembered) and decides each conflict with a
	/// translation the memory already holds (UploadConflictDialog, once for all when asked to): the local
	/// translation replaces the memory's one, or the memory keeps its own.
	/// </summary>
	public class BatchUploadController : Controller
	{
		#region Class members
		/// <summary>Registry key remembering that the user does not want to confirm uploads.</summary>
		private const string SuppressConfirmationKey = "TM/SuppressUploadConfirmation";
		#endregion

		#region Instance fields
		private readonly string mSourceLanguage;
		private readonly string mTargetLanguage;
		private readonly ITranslationMemoryController mTranslationMemory;
		private readonly OverwriteMode mOverwriteMode;
		/// <summary>
		/// Set only when the user ticks "apply to all" in the conflict dialog. After that, every
		/// later duplicate in this upload uses the stored choice without asking.
		/// </summary>
		private OverwriteMode? mConflictChoiceForAll;
		#endregion

		#region Properties
		public List<ITranslationSuggestion> TranslationsToUpload { get; set; }
		#endregion

		#region Constructors
		public BatchUploadController(string sourceLanguage, string targetLanguage, ITranslationMemoryController tmc, OverwriteMode overwrite)
		{
			mSourceLanguage = sourceLanguage;
			mTargetLanguage = targetLanguage;
			mTranslationMemory = tmc;
			mOverwriteMode = overwrite;
			TranslationsToUpload = new List<ITranslationSuggestion>();
		}
		#endregion

		#region Methods
		/// <summary>
		/// Returns true even when Upload returns false because the user declined the confirmation.
		/// </summary>
		public override object DoThreadedJob(object argument)
		{
			Upload();
			return true;
		}

		/// <summary>
		/// Uploads the translations; false when the user did not confirm.
		/// </summary>
		public bool Upload()
		{
			// Only Prompt mode asks for confirmation. Declining returns before progress or status
			// is touched.
			if (mOverwriteMode == OverwriteMode.Prompt && !ConfirmUpload())
				return false;

			ExecContext.SetProgress(0, TranslationsToUpload.Count);
			ExecContext.SetStatus("Uploading {0} translation(s)...", TranslationsToUpload.Count);
			foreach (ITranslationSuggestion translation in TranslationsToUpload)
			{
				// Checked before each item, so an abort stops between uploads. Translations
				// already uploaded stay in the memory.
				ThrowOnAborted();
				// The memory receives the mapped mode, not mOverwriteMode. Prompt falls to the
				// default branch and passes through unchanged, so conflicts come back as Duplicate
				// for the user to decide.
				IUploadInfo info = mTranslationMemory.Upload(mSourceLanguage, mTargetLanguage, translation, UploadMode(mOverwriteMode));
				if (mOverwriteMode == OverwriteMode.Prompt && info.Status == UploadStatus.Duplicate)
				{
					OverwriteMode choice = mConflictChoiceForAll ?? AskConflict(translation, info);
					if (choice == OverwriteMode.WithLocal)
						((TranslationMemoryController)mTranslationMemory).Replace(mTargetLanguage, info.TranslationMemorySegment, translation.TargetSegment);
				}
				ExecContext.IncProgress(1);
			}
			ExecContext.SetStatus("");
			return true;
		}

		/// <summary>
		/// The mode the translation memory applies: the local translation replaces the memory's one for
		/// OverwriteRight and WithLocal; the memory keeps its own for WithTranslationMemory and ChangeNothing.
		/// </summary>
		private static OverwriteMode UploadMode(OverwriteMode mode)
		{
			switch (mode)
			{
				case OverwriteMode.OverwriteRight:
				case OverwriteMode.WithLocal:
					return OverwriteMode.Sync;
				case OverwriteMode.WithTranslationMemory:
				case OverwriteMode.ChangeNothing:
					return OverwriteMode.Disallow;
				default:
					return mode;
			}
		}

		private bool ConfirmUpload()
		{
			// A stored true skips the dialog entirely. The default is false, so the dialog shows
			// until the user suppresses it.
			if (Registry.Shared.GetBool(SuppressConfirmationKey, false))
				return true;
			using (ConfirmUploadDialog dialog = new ConfirmUploadDialog())
			{
				if (dialog.Run(null) != DialogResult.OK)
					return false;
				if (dialog.ShouldSuppress)
					Registry.Shared.Set(SuppressConfirmationKey, true);
				return true;
			}
		}

		private OverwriteMode AskConflict(ITranslationSuggestion translation, IUploadInfo info)
		{
			using (UploadConflictDialog dialog = new UploadConflictDialog())
			{
				dialog.Source = translation.SourceSegment.DisplayString;
				dialog.LocalTranslation = translation.TargetSegment.DisplayString;
				// The memory's segment may be null here. The dialog then shows an empty remote
				// translation.
				dialog.RemoteTranslation = info.TranslationMemorySegment == null ? string.Empty : info.TranslationMemorySegment.DisplayString;
				// Cancelling keeps the memory's translation for this conflict only. It is never
				// stored as the choice for all.
				if (dialog.Run(null) != DialogResult.OK)
					return OverwriteMode.ChangeNothing;
				if (dialog.ApplyToAll)
					mConflictChoiceForAll = dialog.OverwriteMode;
				return dialog.OverwriteMode;
			}
		}
		#endregion
	}
}
