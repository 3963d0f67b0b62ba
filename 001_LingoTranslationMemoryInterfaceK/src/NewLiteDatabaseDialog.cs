/*
 * Lets the user either create a new translation memory database from a name and a folder, or
 * register an existing .db file, depending on IsAdd. IsAdd is read by OnDialogInit,
 * OnValidateInput and the browse handler, so it must be set before the dialog initialises.
 * OnDialogInit adapts the layout to the mode. The browse button fills the location box.
 * OnValidateInput then checks the result against mCurTMs and the file system before the dialog may
 * close.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.Net3CoreKit;
using TELTATRO.SqlKit;



namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
    /// <summary>
    /// Create a new translation memory database or add an existing one
    /// </summary>
    public class NewLiteDatabaseDialog : TELTATRO.AppKit.Dialog
    {
        #region Fields 

        // string list of the TMs that are currently managed by the master controller:
        private StringList                      mCurTMs;

        // database file extension:
        private string                          mDatabaseExtension;

        #endregion
 

        #region Properties

        public string DatabaseExtension
        {
            get { return this.mDatabaseExtension; }
            set { this.mDatabaseExtension = value; }
        }


        /// <summary>
        /// In add mode the location box holds the full path of the chosen file. In new mode the
        /// path is built as location + name + ".db" with no separator added. For example, "C:\TM\"
        /// and "LingoLocal" give "C:\TM\LingoLocal.db", so the location must already end with a
        /// backslash.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                string name = this.IsAdd ? this.mLocation.Text : this.mName.Text;
                if (!IsAdd)
                    name = this.mLocation.Text + this.mName.Text + ".db";
                return name;
            }

            // The setter is not the mirror of the getter in new mode. It writes only the bare
            // name, while the getter returns the full path.
            set { if (this.IsAdd) this.mLocation.Text = value; else this.mName.Text = value; }
        }

        public string DatabaseLocation
        {
            get
            {
                // An empty location box is filled with the controller's TMLocation as a side
                // effect of reading. Later reads then return that folder.
                if (this.mLocation.Text == "")
                    this.mLocation.Text = LingoTranslationMemoryController.TMLocation.ToFileSystemPath();
                return this.mLocation.Text;
            }
            set { this.mLocation.Text = value; }
        }

        /// <summary>
        /// Defaults to false, so a dialog is in new-database mode unless the caller sets this.
        /// </summary>
        public bool IsAdd { get; set; }

        #endregion


        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        public NewLiteDatabaseDialog(StringList curTMs)
        {
            this.InitializeComponent();
            this.mCurTMs = curTMs;
            // IsAdd is still false at this point, so the default name goes into the name box
            // rather than the location box.
            this.DatabaseName = "LingoLocal";
        }


        /// <summary>
        /// OnDialogInit
        /// </summary>
        protected override void OnDialogInit(EventArgs e)
        {
            base.OnDialogInit(e);
            if (!this.IsAdd)
            {
                int i = 1;
                string dbname = this.mName.Text;
                // The location must be set before the loop because the DatabaseName getter
                // includes it in the path it compares.
                this.DatabaseLocation = LingoTranslationMemoryController.TMLocation.ToFileSystemPath();
                // Appends a counter until the full path is not in mCurTMs, ignoring case. For
                // example, if "...\LingoLocal.db" is taken, "LingoLocal1" is tried, then
                // "LingoLocal2", and so on.
                while (this.mCurTMs.ContainsNoCase(new Url(this.DatabaseName).ToString()))
                    this.DatabaseName = dbname + i++;
            }
            else
            {
                // Add mode has no name field. The name row is hidden and the height reduced by 40
                // pixels. MaximumSize is lowered first so the smaller height is not above the new
                // cap.
                this.DatabaseName = "";
                this.mNameLabel.Visible = false;
                this.mName.Visible = false;

                this.MaximumSize = new Size(this.Width, this.Height - 40);
                this.Height -= 40;

                this.mLabel.Text = "Select existing translation memory:";
            }
        }


        /// <summary>
        /// Called when the dialog is visible
        /// </summary>
        protected override void OnDialogVisible(EventArgs e)
        {
            base.OnDialogVisible(e);

            this.mName.Select();
        }


        /// <summary>
        /// OnValidateInput
        /// </summary>
        protected override void OnValidateInput(System.ComponentModel.CancelEventArgs e)
        {
            // Add mode with a path. It rejects a full path already listed in mCurTMs, a missing
            // file, or a file that a connection attempt cannot open. Each failure reports, cancels
            // and returns, so only the first problem is shown.
            if (this.IsAdd && this.mLocation.Text != "")
            {
                if (this.mCurTMs.ContainsNoCase(new Url(this.DatabaseName).ToString()))
                {
                    UA.ReportException("A database with that name already exists");
                    e.Cancel = true;
                    return;
                }
                else
                {
                    if (new Url(this.DatabaseName).DoesFileExist())
                    {
                        LingoTranslationMemoryConnectionLite conn =
                                new LingoTranslationMemoryConnectionLite(new Url(this.DatabaseName), true);
                        if (!conn.TryConnect(this.ExecContext))
                        {
                            UA.ReportException("Lingo cannot open TM file '" + this.DatabaseName + "'");
                            e.Cancel = true;
                            return;
                        }
                    }
                    else
                    {
                        UA.ReportException("File does not exist");
                        e.Cancel = true;
                        return;
                    }
                }
            }
            else if (this.IsAdd)
            {
                UA.ReportException("No TM specified");
                e.Cancel = true;
                return;
            }

            // New mode checks, in this order: a valid file name, no existing file at the combined
            // path, no listed TM with the same file name, and an existing target folder.
            if (!this.IsAdd)
            {
                FileNameValidator validator = new FileNameValidator("Filename", false);
                if (!validator.TryValidate(this.mName.Text))
                {
                    UA.ReportException("Invalide database name. Please choose another filename.");
                    e.Cancel = true;
                    return;
                }
                if (FileSystem.Shared.DoesFileExist(new Url(DatabaseName)))
                {
                    UA.ReportException("The file '" + DatabaseName + "' already exists");
                    e.Cancel = true;
                    return;
                }
                if (this.mCurTMs.ContainsNoCase(new Url(DatabaseName).GetFileName()))
                {
                    UA.ReportException("A database with that name already exists. Please choose another filename.");
                    e.Cancel = true;
                    return;
                }
                if (!new Url(this.DatabaseLocation).DoesDirectoryExist())
                {
                    UA.ReportException("TM location does not exist");
                    e.Cancel = true;
                    return;
                }
            }

            // Reached only when no check cancelled; every failing branch returns before this call.
            base.OnValidateInput(e);
        }


        /// <summary>
        /// Serves both modes. Add mode picks a .db file into the location box; new mode picks a
        /// folder.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            if (this.IsAdd)
            {
                using (System.Windows.Forms.OpenFileDialog fd = new OpenFileDialog())
                {
                    fd.Filter = "Lingo TM database files (*.db)|*.db";
                    if (fd.ShowDialog() == DialogResult.OK)
                    {
                        if (!FileSystem.Shared.DoesFileExist(new Url(fd.FileName)))
                        {
                            UA.ReportException("The file '" + fd.FileName + "' does not exist");
                            // OK stays disabled after a bad pick until a later pick in this
                            // handler succeeds.
                            this.mOK.Enabled = false;
                        }
                        else
                        {
                            this.DatabaseName = fd.FileName;
                            // This compares only the file name against mCurTMs, whereas
                            // OnValidateInput compares the full path.
                            if (this.mCurTMs.ContainsNoCase(new Url(this.DatabaseName).GetFileName()))
                            {
                                UA.ReportException("A TM database with that name already exists. Please rename the file");
                                this.mOK.Enabled = false;
                            }
                            else
                                this.mOK.Enabled = true;
                        }
                    }
                }
            }
            else
            {
                using (System.Windows.Forms.FolderBrowserDialog fd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fd.SelectedPath = this.DatabaseLocation;
                    if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The trailing backslash is needed because DatabaseName joins location and
                        // name directly.
                        this.DatabaseLocation = fd.SelectedPath + "\\";
                    }
                }
            }
        }


        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in InitializeComponent, so this branch only runs if
            // something else sets it.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mOK = new System.Windows.Forms.Button();
            this.mCancel = new System.Windows.Forms.Button();
            this.mLabel = new System.Windows.Forms.Label();
            this.mLocation = new System.Windows.Forms.TextBox();
            this.btnBrowseFolder = new System.Windows.Forms.Button();
            this.mName = new System.Windows.Forms.TextBox();
            this.mNameLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mOK
            // 
            this.mOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mOK.Location = new System.Drawing.Point(228, 99);
            this.mOK.Name = "mOK";
            this.mOK.Size = new System.Drawing.Size(90, 23);
            this.mOK.TabIndex = 100;
            this.mOK.Text = "OK";
            // 
            // mCancel
            // 
            this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mCancel.Location = new System.Drawing.Point(324, 99);
            this.mCancel.Name = "mCancel";
            this.mCancel.Size = new System.Drawing.Size(90, 23);
            this.mCancel.TabIndex = 101;
            this.mCancel.Text = "Cancel";
            // 
            // mLabel
            // 
            this.mLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mLabel.AutoSize = true;
            this.mLabel.Location = new System.Drawing.Point(12, 51);
            this.mLabel.Name = "mLabel";
            this.mLabel.Size = new System.Drawing.Size(141, 13);
            this.mLabel.TabIndex = 0;
            this.mLabel.Text = "Translation memory location:";
            // 
            // mLocation
            // 
            this.mLocation.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mLocation.Location = new System.Drawing.Point(12, 67);
            this.mLocation.Name = "mLocation";
            this.mLocation.Size = new System.Drawing.Size(306, 20);
            this.mLocation.TabIndex = 2;
            // 
            // btnBrowseFolder
            // 
            this.btnBrowseFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnBrowseFolder.Location = new System.Drawing.Point(324, 64);
            this.btnBrowseFolder.Name = "btnBrowseFolder";
            this.btnBrowseFolder.Size = new System.Drawing.Size(90, 23);
            this.btnBrowseFolder.TabIndex = 3;
            this.btnBrowseFolder.Text = "Browse...";
            this.btnBrowseFolder.UseVisualStyleBackColor = true;
            this.btnBrowseFolder.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // mName
            // 
            this.mName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mName.Location = new System.Drawing.Point(12, 25);
            this.mName.Name = "mName";
            this.mName.Size = new System.Drawing.Size(402, 20);
            this.mName.TabIndex = 1;
            // 
            // mNameLabel
            // 
            this.mNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mNameLabel.AutoSize = true;
            this.mNameLabel.Location = new System.Drawing.Point(9, 9);
            this.mNameLabel.Name = "mNameLabel";
            this.mNameLabel.Size = new System.Drawing.Size(130, 13);
            this.mNameLabel.TabIndex = 103;
            this.mNameLabel.Text = "Translation memory name:";
            // 
            // NewLiteDatabaseDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(426, 132);
            this.Controls.Add(this.mName);
            this.Controls.Add(this.mNameLabel);
            this.Controls.Add(this.btnBrowseFolder);
            this.Controls.Add(this.mLocation);
            this.Controls.Add(this.mLabel);
            this.Controls.Add(this.mCancel);
            this.Controls.Add(this.mOK);
            this.MaximumSize = new System.Drawing.Size(442, 170);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(442, 170);
            this.Name = "NewLiteDatabaseDialog";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "New Database";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Unlike mCancel, OK has no DialogResult set here. In add mode the browse handler enables
        /// and disables it.
        /// </summary>
        private System.Windows.Forms.Button mOK;
        private System.Windows.Forms.Button mCancel;
        private System.Windows.Forms.Label mLabel;
        private System.Windows.Forms.TextBox mLocation;
        private System.Windows.Forms.Button btnBrowseFolder;
        private System.Windows.Forms.TextBox mName;
        private System.Windows.Forms.Label mNameLabel;

        #endregion
    }
} // End of namespace
