/*
 * Fills a list with the providers remembered in the protected registry list, then with the local
 * TMs that GatherLocalTMs finds, keyed by URL string so each URL appears once. The browse and
 * server buttons add a new entry and select it. On accept, OnAcceptInput builds a controller for
 * the one selected URL, requires a database wrapper on its first connection and runs CheckSchema
 * for Lingo connections. On any failure it reports or disposes and returns without calling the
 * base OnAcceptInput, so TranslationMemory stays null and the remembered list is unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// Lets the user pick the translation memory provider: a local TM file or a TM on a server. On OK the
	/// choice is connected, checked and remembered first in the providers list; TranslationMemory is then
	/// the connected controller.
	/// </summary>
	public class CurrentProviderDialog : Dialog
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label mLabel;
		private System.Windows.Forms.ListBox mProviders;
		private System.Windows.Forms.Button mBrowse;
		private System.Windows.Forms.Button mServer;
		private System.Windows.Forms.Button mOK;
		private System.Windows.Forms.Button mCancel;

		private readonly bool mReadOnly;

		#region Properties
		/// <summary>The connected controller of the chosen provider; null until the user accepts one.</summary>
		public ITranslationMemoryController TranslationMemory { get; private set; }
		#endregion Properties

		#region Constructors
		/// <summary>
		/// readOnly is passed both to the server connection dialog and to the controller built on
		/// accept.
		/// </summary>
		public CurrentProviderDialog(bool readOnly)
		{
			mReadOnly = readOnly;
			InitializeComponent();
			HelpSystemCSHID = "Translation_Memory_Dialog";
			if (TELTATRO.AppKit.Application.Shared != null && TELTATRO.AppKit.Application.Shared.Icon != null)
			{
				Icon = TELTATRO.AppKit.Application.Shared.Icon;
			}
		}
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Runs the dialog; true when the user picked a provider that could be connected.
		/// </summary>
		public bool RunConnectionDialog()
		{
			// TranslationMemory is checked as well because OnAcceptInput sets it only after
			// connecting and the schema check succeed.
			return Run(null) == DialogResult.OK && TranslationMemory != null;
		}

		/// <summary>
		/// Checks the schema of a server TM: a TM of a newer program is refused, an older one goes through
		/// the schema update dialog. Returns the connection to use, or null when the user cancels.
		/// </summary>
		public static TranslationMemoryConnection CheckSchema(LingoTranslationMemoryConnection connection, Control refw)
		{
			// A null connection, or one without a Lingo database wrapper, is returned as it is, so
			// callers also get null back for null input.
			if (connection == null || connection.LingoDatabaseWrapper == null)
				return connection;
			if (connection.IsFutureVersion)
			{
				new UserAssistent().ConfirmOK(string.Format("The translation memory {0} was made by a newer version of {1}.", connection, GlobalVariables.ProgramTitle));
				return null;
			}
			if (!connection.NeedsSchemaUpdate)
				return connection;
			using (SchemaUpdateDialog dialog = new SchemaUpdateDialog())
			{
				dialog.TranslationMemory = connection;
				dialog.OldVersion = connection.SchemaVersion;
				dialog.NewVersion = GlobalVariables.TranslationMemoryVersion;
				// The connection returned is the dialog's, which may not be the one passed in.
				if (dialog.Run(refw) != DialogResult.OK)
					return null;
				return dialog.TranslationMemory;
			}
		}

		private void AddProvider(IUrl url, bool select)
		{
			// The value is the URL string and the text is the display name followed by the URL;
			// AddUniqueList skips a value already listed, so a URL both remembered and found
			// locally keeps its first position.
			AddUniqueList(mProviders, url.ToString(), TranslationMemoryController.DisplayString(url) + "  (" + url.ToString() + ")");
			if (select)
			{
				SetControl(mProviders, url.ToString());
			}
		}

		private void RememberProvider(IUrl url)
		{
			// Moves the URL to the front: with [B, A] stored, accepting A gives [A, B], and a new
			// C gives [C, A, B]; no limit is applied to the length.
			StringList providers = Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TranslationMemoryProvidersKey);
			providers.RemoveAll(p => p == url.ToString());
			providers.Insert(0, url.ToString());
			Registry.SharedTorbeTra.SetProtectedList(GlobalVariables.TranslationMemoryProvidersKey, providers);
		}
		#endregion Methods

		#region UI Event Handlers
		protected override void OnDialogInit(EventArgs e)
		{
			base.OnDialogInit(e);
			// Remembered providers come first, so the one accepted last is at index 0 and becomes
			// the preselected entry.
			foreach (string provider in Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TranslationMemoryProvidersKey))
			{
				AddProvider(new Url(provider), false);
			}
			foreach (IUrl local in LingoTranslationMemoryController.GatherLocalTMs())
			{
				AddProvider(local, false);
			}
			// With an empty list nothing is selected and OnUpdateUI keeps OK disabled.
			if (mProviders.Items.Count > 0)
			{
				mProviders.SelectedIndex = 0;
			}
		}

		protected override bool OnControlClicked(Control c)
		{
			if (c == mBrowse)
			{
				using (OpenFileDialog fd = new OpenFileDialog())
				{
					AddFilterExtension(fd, "Lingo Translation Memory", "db");
					if (fd.ShowDialog(this) == DialogResult.OK)
					{
						AddProvider(new Url(fd.FileName), true);
					}
				}
				// Returning true means the base handler does not also handle these buttons.
				return true;
			}
			if (c == mServer)
			{
				// Only the connection's ConnectionUrl is kept; the connection object itself is not
				// stored.
				LingoTranslationMemoryConnection server = new LingoTranslationMemoryConnection(null, mReadOnly, null);
				if (server.RunConnectionDialog(this) == DialogResult.OK && server.ConnectionUrl != null)
				{
					AddProvider(server.ConnectionUrl, true);
				}
				return true;
			}
			return base.OnControlClicked(c);
		}

		protected override void OnUpdateUI(Control c)
		{
			EnableOkButton(mProviders.SelectedIndex >= 0);
			base.OnUpdateUI(c);
		}

		protected override void OnValidateInput(CancelEventArgs e)
		{
			base.OnValidateInput(e);
			if (!e.Cancel && !ValidateNonEmpty(mProviders, "Translation memory"))
			{
				e.Cancel = true;
			}
		}

		protected override void OnAcceptInput(EventArgs e)
		{
			IUrl url = new Url(GetControl(mProviders) as string);
			TranslationMemoryController controller;
			try
			{
				// Create takes matching lists of URLs and read-only flags; with one entry,
				// TMConnections[0] belongs to that URL.
				controller = LingoTranslationMemoryController.Create(new List<IUrl> { url }, new List<bool> { mReadOnly });
			}
			catch (Exception ex)
			{
				UA.ReportException(string.Format("Cannot connect to the translation memory {0}: {1}", url, ex.Message));
				return;
			}
			TranslationMemoryConnection connection = controller.TMConnections[0] as TranslationMemoryConnection;
			// The controller is disposed because it is never handed out.
			if (connection.DatabaseWrapper == null)
			{
				UA.ReportException(string.Format("Cannot connect to the translation memory {0}.", url));
				controller.Dispose();
				return;
			}
			// Only Lingo connections go through the schema check; a refused or cancelled update
			// disposes the controller.
			if (connection is LingoTranslationMemoryConnection && CheckSchema((LingoTranslationMemoryConnection)connection, this) == null)
			{
				controller.Dispose();
				return;
			}
			// The URL is remembered only after every check has passed, so a provider that failed
			// does not move to the front.
			RememberProvider(url);
			TranslationMemory = controller;
			base.OnAcceptInput(e);
		}
		#endregion UI Event Handlers

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.mLabel = new System.Windows.Forms.Label();
			this.mProviders = new System.Windows.Forms.ListBox();
			this.mBrowse = new System.Windows.Forms.Button();
			this.mServer = new System.Windows.Forms.Button();
			this.mOK = new System.Windows.Forms.Button();
			this.mCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// mLabel
			// 
			this.mLabel.AutoSize = true;
			this.mLabel.Location = new System.Drawing.Point(12, 9);
			this.mLabel.Name = "mLabel";
			this.mLabel.Text = "Select the translation memory to use:";
			// 
			// mProviders
			// 
			this.mProviders.Location = new System.Drawing.Point(12, 28);
			this.mProviders.Name = "mProviders";
			this.mProviders.Size = new System.Drawing.Size(402, 108);
			this.mProviders.TabIndex = 0;
			// 
			// mBrowse
			// 
			this.mBrowse.Location = new System.Drawing.Point(12, 145);
			this.mBrowse.Name = "mBrowse";
			this.mBrowse.Size = new System.Drawing.Size(130, 23);
			this.mBrowse.TabIndex = 1;
			this.mBrowse.Text = "Local TM File...";
			// 
			// mServer
			// 
			this.mServer.Location = new System.Drawing.Point(148, 145);
			this.mServer.Name = "mServer";
			this.mServer.Size = new System.Drawing.Size(130, 23);
			this.mServer.TabIndex = 2;
			this.mServer.Text = "Server TM...";
			// 
			// mOK
			// 
			this.mOK.Location = new System.Drawing.Point(258, 185);
			this.mOK.Name = "mOK";
			this.mOK.Size = new System.Drawing.Size(75, 23);
			this.mOK.TabIndex = 3;
			this.mOK.Text = "OK";
			// 
			// mCancel
			// 
			this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancel.Location = new System.Drawing.Point(339, 185);
			this.mCancel.Name = "mCancel";
			this.mCancel.Size = new System.Drawing.Size(75, 23);
			this.mCancel.TabIndex = 4;
			this.mCancel.Text = "Cancel";
			// 
			// CurrentProviderDialog
			// 
			this.AcceptButton = this.mOK;
			this.CancelButton = this.mCancel;
			this.ClientSize = new System.Drawing.Size(426, 220);
			this.Controls.Add(this.mLabel);
			this.Controls.Add(this.mProviders);
			this.Controls.Add(this.mBrowse);
			this.Controls.Add(this.mServer);
			this.Controls.Add(this.mOK);
			this.Controls.Add(this.mCancel);
			this.MinimizeBox = false;
			this.Name = "CurrentProviderDialog";
			this.Text = "Translation Memory Provider";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
