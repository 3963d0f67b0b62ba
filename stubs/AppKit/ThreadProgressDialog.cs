// A stand-in for the maker's kit TELTATRO.AppKit: ThreadProgressDialog, a small screen that runs a job on a worker
// thread (a Controller's DoThreadedJob, or the BackgroundJob handlers) and shows its progress and status, with a
// Cancel button that asks the job to abort (or aborts its thread, with AbortBackgroundThreadOnCancel).
// CustomBackgroundWorker: a BackgroundWorker whose work is a virtual method, run now or asynchronously.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit {
	public class ThreadProgressDialog : Dialog {
		#region Fields
		Label mStatus;
		Label mStatus2;
		ProgressBar mProgress;
		ProgressBar mProgress2;
		Button mCancel;
		#endregion

		/// <summary>Runs on the worker thread instead of the Controller's job when it has handlers.</summary>
		public event EventHandler BackgroundJob;

		#region Constructors
		public ThreadProgressDialog() {
			InitializeComponent();
			EnableBackgroundThread = true;
		}
		#endregion

		#region Properties
		public Controller Controller { get; set; }
		public object StartArgument { get; set; }
		/// <summary>What the Controller's DoThreadedJob answered.</summary>
		public object ThreadResult { get; private set; }

		/// <summary>Cancel aborts the worker thread at once instead of waiting for the job to see ExecContext.Abort.</summary>
		public bool AbortBackgroundThreadOnCancel {
			get { return mAbortThreadOnCancel; }
			set { mAbortThreadOnCancel = value; }
		}

		public override Control StatusBox { get { return mStatus; } }
		public override Control StatusBox2 { get { return mStatus2; } }
		public override ProgressBar ProgressBar { get { return mProgress; } }
		public override ProgressBar ProgressBar2 { get { return mProgress2; } }
		#endregion

		#region Methods
		/// <summary>Gives the screen its texts where the caller set none.</summary>
		public void AssureLocalizedStrings() {
			if (string.IsNullOrEmpty(Text))
				Text = "Progress...";
			mCancel.Text = "Cancel";
		}

		protected override void OnDoBackgroundThreadTask(EventArgs e) {
			EventHandler job = BackgroundJob;
			if (job != null) {
				job(this, EventArgs.Empty);
			} else if (Controller != null) {
				Controller.ExecContext = ExecContext;
				ThreadResult = Controller.DoThreadedJob(StartArgument);
			}
		}

		void InitializeComponent() {
			mStatus = new Label { AutoEllipsis = true, Location = new Point(12, 9), Size = new Size(327, 20), Name = "mStatus" };
			mProgress = new ProgressBar { Location = new Point(12, 32), Size = new Size(327, 18), Name = "mProgress" };
			mStatus2 = new Label { AutoEllipsis = true, Location = new Point(12, 56), Size = new Size(327, 20), Name = "mStatus2" };
			mProgress2 = new ProgressBar { Location = new Point(12, 79), Size = new Size(327, 18), Name = "mProgress2" };
			mCancel = new Button { Text = "Cancel", Location = new Point(260, 106), Size = new Size(79, 23), Name = "mCancel", DialogResult = DialogResult.Cancel };
			SuspendLayout();
			ClientSize = new Size(351, 140);
			Controls.AddRange(new Control[] { mStatus, mProgress, mStatus2, mProgress2, mCancel });
			CancelButton = mCancel;
			MinimizeBox = false;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			Name = "ThreadProgressDialog";
			Text = "Progress...";
			ResumeLayout(false);
		}
		#endregion
	}

	/// <summary>A BackgroundWorker whose work is OnDoCustomWork, with the ExecContext it reports through.</summary>
	public class CustomBackgroundWorker : BackgroundWorker {
		public CustomBackgroundWorker(ExecContext context) {
			ExecContext = context ?? new ExecContext();
			WorkerSupportsCancellation = true;
			WorkerReportsProgress = true;
		}

		public ExecContext ExecContext { get; set; }

		/// <summary>Does the work on this thread, now.</summary>
		public void RunNow() {
			OnDoCustomWork(new DoWorkEventArgs(null));
		}

		/// <summary>Asks the work to stop: ExecContext.Abort, and the worker's cancellation if it runs asynchronously.</summary>
		public void CancelThreadAsync() {
			if (ExecContext != null)
				ExecContext.Abort = true;
			if (IsBusy)
				CancelAsync();
		}

		protected override void OnDoWork(DoWorkEventArgs e) {
			base.OnDoWork(e);
			OnDoCustomWork(e);
		}

		protected virtual void OnDoCustomWork(DoWorkEventArgs e) {
		}
	}
}
