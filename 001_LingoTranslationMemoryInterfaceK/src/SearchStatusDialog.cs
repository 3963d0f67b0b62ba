using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class SearchStatusDialog : Dialog
	{
		private System.Windows.Forms.ProgressBar mProgressBar;
		private System.Windows.Forms.ProgressBar mProgressBar2;
		private System.Windows.Forms.Label mStatus;
		private System.Windows.Forms.Label mStatus2;

		private TMXFile mSearchResults;

		#region " Properties "
		public override Control StatusBox
		{
			get { return mStatus; }
		}

		public override Control StatusBox2
		{
			get { return mStatus2; }
		}

		public override ProgressBar ProgressBar
		{
			get { return mProgressBar; }
		}

		public override ProgressBar ProgressBar2
		{
			get { return mProgressBar2; }
		}

		public TMXFile SearchResults
		{
			get { return mSearchResults; }
		}
		#endregion

		private Registry mMetadataReg;
		private Registry mSearchReg;
		private LanguagePair mLangPair;
		private ILingoTranslationMemoryDatabaseWrapper mDatabaseWrapper;
		private int mOffset;
		private int mRowsPerPage;


		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		#region " Windows Forms Designer generated code "

		/// <summary>
		/// Required designer method - do not edit using the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mProgressBar = new System.Windows.Forms.ProgressBar();
			this.mProgressBar2 = new System.Windows.Forms.ProgressBar();
			this.mStatus = new System.Windows.Forms.Label();
			this.mStatus2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// mProgressBar
			// 
			this.mProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.mProgressBar.Location = new System.Drawing.Point(178, 13);
			this.mProgressBar.Name = "mProgressBar";
			this.mProgressBar.Size = new System.Drawing.Size(236, 10);
			this.mProgressBar.TabIndex = 1;
			// 
			// mProgressBar2
			// 
			this.mProgressBar2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.mProgressBar2.Location = new System.Drawing.Point(178, 48);
			this.mProgressBar2.Name = "mProgressBar2";
			this.mProgressBar2.Size = new System.Drawing.Size(236, 10);
			this.mProgressBar2.TabIndex = 3;
			// 
			// mStatus
			// 
			this.mStatus.AutoEllipsis = true;
			this.mStatus.Location = new System.Drawing.Point(12, 12);
			this.mStatus.Name = "mStatus";
			this.mStatus.Size = new System.Drawing.Size(160, 24);
			this.mStatus.TabIndex = 0;
			this.mStatus.Text = "Searching...";
			// 
			// mStatus2
			// 
			this.mStatus2.AutoEllipsis = true;
			this.mStatus2.Location = new System.Drawing.Point(13, 48);
			this.mStatus2.Name = "mStatus2";
			this.mStatus2.Size = new System.Drawing.Size(159, 30);
			this.mStatus2.TabIndex = 2;
			this.mStatus2.Text = "...";
			// 
			// SearchStatusDialog
			// 
			this.ClientSize = new System.Drawing.Size(426, 75);
			this.Controls.Add(this.mStatus2);
			this.Controls.Add(this.mStatus);
			this.Controls.Add(this.mProgressBar2);
			this.Controls.Add(this.mProgressBar);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(426, 50);
			this.Name = "GenerateDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Processing...";
			this.ResumeLayout(false);

		}
		#endregion
		#region " Dispose Pattern "
		/// <summary>
		/// Required by the windows form designer.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}
		#endregion


		public SearchStatusDialog(Registry metadataReg, Registry searchReg, LanguagePair langPair, ILingoTranslationMemoryDatabaseWrapper db, int offset, int rowsPerPage)
		{
			InitializeComponent();

			this.EnableBackgroundThread = true;

			this.mMetadataReg = metadataReg;
			this.mSearchReg = searchReg;
			this.mLangPair = langPair;
			this.mDatabaseWrapper = db;
			this.mOffset = offset;
			this.mRowsPerPage = rowsPerPage;
		}

		protected override bool OnControlClicked(Control c)
		{
			return base.OnControlClicked(c);
		}

		protected override void OnDoBackgroundThreadTask(EventArgs e)
		{
			this.Do();
		}

		protected override void OnBackgroundThreadFinished(EventArgs e)
		{
			this.CloseDialog();
		}

		public virtual void Do()
		{
			base.ExecContext = new ExecContext(this);
			PerformMetadataSearch();
		}

		private void PerformMetadataSearch()
		{
			string creator = null;
			string project = null;
			string domain = null;
			string client = null;
			string document = null;
			string lastModifier = null;
			string dcStart = null;
			string dcEnd = null;
			string dmStart = null;
			string dmEnd = null;
			string sort = null;

			if (this.mMetadataReg != null)
			{
				creator = mMetadataReg.GetString("CreatorFilter", null);
				project = mMetadataReg.GetString("ProjectFilter", null);
				domain = mMetadataReg.GetString("DomainFilter", null);
				client = mMetadataReg.GetString("ClientFilter", null);
				document = mMetadataReg.GetString("DocumentFilter", null);
				lastModifier = mMetadataReg.GetString("LastModifierFilter", null);
				dcStart = mMetadataReg.GetString("DateCreatedStartFilter", null);
				dcEnd = mMetadataReg.GetString("DateCreatedEndFilter", null);
				dmStart = mMetadataReg.GetString("DateModifiedStartFilter", null);
				dmEnd = mMetadataReg.GetString("DateModifiedEndFilter", null);
				sort = mMetadataReg.GetString("SortSelection", null);
			}

			string searchString = null;

			if (this.mSearchReg != null)
			{
				searchString = mSearchReg.GetString("Filter", null);
			}

			string srcCode = null;
			string tarCode = null;
			if(mLangPair!=null){
				srcCode = mLangPair.SourceLanguage.Code;
				tarCode = mLangPair.TargetLanguage.Code;
			}
			

			if (mDatabaseWrapper == null) return;

			this.mSearchResults = mDatabaseWrapper.MetadataSearch(this, creator, project, domain, client, document, lastModifier, dcStart, dcEnd, dmStart, dmEnd, sort, searchString, srcCode, tarCode, this.mOffset, this.mRowsPerPage);
		}
	}
}
