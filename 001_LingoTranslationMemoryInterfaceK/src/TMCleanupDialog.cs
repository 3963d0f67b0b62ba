/*
 * Runs one translation-memory cleanup on a background thread and shows progress while it runs. The
 * constructor stores the database wrapper, the metadata settings and the CleanupType, and picks a
 * matching status message. With EnableBackgroundThread set, the base's background-thread hooks run
 * Do and then close the dialog. StatusBox and ProgressBar give the base the label and the marquee
 * bar it updates.
 */
#region Using Directives

using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;
using System;
using System.Data.Common;
using System.Windows.Forms;

using TELTATRO.TextUtilitiesKit;
using TELTATRO.SqlKit;
using TELTATRO.ControlsKit;

#endregion

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// Dialog To Cleanup Translation Memory
	/// </summary>
	public partial class TMCleanupDialog: Dialog
	{
		#region Fields
		private ILingoTranslationMemoryDatabaseWrapper mDatabaseWrapper;
		private Registry mMetadataSettings;
		private CleanupType mCleanupType;
		#endregion Fields
		#region Properties
		//=========================================================
		// StatusBox
		public override Control StatusBox 
		{
			get
			{
				return mStatus;
			}
		}
		//=========================================================
		// ProgressBar
		public override ProgressBar ProgressBar 
		{
			get
			{
				return mProgressBar;
			}
		}
		#endregion Properties
		#region Constructors
		//===============================================================
		// Constructor
		public TMCleanupDialog(ILingoTranslationMemoryDatabaseWrapper db, Registry metadataSettings, CleanupType type)
		{
			InitializeComponent();
			// Turns on the base's background-thread mode, which drives OnDoBackgroundThreadTask
			// and OnBackgroundThreadFinished.
			EnableBackgroundThread = true;
			//control state
			mDatabaseWrapper = db;
			mMetadataSettings = metadataSettings;
			mCleanupType = type;
			
			// Any other CleanupType value leaves the designer's "Initializing..." text in place.
			switch(mCleanupType)
			{
				case CleanupType.RemoveDuplicates:
					mStatus.Text = "Removing duplicates...";
					break;
				case CleanupType.FindReplace:
					mStatus.Text = "Replacing text entries...";
					break;
				case CleanupType.Delete:
					mStatus.Text = "Deleting selected entries...";
					break;
			}
		}
		#endregion Constructors
		#region Methods
		#region UI Event Handlers
		/// <summary>
		/// OnDoBackgroundThreadTask
		/// </summary>
		/// <param name="e">Event Args.</param>
		protected override void OnDoBackgroundThreadTask(System.EventArgs e)
		{
			Do();
		}
		/// <summary>
		/// OnBackgroundThreadFinished
		/// </summary>
		/// <param name="e">Event Args.</param>
		protected override void OnBackgroundThreadFinished(System.EventArgs e)
		{
			CloseDialog();
		}
		#endregion UI Event Handlers
		/// <summary>
		/// Asynchronous cleanup procedure.
		/// </summary>
		public virtual void Do()
		{
			// Each run creates a new ExecContext bound to this dialog before the wrapper is
			// called.
			ExecContext = new ExecContext(this);
			
			// An unmatched CleanupType does no work, and the dialog still closes when the thread
			// ends.
			switch (mCleanupType)
			{
				case CleanupType.RemoveDuplicates:
					mDatabaseWrapper.PerformCleanupRemoveDuplicates();
					break;
				case CleanupType.FindReplace:
					// FindReplace and Delete take their parameters from the metadata Registry
					// given to the constructor; RemoveDuplicates needs none.
					mDatabaseWrapper.PerformCleanupFindReplace(mMetadataSettings);
					break;
				case CleanupType.Delete:
					mDatabaseWrapper.PerformCleanupDeletions(mMetadataSettings);
					break;
			}
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion Methods
	}
}
