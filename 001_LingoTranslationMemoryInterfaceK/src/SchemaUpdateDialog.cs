/*
 * Shown for a translation memory whose schema is out of date; it offers to copy and upgrade that
 * memory or to choose another. The caller sets TranslationMemory and the version numbers before
 * showing it, and OnDialogInit displays that connection's path. Each button routes a command
 * through CommandRouter and then rebuilds TranslationMemory from the first provider listed in the
 * registry. Callers can therefore read the resulting connection from TranslationMemory after the
 * dialog closes.
 */
#region Using Directives

using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;
using System;
using System.Data.Common;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using TELTATRO.TextUtilitiesKit;
using TELTATRO.SqlKit;
using TELTATRO.ControlsKit;
using TELTATRO.SQLiteKit;
using TELTATRO.LingoMdiEditorApi;

#endregion

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// Dialog shown when a translation memory uses an outdated database schema.
	/// </summary>
	public class SchemaUpdateDialog: Dialog
	{
		System.ComponentModel.IContainer components=null;
		#region Designer Components
		private Button mUpgrade;
		private Label mText;
		private Button mChooseAnother;
		private Label label1;
		private TextBox mConnectionUrl;
		#endregion Designer Components
		#region Properties
		public LingoTranslationMemoryConnection TranslationMemory {get; set;}
		/// <summary>
		/// Casts to the concrete DatabaseWrapper and yields null while no connection is set.
		/// </summary>
		private DatabaseWrapper Database
		{
			get
			{
				return TranslationMemory == null ? null : (DatabaseWrapper)TranslationMemory.DatabaseWrapper;
			}
		}
		/// <summary>
		/// Callers can only write the versions; only this class can read them.
		/// </summary>
		public int OldVersion {private get; set;}
		public int NewVersion {private get; set;}
		#endregion Properties
		#region Constructors
		//===============================================================
		// Constructor
		public SchemaUpdateDialog()
		{
			InitializeComponent();
			if(TELTATRO.AppKit.Application.Shared != null && TELTATRO.AppKit.Application.Shared.Icon != null)
			{
				Icon = TELTATRO.AppKit.Application.Shared.Icon;
			}
		}
		#endregion Constructors
		#region Methods
		#region UI Event Handlers
		//===============================================================
		// OnDialogInit
		protected override void OnDialogInit(EventArgs e)
		{
			base.OnDialogInit(e);
			if(TranslationMemory != null)
			{
				// Shows the connection as a file-system path in the read-only text box.
				mConnectionUrl.Text = TranslationMemory.ConnectionUrl.ToFileSystemPath();
			}
		}
		//===============================================================
		//		OnDialogVisible
		protected override void OnDialogVisible(EventArgs e)
		{
			base.OnDialogVisible(e);
		}

		//===============================================================
		//		OnControlClicked
		protected override bool OnControlClicked(Control c)
		{
			if(c == mUpgrade)
			{
				// The upgrade command receives the current connection. LoadConnection then
				// replaces it with whichever provider the registry lists first, and returning true
				// skips the base handler.
				CommandRouter.TryInvoke(this, this, new ToolsUpdateDatabaseCommand(), TranslationMemory);
				LoadConnection();
				return true;
			}
			if(c == mChooseAnother)
			{
				// Choosing a provider takes no argument; the new choice is read back from the
				// registry afterwards.
				CommandRouter.TryInvoke(this, this, new ToolsPickProviderCommand());
				LoadConnection();
				return true;
			}
			return base.OnControlClicked(c);
		}
		private void LoadConnection(){  
			// Only the first entry of the protected provider list is used.
			StringList connectionList = Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TranslationMemoryProvidersKey);
			// If the list is empty, clear the UI
			if (connectionList == null || connectionList.Count == 0 || string.IsNullOrEmpty(connectionList[0])){
				// With no provider recorded, the text box is cleared and TranslationMemory keeps
				// its previous value.
				mConnectionUrl.Text = string.Empty;
				return;
			}   
			IUrl connUrl = new Url(connectionList[0]);
			TranslationMemory = new LingoTranslationMemoryConnection(connUrl, true, null);
			// Connects right away, on the calling thread, with the dialog's ExecContext.
			TranslationMemory.Connect(ExecContext);
					    
			}

		//===============================================================
		//	OnUpdateUI
		protected override void OnUpdateUI(Control c)
		{
			base.OnUpdateUI(c);
		}
		#endregion UI Event Handlers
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
		private void InitializeComponent()
		{
			this.mUpgrade = new System.Windows.Forms.Button();
			this.mText = new System.Windows.Forms.Label();
			this.mChooseAnother = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.mConnectionUrl = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// mUpgrade
			// 
			this.mUpgrade.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mUpgrade.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.mUpgrade.Location = new System.Drawing.Point(156, 114);
			this.mUpgrade.Margin = new System.Windows.Forms.Padding(3, 3, 3, 1);
			this.mUpgrade.Name = "mUpgrade";
			this.mUpgrade.Size = new System.Drawing.Size(140, 23);
			this.mUpgrade.TabIndex = 3;
			this.mUpgrade.Text = "Copy and Upgrade";
			// 
			// mText
			// 
			this.mText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.mText.Location = new System.Drawing.Point(12, 13);
			this.mText.Name = "mText";
			this.mText.Size = new System.Drawing.Size(431, 30);
			this.mText.TabIndex = 0;
			this.mText.Text = "This translation memory is from an old version of Lingo. Click \"Copy and Upgrade\"" +
			    " to create a new copy of the TM for use with this version, or choose another TM. ";
			// 
			// mChooseAnother
			// 
			this.mChooseAnother.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			this.mChooseAnother.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mChooseAnother.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mChooseAnother.Location = new System.Drawing.Point(302, 114);
			this.mChooseAnother.Margin = new System.Windows.Forms.Padding(3, 3, 3, 1);
			this.mChooseAnother.Name = "mChooseAnother";
			this.mChooseAnother.Size = new System.Drawing.Size(140, 23);
			this.mChooseAnother.TabIndex = 4;
			this.mChooseAnother.Text = "Choose Another...";
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(12, 53);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(161, 14);
			this.label1.TabIndex = 1;
			this.label1.Text = "Translation Memory to upgrade:";
			// 
			// mConnectionUrl
			// 
			this.mConnectionUrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.mConnectionUrl.Location = new System.Drawing.Point(15, 70);
			this.mConnectionUrl.Name = "mConnectionUrl";
			this.mConnectionUrl.ReadOnly = true;
			this.mConnectionUrl.Size = new System.Drawing.Size(428, 20);
			this.mConnectionUrl.TabIndex = 2;
			this.mConnectionUrl.TabStop = false;
			// 
			// SchemaUpdateDialog
			// 
			this.AcceptButton = this.mUpgrade;
			this.ClientSize = new System.Drawing.Size(455, 147);
			this.Controls.Add(this.mConnectionUrl);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.mChooseAnother);
			this.Controls.Add(this.mText);
			this.Controls.Add(this.mUpgrade);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(471, 185);
			this.Name = "SchemaUpdateDialog";
			this.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Database Version Conflict";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion //Methods
	}
}
