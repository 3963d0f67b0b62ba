/*
 * Lets the user choose a TMX file and a target translation memory, then imports the file through
 * TMXImportController under a progress dialog and reports the counts. LoadSettings fills the
 * provider list from the registry. OnDialogVisible then preselects either the mSelectedTM string
 * or the first connection of the passed-in controller, and calls OnSelectedIndexChanged. That
 * handler disposes the held controller and creates a new one for the chosen URL. OK is enabled
 * only while a controller exists, and OnValidateInput checks that the file exists before
 * OnAcceptInput checks the extension and runs the import.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.LingoMachineTranslationKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
    public class TMXImportDialog : Dialog
    {
        /// <summary>
        /// Holds either the controller given to the constructor or one created for the selected
        /// provider. The dialog disposes it whenever the provider selection changes, so a caller's
        /// controller does not survive a change.
        /// </summary>
        private ITranslationMemoryController mTranslationMemory = null;
        public ITranslationMemoryController TranslationMemory
        {
            get { return mTranslationMemory; }
            set { mTranslationMemory = value; }
        }

        /// <summary>
        /// URL string from the two-argument constructor; when not blank, OnDialogVisible uses it
        /// instead of the controller's first connection.
        /// </summary>
        private string mSelectedTM = null;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox sync_attribute_TMXFile;
        private System.Windows.Forms.Button mPickFile;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button mOK;
        private System.Windows.Forms.Button mCancel;
        private System.Windows.Forms.ComboBox mProviders;
        private System.Windows.Forms.CheckBox cbCheckInternalReps;

        /// <summary>
        /// Empty combo text yields null rather than an Url built from an empty string.
        /// </summary>
        private IUrl SelectedUrl
        {
            get
            {
                string fsstr = GetControlString(mProviders);
                if (String.IsNullOrEmpty(fsstr))
                    return null;
                return new Url(fsstr);
            }
        }

        /// <summary>
        /// Each read builds a new Url from the current combo text; the setter writes the URL's file
        /// system path into the combo.
        /// </summary>
        public IUrl TMXFile
        {
            get
            {
                return new Url(GetControlString(sync_attribute_TMXFile));
            }
            set
            {
                SetControl(sync_attribute_TMXFile, value.ToFileSystemPath());
            }
        }

        public TMXImportDialog() : this(null) {}
        /// <summary>
        /// Assigned after the chained constructor has run InitializeComponent and stored the
        /// controller.
        /// </summary>
        public TMXImportDialog(string tmForImport, ITranslationMemoryController tmc) : this(tmc) { mSelectedTM = tmForImport; }

        public TMXImportDialog(ITranslationMemoryController tmc)
        {
            InitializeComponent();

            mTranslationMemory = tmc;

            HelpSystemCSHID = "Import_TMX_File_Dialog";

            SetControlProperty(sync_attribute_TMXFile, ControlProperties.savevalue, true);
            SetControlProperty(sync_attribute_TMXFile, ControlProperties.saveitems, true);
            if (TELTATRO.AppKit.Application.Shared != null && TELTATRO.AppKit.Application.Shared.Icon != null)
            {
                Icon = TELTATRO.AppKit.Application.Shared.Icon;
            }
        }

        public override object GetDefaultValue( Control c )
        {
            return base.GetDefaultValue( c );
        }

        protected override Boolean OnControlClicked( Control c )
        {
            if ( c == mPickFile )
            {
                using (OpenFileDialog dlg = new OpenFileDialog() )
                {
                    AddFilterExtension( dlg, "Translation Memory eXchange Files", "tmx" );
                    dlg.FilterIndex = 0;
                    dlg.RestoreDirectory = true;
                    // The same "TMXImport" key is used for the restore before ShowDialog and the
                    // store after it, so the two calls must stay paired.
                    RestoreFileDialog( dlg, "TMXImport" );
                    dlg.Title = "Select TMX file to import:";
                    DialogResult r = dlg.ShowDialog();
                    StoreFileDialog( dlg, "TMXImport" );

                    if ( r == DialogResult.OK )
                    {
                        SetControl(this.sync_attribute_TMXFile, dlg.FileName);
                        // Refreshes the UI tree after the path changes so states such as the OK
                        // button are updated.
                        RootDialog.UpdateUITree(mPickFile);
                        return true;
                    }
                    // A cancelled file picker still counts as handled, leaving the current path as
                    // it was.
                    return true;
                }
            }
            return base.OnControlClicked(c);
        }

        protected override void OnAcceptInput( EventArgs e )
        {
            // The comparison ignores case, so "data.TMX" passes; "data.xml" is reported,
            // DialogResult becomes Abort, and the base accept step is skipped.
            if (!String.Equals(this.TMXFile.Extension, "tmx", StringComparison.OrdinalIgnoreCase))
            {
                UA.ReportException("Invalid TMX file selected for import.");
                DialogResult = DialogResult.Abort;
                return;
            }
            // Null when no provider is selected, which takes the else branch below.
            IUrl url = this.GetControl(mProviders) as IUrl;
            if (url != null)
            {
                TMXImportController tmxController = new TMXImportController(TMXFile, url, TranslationMemory, cbCheckInternalReps.Checked);
                // Shares this dialog's ExecContext so LastException is readable here after the
                // worker finishes.
                tmxController.ExecContext = ExecContext;
                using (TMXThreadProgressDialog progressdialog = new TMXThreadProgressDialog())
                {
                    progressdialog.Controller = tmxController;
                    progressdialog.Run(this);

                    // After an abort only an XmlException produces a message; any other cause just
                    // cancels. Both paths return before the summary and the base accept.
                    if (progressdialog.CheckAborted())
                    {
                        if (tmxController.ExecContext.LastException != null && tmxController.ExecContext.LastException is System.Xml.XmlException)
                        {
                            Failed = true;
                            UA.Message = "The TMX file could not be imported because it contains invalid XML." + Environment.NewLine + tmxController.ExecContext.LastExceptionString;
                            UA.ReportException();
                        }
                        DialogResult = DialogResult.Cancel;
                        return;
                    }
                }

                // With NewlyAdded 5, AlreadyInDB 2 and Conflicts 1 the message reads "Imported 5
                // new translation(s)." then "Found 2 duplicate(s)" then "and 1 alternate
                // translation(s)." on three lines.
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Imported {0} new translation(s).", tmxController.NewlyAdded.ToString());
                sb.AppendLine();
                sb.AppendFormat("Found {0} duplicate(s)", tmxController.AlreadyInDB.ToString());
                sb.AppendLine();
                sb.AppendFormat("and {0} alternate translation(s).", tmxController.Conflicts.ToString());

                UA.ConfirmOK(sb.ToString());
                // Base acceptance happens only after a finished import.
                base.OnAcceptInput(e);
            }
            else
            {
                // Base acceptance is not called here, so the dialog stays open.
                UA.ConfirmOK("No TM selected for import");
            }
        }

        protected override void OnDialogActivated(EventArgs e)
        {
            base.OnDialogActivated(e);
            sync_attribute_TMXFile.Select();
        }

        protected override void OnDialogInit(EventArgs e)
        {
            base.OnDialogInit(e);
        }

        protected override void OnDialogVisible(EventArgs e)
        {
            base.OnDialogVisible(e);

            // When mSelectedTM is blank the controller must exist with at least one connection;
            // when it is set, the controller is never dereferenced.
            if ((TranslationMemory != null && TranslationMemory.TMConnections.Count > 0) ||
            									!String.IsNullOrWhiteSpace(mSelectedTM))
            {
                string displayString = String.IsNullOrWhiteSpace(mSelectedTM) ? TranslationMemoryController.DisplayString(TranslationMemory.TMConnections[0].ConnectionUrl) : mSelectedTM;
                AddUniqueList(mProviders, String.IsNullOrWhiteSpace(mSelectedTM) ? TranslationMemory.TMConnections[0].ConnectionUrl : new Url(mSelectedTM), displayString);
                if (String.IsNullOrWhiteSpace(mSelectedTM))
                {
                    SetControl(mProviders, TranslationMemory.TMConnections[0].ConnectionUrl);
                }
                else
                {
                    SetControl(mProviders, new Url(mSelectedTM));
                }
                // Called directly so that a controller is built for the preselected URL.
                OnSelectedIndexChanged(mProviders);
            }
            else
            {
                // Nothing to preselect, so the provider box is cleared.
                SetControl(mProviders, null);
            }
        }

        protected override void OnSelectedIndexChanged( Control c )
        {
            if ( c == mProviders )
            {
                // The old controller is disposed before it is replaced, including one passed to
                // the constructor.
                if (TranslationMemory != null)
                {
                    TranslationMemory.Dispose();
                    TranslationMemory = null;
                }
                IUrl url = this.GetControl(mProviders) as IUrl;

                // Builds single-entry lists pairing the URL with a read-only flag of false, as
                // Create expects parallel lists.
                List<IUrl> tmProviders = new List<IUrl>();
                tmProviders.Add(url);
                List<bool> readOnly = new List<bool>();
                readOnly.Add(false);
                // With no selection no controller is created, so OnUpdateUI disables OK.
                if (url == null)
                {
                    TranslationMemory = null;
                    return;
                }
                else
                {
                    TranslationMemory = TELTATRO.LingoTranslationMemoryInterfaceKit.LingoTranslationMemoryController.Create(tmProviders, readOnly);
                }
            }
            else
            {
                base.OnSelectedIndexChanged( c );
            }
        }

        protected override void OnUpdateUI( Control c )
        {
            // The Start Import button is usable only while a controller exists.
            EnableOkButton(TranslationMemory != null);
            base.OnUpdateUI( c );
        }

        protected override void OnValidateInput( CancelEventArgs e )
        {
            // A failed file check cancels validation and skips the base checks.
            if (!ValidateTMXFile(this.sync_attribute_TMXFile, "TMX File")) { e.Cancel = true; return; }

            base.OnValidateInput( e );
        }

        // Checks to make sure the tmxfile value is a valid file.
        private Boolean ValidateTMXFile( Control c, String pretty)
        {
            String value = base.GetControlString( c );

            PathValidator validator = new PathValidator( pretty, false );
            validator.CheckExistFile = true;
            // The message is built from the display name and the current path, for example "TMX
            // File: Valid project not found at C:\a.tmx."
            validator.Message = String.Format( "{0}: Valid project not found at {1}.", pretty, value);

            // On failure the error is shown against the control and false is returned to the
            // caller.
            if ( !validator.TryValidateWithUI( value) ) { ShowValidationError( c ); return false; }

            return true;
        }

        /// <summary>
        /// Reads the protected provider list from the registry, wraps each string as an Url with
        /// its display string, and replaces all items in the provider box.
        /// </summary>
        protected override void LoadSettings()
        {
            base.LoadSettings();

            StringList providers = Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TranslationMemoryProvidersKey);
            DialogItemList items = new DialogItemList();
            foreach (string urlString in providers)
            {
                Url url = new Url(urlString);
                DialogItem item = new DialogItem(url, TranslationMemoryController.DisplayString(url));
                items.Add( item );
            }

            ClearList(mProviders);
            AddList(mProviders, items, false);
        }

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
            this.label1 = new System.Windows.Forms.Label();
            this.sync_attribute_TMXFile = new System.Windows.Forms.ComboBox();
            this.mPickFile = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.mOK = new System.Windows.Forms.Button();
            this.mCancel = new System.Windows.Forms.Button();
            this.mProviders = new System.Windows.Forms.ComboBox();
            this.cbCheckInternalReps = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(52, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "TMX File:";
            // 
            // sync_attribute_TMXFile
            // 
            this.sync_attribute_TMXFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.sync_attribute_TMXFile.FormattingEnabled = true;
            this.sync_attribute_TMXFile.Location = new System.Drawing.Point(12, 25);
            this.sync_attribute_TMXFile.Name = "sync_attribute_TMXFile";
            this.sync_attribute_TMXFile.Size = new System.Drawing.Size(405, 21);
            this.sync_attribute_TMXFile.TabIndex = 1;
            this.sync_attribute_TMXFile.Tag = "props:saveItems";
            // 
            // mPickFile
            // 
            this.mPickFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mPickFile.Location = new System.Drawing.Point(423, 25);
            this.mPickFile.Name = "mPickFile";
            this.mPickFile.Size = new System.Drawing.Size(31, 21);
            this.mPickFile.TabIndex = 2;
            this.mPickFile.Text = "...";
            // 
            // cbCheckInternalReps
            // 
            this.cbCheckInternalReps.AutoSize = true;
            this.cbCheckInternalReps.Location = new System.Drawing.Point(12, 49);
            this.cbCheckInternalReps.Name = "cbCheckInternalReps";
            this.cbCheckInternalReps.Size = new System.Drawing.Size(191, 17);
            this.cbCheckInternalReps.TabIndex = 3;
            this.cbCheckInternalReps.Text = "Check TMX for repeated segments";
            this.cbCheckInternalReps.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 73);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(102, 13);
            this.label2.Text = "Translation Memory:";
            // 
            // mProviders
            // 
            this.mProviders.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.mProviders.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.mProviders.FormattingEnabled = true;
            this.mProviders.Location = new System.Drawing.Point(12, 89);
            this.mProviders.Name = "mProviders";
            this.mProviders.Size = new System.Drawing.Size(442, 21);
            this.mProviders.TabIndex = 4;
            // 
            // mOK
            // 
            this.mOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mOK.Location = new System.Drawing.Point(236, 147);
            this.mOK.Name = "mOK";
            this.mOK.Size = new System.Drawing.Size(106, 23);
            this.mOK.TabIndex = 5;
            this.mOK.Text = "Start Import";
            this.mOK.UseVisualStyleBackColor = true;
            // 
            // mCancel
            // 
            this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mCancel.Location = new System.Drawing.Point(348, 147);
            this.mCancel.Name = "mCancel";
            this.mCancel.Size = new System.Drawing.Size(106, 23);
            this.mCancel.TabIndex = 6;
            this.mCancel.Text = "Cancel";
            this.mCancel.UseVisualStyleBackColor = true;
            // 
            // TMXImportDialog
            // 
            this.AcceptButton = this.mOK;
            this.CancelButton = this.mCancel;
            this.ClientSize = new System.Drawing.Size(466, 182);
            this.Controls.Add(this.cbCheckInternalReps);
            this.Controls.Add(this.mProviders);
            this.Controls.Add(this.mCancel);
            this.Controls.Add(this.mOK);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.mPickFile);
            this.Controls.Add(this.sync_attribute_TMXFile);
            this.Controls.Add(this.label1);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(482, 220);
            this.Name = "TMXImportDialog";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Import TMX File";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
