// A stand-in for the maker's kit TELTATRO.AppKit: Dialog, the WinForms base of the kits' screens. It routes the
// form's events to the hooks the screens override (init, visible, activated, control clicked, selection changed,
// validate, accept, update UI), runs the screen's background task on a worker thread, and receives a job's progress
// through its ExecContext (IProgressSink). Control values: see Dialog.Controls.cs.
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit {
	public partial class Dialog : Form, IProgressSink {
		#region Fields
		ExecContext mExecContext;
		UserAssistent mUA;
		TELTATRO.CoreKit.Registry mRegistry;
		TELTATRO.CoreKit.Registry mSharedRegistry;
		Thread mThread;
		volatile bool mThreadRunning;
		volatile bool mCancelRequested;
		bool mAborted;
		bool mEventsWired;
		/// <summary>Set by ThreadProgressDialog.AbortBackgroundThreadOnCancel: Cancel aborts the worker thread.</summary>
		internal bool mAbortThreadOnCancel;
		#endregion

		#region Constructors
		public Dialog() {
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			MaximizeBox = false;
		}
		#endregion

		#region Properties
		/// <summary>The id of the screen's page in the host's help.</summary>
		public string HelpSystemCSHID { get; set; }

		/// <summary>The screen's context; by default its progress and status go to this screen.</summary>
		public ExecContext ExecContext {
			get {
				if (mExecContext == null)
					mExecContext = new ExecContext(this);
				return mExecContext;
			}
			set { mExecContext = value; }
		}

		/// <summary>Reports and questions of this screen (recorded, never blocking: see UserAssistent).</summary>
		public UserAssistent UA {
			get {
				if (mUA == null)
					mUA = new UserAssistent { Caption = Text };
				return mUA;
			}
		}

		/// <summary>The screen's own settings: the saved control values, keyed by control name. One per screen class for the run.</summary>
		public TELTATRO.CoreKit.Registry Registry {
			get {
				if (mRegistry == null)
					mRegistry = RegistryOf(GetType());
				return mRegistry;
			}
			set { mRegistry = value; }
		}

		/// <summary>The settings shared by all screens.</summary>
		public TELTATRO.CoreKit.Registry SharedRegistry {
			get { return mSharedRegistry ?? TELTATRO.CoreKit.Registry.Shared; }
			set { mSharedRegistry = value; }
		}

		public bool Failed { get; set; }
		public bool UserAborted { get; set; }

		/// <summary>When set, OnDoBackgroundThreadTask runs on a worker thread once the screen is visible, and the screen closes after it.</summary>
		public bool EnableBackgroundThread { get; set; }
		/// <summary>Kept for the callers; the stand-in runs no UI timer while the thread runs.</summary>
		public bool EnableWhileBackgroundThreadRunningTimer { get; set; }
		/// <summary>Kept for the callers; the stand-in shows the screen at once.</summary>
		public bool DelayVisibility { get; set; }
		/// <summary>Milliseconds (kept for the callers, see DelayVisibility).</summary>
		public int DelayedVisibility { get; set; }

		/// <summary>The outermost screen (a screen on its own is its own root).</summary>
		public Dialog RootDialog {
			get { return this; }
		}

		/// <summary>Whether the background task is running now.</summary>
		public bool IsBackgroundThreadRunning {
			get { return mThreadRunning; }
		}

		public virtual Control StatusBox { get { return null; } }
		public virtual Control StatusBox2 { get { return null; } }
		public virtual ProgressBar ProgressBar { get { return null; } }
		public virtual ProgressBar ProgressBar2 { get { return null; } }
		#endregion

		#region Running and closing
		/// <summary>Shows the screen modally over the owner's form; answers how it was closed.</summary>
		public virtual DialogResult Run(Control owner) {
			Form form = owner == null ? null : owner as Form ?? owner.FindForm();
			if (form != null && form != this && !form.IsDisposed && form.Visible)
				return ShowDialog(form);
			return ShowDialog();
		}

		/// <summary>Whether the background task was aborted (Cancel, an abort or a failure) or the user aborted.</summary>
		public bool CheckAborted() {
			return mAborted || UserAborted;
		}

		public void CloseDialog() {
			CloseDialog(DialogResult.OK);
		}

		public void CloseDialog(DialogResult result) {
			if (IsDisposed)
				return;
			DialogResult = result;
			if (!Modal && Visible)
				Close();
		}

		public void UpdateUI() {
			UpdateUITree(this);
		}

		public void UpdateUITree(Control c) {
			OnUpdateUI(c);
		}

		/// <summary>Enables or disables the OK button (the AcceptButton, or the button named mOK).</summary>
		public void EnableOkButton(bool enable) {
			Control ok = OkButton;
			if (ok != null)
				ok.Enabled = enable;
		}

		Control OkButton {
			get {
				Control ok = AcceptButton as Control;
				if (ok == null) {
					Control[] found = Controls.Find("mOK", true);
					ok = found.Length > 0 ? found[0] : null;
				}
				return ok;
			}
		}

		bool IsOkButton(Control c) {
			var button = c as Button;
			return button != null && (c == OkButton || button.DialogResult == DialogResult.OK);
		}

		bool IsCancelButton(Control c) {
			var button = c as Button;
			return button != null && (c == CancelButton as Control || c.Name == "mCancel" || button.DialogResult == DialogResult.Cancel);
		}

		/// <summary>OK: OnValidateInput, then OnAcceptInput (whose base saves the settings and closes with OK).</summary>
		void Accept() {
			var validation = new CancelEventArgs();
			OnValidateInput(validation);
			// the button may have set DialogResult already: the hooks decide whether the screen closes
			DialogResult = DialogResult.None;
			if (validation.Cancel)
				return;
			OnAcceptInput(EventArgs.Empty);
		}

		/// <summary>Cancel: closes with Cancel; while the background task runs, asks it to abort and closes when it ends.</summary>
		void Cancel() {
			if (mThreadRunning) {
				DialogResult = DialogResult.None;
				RequestAbort();
				return;
			}
			CloseDialog(DialogResult.Cancel);
		}

		void RequestAbort() {
			mCancelRequested = true;
			UserAborted = true;
			ExecContext.Abort = true;
			Thread thread = mThread;
			if (mAbortThreadOnCancel && thread != null && thread.IsAlive) {
				try {
					thread.Abort();
				} catch (Exception) {
					// the thread ends by itself
				}
			}
		}
		#endregion

		#region Form events
		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			if (!mEventsWired) {
				WireEvents(this);
				mEventsWired = true;
			}
			LoadSettings();
			OnDialogInit(EventArgs.Empty);
			UpdateUI();
		}

		protected override void OnShown(EventArgs e) {
			base.OnShown(e);
			OnDialogVisible(EventArgs.Empty);
			UpdateUI();
			if (EnableBackgroundThread)
				StartBackgroundThread();
		}

		protected override void OnActivated(EventArgs e) {
			base.OnActivated(e);
			OnDialogActivated(EventArgs.Empty);
		}

		protected override void OnFormClosing(FormClosingEventArgs e) {
			if (mThreadRunning) {
				// closing by the window's box while the task runs is a Cancel
				e.Cancel = true;
				RequestAbort();
			}
			base.OnFormClosing(e);
		}

		void WireEvents(Control parent) {
			foreach (Control c in parent.Controls) {
				if (c is ButtonBase)
					c.Click += ControlClicked;
				if (c is CheckBox)
					((CheckBox)c).CheckedChanged += ControlChanged;
				else if (c is RadioButton)
					((RadioButton)c).CheckedChanged += ControlChanged;
				else if (c is CheckedListBox)
					((CheckedListBox)c).ItemCheck += ItemChecked;
				if (c is ComboBox) {
					((ComboBox)c).SelectedIndexChanged += SelectedIndexChanged;
					c.TextChanged += ControlChanged;
				} else if (c is ListBox)
					((ListBox)c).SelectedIndexChanged += SelectedIndexChanged;
				else if (c is TextBoxBase)
					c.TextChanged += ControlChanged;
				WireEvents(c);
			}
		}

		void ControlClicked(object sender, EventArgs e) {
			var c = sender as Control;
			if (c == null || mInUpdate > 0)
				return;
			if (OnControlClicked(c)) {
				UpdateUITree(c);
				return;
			}
			if (IsOkButton(c))
				Accept();
			else if (IsCancelButton(c))
				Cancel();
			else
				UpdateUITree(c);
		}

		void ControlChanged(object sender, EventArgs e) {
			if (mInUpdate > 0)
				return;
			UpdateUITree(sender as Control);
		}

		void SelectedIndexChanged(object sender, EventArgs e) {
			if (mInUpdate > 0)
				return;
			var c = (Control)sender;
			OnSelectedIndexChanged(c);
			UpdateUITree(c);
		}

		void ItemChecked(object sender, ItemCheckEventArgs e) {
			if (mInUpdate > 0)
				return;
			// ItemCheck comes before the item changes: the hooks run once it has
			var c = (Control)sender;
			if (IsHandleCreated)
				BeginInvoke(new Action(() => { OnSelectedIndexChanged(c); UpdateUITree(c); }));
		}
		#endregion

		#region Background thread
		void StartBackgroundThread() {
			mThreadRunning = true;
			mCancelRequested = false;
			mThread = new Thread(BackgroundThreadMain) { IsBackground = true, Name = GetType().Name };
			mThread.Start();
		}

		void BackgroundThreadMain() {
			bool aborted = false;
			try {
				OnDoBackgroundThreadTask(EventArgs.Empty);
			} catch (ThreadUserAbortedException) {
				aborted = true;
			} catch (ThreadAbortException) {
				aborted = true;
				Thread.ResetAbort();
			} catch (Exception ex) {
				ExecContext.LastException = ex;
				Failed = true;
				aborted = true;
			}
			if (mCancelRequested)
				aborted = true;
			OnUIThread(() => BackgroundThreadEnded(aborted));
		}

		void BackgroundThreadEnded(bool aborted) {
			mThreadRunning = false;
			mThread = null;
			if (aborted) {
				mAborted = true;
				OnBackgroundThreadAborted(EventArgs.Empty);
			} else {
				OnBackgroundThreadFinished(EventArgs.Empty);
			}
			if (!IsDisposed && Visible && DialogResult == DialogResult.None)
				CloseDialog(aborted || Failed ? DialogResult.Cancel : DialogResult.OK);
		}
		#endregion

		#region Progress (thread-safe; IProgressSink)
		/// <summary>(-1, -1): no measure (marquee); (0, 0): reset.</summary>
		public void SetProgress(int value, int maximum) {
			OnUIThread(() => SetBar(ProgressBar, value, maximum));
		}

		public void SetProgress2(int value, int maximum) {
			OnUIThread(() => SetBar(ProgressBar2, value, maximum));
		}

		public void IncProgress(int step) {
			OnUIThread(() => StepBar(ProgressBar, step));
		}

		public void IncProgress2(int step) {
			OnUIThread(() => StepBar(ProgressBar2, step));
		}

		public void SetStatus(string status) {
			OnUIThread(() => { if (StatusBox != null) StatusBox.Text = status ?? string.Empty; });
		}

		public void SetStatus2(string status) {
			OnUIThread(() => { if (StatusBox2 != null) StatusBox2.Text = status ?? string.Empty; });
		}

		static void SetBar(ProgressBar bar, int value, int maximum) {
			if (bar == null || bar.IsDisposed)
				return;
			if (maximum < 0) {
				bar.Style = ProgressBarStyle.Marquee;
				return;
			}
			bar.Style = ProgressBarStyle.Blocks;
			bar.Minimum = 0;
			bar.Maximum = maximum;
			bar.Value = Math.Max(0, Math.Min(value, maximum));
		}

		static void StepBar(ProgressBar bar, int step) {
			if (bar == null || bar.IsDisposed || bar.Style == ProgressBarStyle.Marquee)
				return;
			bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Value + step, bar.Maximum));
		}

		/// <summary>Runs the action on the screen's thread; from another thread it is queued, never waited for.</summary>
		void OnUIThread(Action action) {
			if (IsDisposed || Disposing)
				return;
			try {
				if (InvokeRequired)
					BeginInvoke(action);
				else
					action();
			} catch (InvalidOperationException) {
				// the screen closed meanwhile (ObjectDisposedException included)
			}
		}
		#endregion

		#region Hooks
		/// <summary>The value a saved control takes when the Registry has none.</summary>
		public virtual object GetDefaultValue(Control c) {
			object value;
			return TryGetControlProperty(c, ControlProperties.defaultvalue, out value) ? value : null;
		}

		/// <summary>A button, check box or radio button was clicked; true when the screen handled it.</summary>
		protected virtual bool OnControlClicked(Control c) {
			return false;
		}

		/// <summary>The input passed validation: the base saves the settings and closes with OK.</summary>
		protected virtual void OnAcceptInput(EventArgs e) {
			SaveSettings();
			CloseDialog(DialogResult.OK);
		}

		/// <summary>Before the screen is first shown, after the saved values are loaded.</summary>
		protected virtual void OnDialogInit(EventArgs e) { }

		/// <summary>The screen is now visible.</summary>
		protected virtual void OnDialogVisible(EventArgs e) { }

		protected virtual void OnDialogActivated(EventArgs e) { }

		/// <summary>OK was clicked: set e.Cancel to keep the screen open.</summary>
		protected virtual void OnValidateInput(CancelEventArgs e) { }

		/// <summary>A control changed (c), or the whole screen (c is the screen): enable and fill controls.</summary>
		protected virtual void OnUpdateUI(Control c) { }

		/// <summary>The user changed the selection of a list, or checked an item of a checked list.</summary>
		protected virtual void OnSelectedIndexChanged(Control c) { }

		/// <summary>Runs on the worker thread when EnableBackgroundThread is set; throw ThreadUserAbortedException to abort.</summary>
		protected virtual void OnDoBackgroundThreadTask(EventArgs e) { }

		/// <summary>On the screen's thread, after the task ended; the screen closes with OK after it unless the hook closed it.</summary>
		protected virtual void OnBackgroundThreadFinished(EventArgs e) { }

		/// <summary>On the screen's thread, after the task was aborted or failed; the screen closes with Cancel after it.</summary>
		protected virtual void OnBackgroundThreadAborted(EventArgs e) { }
		#endregion
	}
}
