/*
 * Collects a translation memory server, database name and login choice in a WinForms dialog, and
 * converts them to and from a "lingo:" URL through ConnectionUrl. The text-box accessors go
 * through the base Dialog helpers GetControlString and SetControl. When a shared registry exists,
 * the constructor marks the server, database, login-choice and credential controls for saving and
 * gives the first two defaults; GetDefaultValue returns the same defaults. Browse copies a chosen
 * server and database back unless cancelled. Install runs an install command and, if the registry
 * provider list changes length, loads that list's first entry and closes. Validation requires the
 * database and server, plus username and password when integrated security is off.
 */
using System;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using TELTATRO.LingoMachineTranslationKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// Summary description for LingoConnectionDialog.
	/// </summary>
	public class LingoConnectionDialog : Dialog
	{
		private System.Windows.Forms.Button mBrowse;
		private System.Windows.Forms.Button mOK;
		private System.Windows.Forms.Button mCancel;
		private System.Windows.Forms.Label label2;
		private System. Windows.Forms.Button mInstall;
	
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region "Dialog Accessors"

		/// <summary>
		/// Each text accessor reads and writes its text box through the base-class helpers rather
		/// than the Text property directly.
		/// </summary>
		public string ServerInstance
		{
			get { return GetControlString( sync_prop_ServerInstance ); }
			set { SetControl( sync_prop_ServerInstance, value ); }
		}
		public string DatabaseName
		{
			get { return GetControlString( sync_prop_DatabaseName ); }
			set { SetControl( sync_prop_DatabaseName, value ); }
		}
		public string Username
		{
			get { return GetControlString( sync_prop_Username ); }
			set { SetControl( sync_prop_Username, value ); }
		}
		public string Password
		{
			get { return GetControlString( sync_prop_Password ); }
			set { SetControl( sync_prop_Password, value ); }
		}

		public bool UseWindowsCredentials
		{
			get { return mUseWindowsLogin.Checked; }
			// The setter keeps the two radio buttons opposite and enables the credential boxes
			// only for database login; OnUpdateUI reapplies the same enabling from
			// mUseDatabaseLogin.
			set { mUseWindowsLogin.Checked = value; mUseDatabaseLogin.Checked = !value; sync_prop_Username.Enabled = !value; sync_prop_Password.Enabled = !value; }
		}

		public IUrl ConnectionUrl
		{ 
			get
			{
				// A backslash in the instance becomes a slash segment, e.g. server "srv\inst" and
				// database "db" give "lingo:srv/inst/db".
				IUrl url = new Url( "lingo:" + ServerInstance.Replace( @"\", "/" ) + @"/" + DatabaseName );
				// Credentials become URL arguments only for database login, so an
				// integrated-security URL carries no user or password.
				if( UseWindowsCredentials == false )
				{
					url.SetArgument( "user", Username );
					url.SetArgument( "password", Password );
				}
				return url;
			}
			protected set
			{
				// A null URL is ignored and the current field values stay as they are.
				if( value == null ) return;

				Username = value.GetArgument( "user", null );
				Password = value.GetArgument( "password", null );

				// The login mode comes from the user argument alone: a URL with a password but no
				// user still selects integrated security.
				UseWindowsCredentials = string.IsNullOrEmpty( Username );
				// Splitting into at most 3 parts lets the getter's output round-trip: "srv/db"
				// gives 2 items and "srv/inst/db" gives 3, but any further slashes stay inside the
				// database name. Text with no slash gives 1 item and leaves server and database
				// unchanged.
				string[] items = value.ToNoScheme().ToString().Split( new char[] { '/' }, 3 );
				if( items.Length == 2 )
				{
					ServerInstance = items[0];
					DatabaseName = items[1];
				}
				else if( items.Length == 3 ) 
				{
					// Rejoins the first two parts with a backslash, undoing the getter's
					// backslash-to-slash replacement ("srv/inst" becomes "srv\inst").
					ServerInstance = string.Join( @"\", items, 0, 2 );
					DatabaseName = items[2];
				}
			}
		}

		#endregion
		private System.Windows.Forms.TextBox sync_prop_ServerInstance;
		private System.Windows.Forms.TextBox sync_prop_DatabaseName;
		private System.Windows.Forms.TextBox sync_prop_Password;
		private System.Windows.Forms.TextBox sync_prop_Username;
		private System.Windows.Forms.GroupBox mPasswordTypeGroupBox;
		private System.Windows.Forms.RadioButton mUseDatabaseLogin;
		private System.Windows.Forms.RadioButton mUseWindowsLogin;
		private System.Windows.Forms.Label mServerLabel;
		private System.Windows.Forms.Label mPasswordLabel;
		private System.Windows.Forms.Label mUsernameLabel;
		private System.Windows.Forms.Label mDatabaseLabel;

		public LingoConnectionDialog()
		{
			InitializeComponent();

			HelpSystemCSHID = "Add_Existing_Server_TM_Dialog";

			// Without a shared registry, nothing is marked for saving and no defaults are set
			// here.
			if (Registry.Shared != null)
			{
				SetControlProperty(this.sync_prop_ServerInstance, ControlProperties.savevalue, true);
				// The local server name from SqlHelpers is the default server, and "LingoServerTM"
				// is the default database, matching GetDefaultValue.
				SetControlProperty(this.sync_prop_ServerInstance, ControlProperties.defaultvalue, SqlHelpers.DetermineLocalServerName());
				SetControlProperty(this.sync_prop_ServerInstance, ControlProperties.saveitems, true);

				SetControlProperty(this.sync_prop_DatabaseName, ControlProperties.savevalue, true);
				SetControlProperty(this.sync_prop_DatabaseName, ControlProperties.defaultvalue, "LingoServerTM");
				SetControlProperty(this.sync_prop_DatabaseName, ControlProperties.saveitems, true);

				SetControlProperty(this.mUseDatabaseLogin, ControlProperties.savevalue, true);
				SetControlProperty(this.mUseWindowsLogin, ControlProperties.savevalue, true);
				SetControlProperty(this.sync_prop_Username, ControlProperties.savevalue, true);
				SetControlProperty(this.sync_prop_Password, ControlProperties.savevalue, true);
			}

            if (Application.Shared != null && Application.Shared.Icon != null)
            {
                Icon = Application.Shared.Icon;
            }
		}

		protected override void OnAcceptInput(EventArgs e)
		{
			base.OnAcceptInput (e);
		}

		public override object GetDefaultValue(System.Windows.Forms.Control c)
		{
			// Integrated login defaults to checked; any other control falls back to the base
			// default.
			if (c == sync_prop_ServerInstance)
				return SqlHelpers.DetermineLocalServerName();
			if (c == mUseWindowsLogin)
				return true;
			if (c == sync_prop_DatabaseName)
				return "LingoServerTM";

			return base.GetDefaultValue (c);
		}

		protected override bool OnControlClicked(System.Windows.Forms.Control c)
		{
			if (c == mBrowse)
			{
				// The using block disposes the browse dialog even when it is cancelled.
				using (DatabaseBrowseDialog dlg = new DatabaseBrowseDialog())
				{
					dlg.InitialServer = this.ServerInstance;
					dlg.InitialDatabase = this.DatabaseName;

					System.Windows.Forms.DialogResult result = dlg.Run(this);
					// Cancel returns false and leaves both fields untouched; any other result
					// copies the chosen server and database back.
					if(result == System.Windows.Forms.DialogResult.Cancel)
						return false;
					this.ServerInstance = dlg.Server;
					this.DatabaseName = dlg.Database;
				}
				return true;
			}
			if (c == mInstall)
			{
                // The provider list is read before and after the install command, so a change can
                // be detected by comparing counts.
                StringList list = Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TranslationMemoryProvidersKey);
				CommandRouter.TryInvoke(Application.Shared.PrimaryEditor, this, new TELTATRO.LingoMdiEditorApi.ToolsInstallServerTranslationMemoryCommand());
				StringList newList = Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TranslationMemoryProvidersKey);

				// Only a changed count counts as a new install; the first entry of the new list is
				// then taken as the URL to fill in before closing.
				if (list.Count != newList.Count)
				{
					this.ConnectionUrl = new Url(newList[0]);
					CloseDialog();
				}
                return true;
			}
			return base.OnControlClicked (c);
		}
	
		protected override void OnDialogInit(System.EventArgs e)
		{
			base.OnDialogInit (e);
		}

		protected override void OnDialogVisible(System.EventArgs e)
		{
			base.OnDialogVisible (e);
		}

		protected override void OnValidateInput(System.ComponentModel.CancelEventArgs e)
		{
			// Checks run in order (database name, server, then credentials), and the first failure
			// cancels and stops the rest.
			if (ValidateNonEmpty(this.sync_prop_DatabaseName, "Database Name") == false)
			{
				e.Cancel = true;
				return;
			}
			if (ValidateNonEmpty(this.sync_prop_ServerInstance, "Server") == false)
			{
				e.Cancel = true;
				return;
			}
			if (this.UseWindowsCredentials == false)
			{
				// The short-circuit means only the first empty credential field is reported.
				if (ValidateNonEmpty(this.sync_prop_Username, "Username") == false || ValidateNonEmpty(this.sync_prop_Password, "Password") == false)
				{
					e.Cancel = true;
					return;
				}
			}

			base.OnValidateInput (e);
		}

		protected override void OnUpdateUI(System.Windows.Forms.Control c)
		{
			base.OnUpdateUI (c);

            this.sync_prop_Username.Enabled = mUseDatabaseLogin.Checked;
			this.sync_prop_Password.Enabled = mUseDatabaseLogin.Checked;
		}

		private void mDatabaseLabel_Click(object sender, EventArgs e)
		{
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

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mOK = new System.Windows.Forms.Button();
			this.mCancel = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.mBrowse = new System.Windows.Forms.Button();
			this.mInstall = new System.Windows.Forms.Button();
			this.sync_prop_ServerInstance = new System.Windows.Forms.TextBox();
			this.sync_prop_DatabaseName = new System.Windows.Forms.TextBox();
			this.sync_prop_Password = new System.Windows.Forms.TextBox();
			this.sync_prop_Username = new System.Windows.Forms.TextBox();
			this.mPasswordTypeGroupBox = new System.Windows.Forms.GroupBox();
			this.mPasswordLabel = new System.Windows.Forms.Label();
			this.mUsernameLabel = new System.Windows.Forms.Label();
			this.mUseWindowsLogin = new System.Windows.Forms.RadioButton();
			this.mUseDatabaseLogin = new System.Windows.Forms.RadioButton();
			this.mServerLabel = new System.Windows.Forms.Label();
			this.mDatabaseLabel = new System.Windows.Forms.Label();
			this.mPasswordTypeGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// mOK
			// 
			this.mOK.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.mOK.Location = new System.Drawing.Point(263, 193);
			this.mOK.Name = "mOK";
			this.mOK.Size = new System.Drawing.Size(75, 23);
			this.mOK.TabIndex = 8;
			this.mOK.Text = "OK";
			// 
			// mCancel
			// 
			this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancel.Location = new System.Drawing.Point(344, 193);
			this.mCancel.Name = "mCancel";
			this.mCancel.Size = new System.Drawing.Size(74, 23);
			this.mCancel.TabIndex = 9;
			this.mCancel.Text = "Cancel";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 9);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(0, 13);
			this.label2.TabIndex = 0;
			// 
			// mBrowse
			// 
			this.mBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mBrowse.Location = new System.Drawing.Point(344, 39);
			this.mBrowse.Name = "mBrowse";
			this.mBrowse.Size = new System.Drawing.Size(74, 23);
			this.mBrowse.TabIndex = 3;
			this.mBrowse.Text = "Browse...";
			this.mBrowse.UseVisualStyleBackColor = true;
			// 
			// mInstall
			// 
			this.mInstall.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mInstall.Location = new System.Drawing.Point(12, 193);
			this.mInstall.Name = "mInstall";
			this.mInstall.Size = new System.Drawing.Size(182, 23);
			this.mInstall.TabIndex = 7;
			this.mInstall.Text = "Create New Server TM...";
			this.mInstall.UseVisualStyleBackColor = true;
			// 
			// sync_prop_ServerInstance
			// 
			this.sync_prop_ServerInstance.Location = new System.Drawing.Point(151, 41);
			this.sync_prop_ServerInstance.Name = "sync_prop_ServerInstance";
			this.sync_prop_ServerInstance.Size = new System.Drawing.Size(186, 20);
			this.sync_prop_ServerInstance.TabIndex = 2;
			this.sync_prop_ServerInstance.Tag = "props:saveItems";
			// 
			// sync_prop_DatabaseName
			// 
			this.sync_prop_DatabaseName.Location = new System.Drawing.Point(151, 12);
			this.sync_prop_DatabaseName.Name = "sync_prop_DatabaseName";
			this.sync_prop_DatabaseName.Size = new System.Drawing.Size(267, 20);
			this.sync_prop_DatabaseName.TabIndex = 5;
			this.sync_prop_DatabaseName.Tag = "props:saveItems";
            // 
			// sync_prop_Password
			// 
			this.sync_prop_Password.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.sync_prop_Password.Location = new System.Drawing.Point(121, 90);
			this.sync_prop_Password.Name = "sync_prop_Password";
			this.sync_prop_Password.Size = new System.Drawing.Size(258, 20);
			this.sync_prop_Password.TabIndex = 5;
			this.sync_prop_Password.Tag = "props:saveItems";
			this.sync_prop_Password.UseSystemPasswordChar = true;
			// 
			// sync_prop_Username
			// 
			this.sync_prop_Username.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.sync_prop_Username.Location = new System.Drawing.Point(121, 64);
			this.sync_prop_Username.Name = "sync_prop_Username";
			this.sync_prop_Username.Size = new System.Drawing.Size(258, 20);
			this.sync_prop_Username.TabIndex = 3;
			this.sync_prop_Username.Tag = "props:saveItems";
			// 
			// mPasswordTypeGroupBox
			// 
			this.mPasswordTypeGroupBox.Controls.Add(this.mPasswordLabel);
			this.mPasswordTypeGroupBox.Controls.Add(this.mUsernameLabel);
			this.mPasswordTypeGroupBox.Controls.Add(this.mUseWindowsLogin);
			this.mPasswordTypeGroupBox.Controls.Add(this.mUseDatabaseLogin);
			this.mPasswordTypeGroupBox.Controls.Add(this.sync_prop_Username);
			this.mPasswordTypeGroupBox.Controls.Add(this.sync_prop_Password);
			this.mPasswordTypeGroupBox.Location = new System.Drawing.Point(12, 67);
			this.mPasswordTypeGroupBox.Name = "mPasswordTypeGroupBox";
			this.mPasswordTypeGroupBox.Size = new System.Drawing.Size(406, 120);
			this.mPasswordTypeGroupBox.TabIndex = 6;
			this.mPasswordTypeGroupBox.TabStop = false;
			this.mPasswordTypeGroupBox.Text = "Authentication";
			// 
			// mPasswordLabel
			// 
			this.mPasswordLabel.AutoSize = true;
			this.mPasswordLabel.Location = new System.Drawing.Point(38, 93);
			this.mPasswordLabel.Name = "mPasswordLabel";
			this.mPasswordLabel.Size = new System.Drawing.Size(56, 13);
			this.mPasswordLabel.TabIndex = 4;
			this.mPasswordLabel.Text = "Password:";
			this.mPasswordLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// mUsernameLabel
			// 
			this.mUsernameLabel.AutoSize = true;
			this.mUsernameLabel.Location = new System.Drawing.Point(38, 67);
			this.mUsernameLabel.Name = "mUsernameLabel";
			this.mUsernameLabel.Size = new System.Drawing.Size(58, 13);
			this.mUsernameLabel.TabIndex = 2;
			this.mUsernameLabel.Text = "Username:";
			this.mUsernameLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// mUseWindowsLogin
			// 
			this.mUseWindowsLogin.AutoSize = true;
			this.mUseWindowsLogin.Checked = true;
			this.mUseWindowsLogin.Location = new System.Drawing.Point(6, 19);
			this.mUseWindowsLogin.Name = "mUseWindowsLogin";
			this.mUseWindowsLogin.Size = new System.Drawing.Size(183, 17);
			this.mUseWindowsLogin.TabIndex = 0;
			this.mUseWindowsLogin.TabStop = true;
			this.mUseWindowsLogin.Text = "Use &Windows Integrated Security";
			this.mUseWindowsLogin.UseVisualStyleBackColor = true;
			// 
			// mUseDatabaseLogin
			// 
			this.mUseDatabaseLogin.AutoSize = true;
			this.mUseDatabaseLogin.Location = new System.Drawing.Point(6, 41);
			this.mUseDatabaseLogin.Name = "mUseDatabaseLogin";
			this.mUseDatabaseLogin.Size = new System.Drawing.Size(169, 17);
			this.mUseDatabaseLogin.TabIndex = 1;
			this.mUseDatabaseLogin.Text = "&Use Specific Login Information";
			this.mUseDatabaseLogin.UseVisualStyleBackColor = true;
			// 
			// mServerLabel
			// 
			this.mServerLabel.AutoSize = true;
			this.mServerLabel.Location = new System.Drawing.Point(15, 44);
			this.mServerLabel.Name = "mServerLabel";
			this.mServerLabel.Size = new System.Drawing.Size(133, 13);
			this.mServerLabel.TabIndex = 1;
			this.mServerLabel.Text = "Translation memory server:";
			this.mServerLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// mDatabaseLabel
			// 
			this.mDatabaseLabel.AutoSize = true;
			this.mDatabaseLabel.Location = new System.Drawing.Point(15, 15);
			this.mDatabaseLabel.Name = "mDatabaseLabel";
			this.mDatabaseLabel.Size = new System.Drawing.Size(130, 13);
			this.mDatabaseLabel.TabIndex = 4;
			this.mDatabaseLabel.Text = "Translation memory name:";
			this.mDatabaseLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.mDatabaseLabel.Click += new System.EventHandler(this.mDatabaseLabel_Click);
			// 
			// LingoConnectionDialog
			// 
			this.AcceptButton = this.mOK;
			this.CancelButton = this.mCancel;
			this.ClientSize = new System.Drawing.Size(430, 226);
			this.Controls.Add(this.mDatabaseLabel);
			this.Controls.Add(this.mServerLabel);
			this.Controls.Add(this.mBrowse);
			this.Controls.Add(this.mPasswordTypeGroupBox);
			this.Controls.Add(this.sync_prop_DatabaseName);
			this.Controls.Add(this.sync_prop_ServerInstance);
			this.Controls.Add(this.mInstall);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.mCancel);
			this.Controls.Add(this.mOK);
			this.MaximumSize = new System.Drawing.Size(446, 264);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(446, 264);
			this.Name = "LingoConnectionDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "Add Existing Server Translation Memory";
			this.mPasswordTypeGroupBox.ResumeLayout(false);
			this.mPasswordTypeGroupBox.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
