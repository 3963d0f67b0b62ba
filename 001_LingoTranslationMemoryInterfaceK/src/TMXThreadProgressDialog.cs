/*
 * Shows progress while one job runs on a background thread, and closes itself with OK when the job
 * finishes without failure. Compute, called from OnDoBackgroundThreadTask, chooses the job in
 * order: BackgroundJob subscribers first, else BackgroundWorker given this dialog's ExecContext,
 * else Controller.DoThreadedJob with StartArgument, whose return value becomes ThreadResult. Any
 * exception other than a user abort is reported as a corrupt TMX file, stored in
 * ExecContext.LastException, marks the dialog Failed and is rethrown as
 * ThreadUserAbortedException. The two progress bars and status labels reach the base class through
 * the overridden properties.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoMachineTranslationKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class TMXThreadProgressDialog : Dialog
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ProgressBar mProgress;
		private System.Windows.Forms.ProgressBar mProgress2;
		private System.Windows.Forms.Button mCancel;
		private System.Windows.Forms.Label mStatus;
		private System.Windows.Forms.Label mStatus2;

		/// <summary>
		/// When anything subscribes, this event replaces both BackgroundWorker and Controller as
		/// the job.
		/// </summary>
		public event EventHandler BackgroundJob;

		private CustomBackgroundWorker mBackgroundWorker;
		private Controller mController;
		private object mStartArgument;
		/// <summary>
		/// This field is assigned only on the Controller path; the other two paths leave it
		/// unchanged.
		/// </summary>
		private object mThreadResult;

		public CustomBackgroundWorker BackgroundWorker
		{
			get { return mBackgroundWorker; }
			set { mBackgroundWorker = value; }
		}

		public Controller Controller
		{
			get { return mController; }
			set { mController = value; }
		}

		public object StartArgument
		{
			get { return mStartArgument; }
			set { mStartArgument = value; }
		}

		public object ThreadResult
		{
			get { return mThreadResult; }
			set { mThreadResult = value; }
		}

		public override System.Windows.Forms.ProgressBar ProgressBar
		{
			get { return mProgress; }
		}

		public override System.Windows.Forms.ProgressBar ProgressBar2
		{
			get { return mProgress2; }
		}

		public override System.Windows.Forms.Control StatusBox
		{
			get { return mStatus; }
		}

		public override System.Windows.Forms.Control StatusBox2
		{
			get { return mStatus2; }
		}

		public TMXThreadProgressDialog()
		{
			InitializeComponent();

			EnableBackgroundThread = true;
			EnableWhileBackgroundThreadRunningTimer = true;
			DelayVisibility = true;
			DelayedVisibility = 700;

			mProgress.Maximum = 10;

            if (TELTATRO.AppKit.Application.Shared != null && TELTATRO.AppKit.Application.Shared.Icon != null)
            {
                Icon = TELTATRO.AppKit.Application.Shared.Icon;
            }
        }

		protected override void OnBackgroundThreadFinished(System.EventArgs e)
		{
			// Both bars are cleared whether or not the job succeeded; on failure the dialog is not
			// closed here, so the reported error is what the user sees.
			SetProgress(0, 0);
			SetProgress2(0, 0);


			if (Failed == false)
				CloseDialog(DialogResult.OK);
		}

		protected override bool OnControlClicked(System.Windows.Forms.Control c)
		{
			return base.OnControlClicked (c);
		}

		protected override void OnDialogInit(System.EventArgs e)
		{
			base.OnDialogInit (e);
		}

		protected override void OnBackgroundThreadAborted(System.EventArgs e)
		{
			base.OnBackgroundThreadAborted (e);
		}

		protected override void OnDialogVisible(System.EventArgs e)
		{
			base.OnDialogVisible (e);
		}

		protected override void OnDoBackgroundThreadTask(System.EventArgs e)
		{
			Compute();
		}

		protected override void OnUpdateUI(System.Windows.Forms.Control c)
		{
			base.OnUpdateUI (c);
		}

		protected void Compute()
		{
			try
			{
				if (BackgroundJob != null)
				{
					BackgroundJob(this, new EventArgs());
				}
				else if (BackgroundWorker != null)
				{
					// ExecContext is handed to the worker before RunNow so the worker runs in the
					// dialog's context.
					if (BackgroundWorker != null)
						BackgroundWorker.ExecContext = ExecContext;

					BackgroundWorker.RunNow();
				}
				else
				{
					if (mController != null)
						mController.ExecContext = ExecContext;

					// ExecContext is passed on first, as for the worker path, and the job's return
					// value is kept for the caller in ThreadResult.
					mThreadResult = mController.DoThreadedJob(mStartArgument);
				}
			}
			catch (ThreadUserAbortedException ex)
			{
				// A user abort is rethrown directly so cancelling is not reported as a corrupt
				// file and does not set Failed.
				throw ex;
			}
			catch (Exception ex)
			{
				// Every other exception, whatever its source, is reported with the corrupt-TMX
				// message. It is then turned into an abort so the base class handles it the same
				// way as a cancel.
				UA.ReportException(String.Format("Corrupt TMX file: {0} Process cannot be completed.", ex.Message));
				ExecContext.LastException = ex;
				Failed = true;
				throw new ThreadUserAbortedException();
			}
		}

		#region Windows Form Designer generated code 

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mProgress = new System.Windows.Forms.ProgressBar();
			this.mProgress2 = new System.Windows.Forms.ProgressBar();
			this.mCancel = new System.Windows.Forms.Button();
			this.mStatus = new System.Windows.Forms.Label();
			this.mStatus2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// mProgress
			// 
			this.mProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.mProgress.Location = new System.Drawing.Point(12, 41);
			this.mProgress.Name = "mProgress";
			this.mProgress.Size = new System.Drawing.Size(327, 23);
			this.mProgress.TabIndex = 7;
			// 
			// mProgress2
			// 
			this.mProgress2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.mProgress2.Location = new System.Drawing.Point(12, 109);
			this.mProgress2.Name = "mProgress2";
			this.mProgress2.Size = new System.Drawing.Size(327, 23);
			this.mProgress2.TabIndex = 8;
			// 
			// mCancel
			// 
			this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancel.Location = new System.Drawing.Point(260, 140);
			this.mCancel.Margin = new System.Windows.Forms.Padding(3, 3, 3, 1);
			this.mCancel.Name = "mCancel";
			this.mCancel.Size = new System.Drawing.Size(79, 23);
			this.mCancel.TabIndex = 9;
			this.mCancel.Text = "Cancel";
			// 
			// mStatus
			// 
			this.mStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.mStatus.AutoEllipsis = true;
			this.mStatus.Location = new System.Drawing.Point(12, 9);
			this.mStatus.Name = "mStatus";
			this.mStatus.Size = new System.Drawing.Size(327, 29);
			this.mStatus.TabIndex = 10;
			// 
			// mStatus2
			// 
			this.mStatus2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.mStatus2.AutoEllipsis = true;
			this.mStatus2.Location = new System.Drawing.Point(12, 77);
			this.mStatus2.Name = "mStatus2";
			this.mStatus2.Size = new System.Drawing.Size(327, 29);
			this.mStatus2.TabIndex = 11;
			// 
			// TMXThreadProgressDialog
			// 
			this.CancelButton = this.mCancel;
			this.ClientSize = new System.Drawing.Size(351, 173);
			this.Controls.Add(this.mStatus2);
			this.Controls.Add(this.mStatus);
			this.Controls.Add(this.mCancel);
			this.Controls.Add(this.mProgress);
			this.Controls.Add(this.mProgress2);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(367, 211);
			this.Name = "TMXThreadProgressDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Progress...";
			this.ResumeLayout(false);

		}
	}
}
