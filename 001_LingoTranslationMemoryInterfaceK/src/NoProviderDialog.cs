/*
 * Offers three ways to set up a translation memory when none is configured: pick an existing one,
 * install a server database, or create a local one. Picking runs CurrentProviderDialog and stores
 * the chosen controller's server name in the protected registry key. The two install buttons run
 * router commands instead. Closing with OK and enabling the OK button both rest on that registry
 * key holding a nonempty string.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
    public class NoProviderDialog : Dialog
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button mCancel;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button mInstall;
        private System.Windows.Forms.Button mSelect;
        private System.Windows.Forms.Button mInstallLocal;

        public NoProviderDialog()
        {
            InitializeComponent();

            HelpSystemCSHID = "Translation_Memory_Dialog";
            if ( TELTATRO.AppKit.Application.Shared != null && TELTATRO.AppKit.Application.Shared.Icon != null )
            {
                Icon = TELTATRO.AppKit.Application.Shared.Icon;
            }
        }

        /// <summary>
        /// Reads the protected key with a null default and is true for any nonempty value,
        /// including the literal "none" that WriteConnectionToRegistry stores for a null
        /// controller.
        /// </summary>
        protected bool HasConnectionString()
        {
            string sqlconnect = Registry.SharedTorbeTra.GetProtectedString(GlobalVariables.TranslationMemoryConnectionKey, null);
            return !string.IsNullOrEmpty(sqlconnect);
        }

        /// <summary>
        /// A null controller stores "none", which still counts as a connection for
        /// HasConnectionString, so the dialog can then close with OK.
        /// </summary>
        protected void WriteConnectionToRegistry(ITranslationMemoryController tmc)
        {
            if (tmc != null)
            {
                Registry.SharedTorbeTra.SetProtected(GlobalVariables.TranslationMemoryConnectionKey, tmc.ServerName);
            }
            else
            {
                Registry.SharedTorbeTra.SetProtected(GlobalVariables.TranslationMemoryConnectionKey, "none");
            }
        }

        protected override void OnAcceptInput(EventArgs e)
        {
            base.OnAcceptInput(e);
        }

        protected override Boolean OnControlClicked(Control c)
        {
            if (c == mSelect)
            {
                using (CurrentProviderDialog dlg = new CurrentProviderDialog(false))
                {
                    // Returning true marks the click as handled but leaves the dialog open and the
                    // registry unchanged.
                    if (!dlg.RunConnectionDialog())
                        return true;	// if user cancels dlg, we break
                    WriteConnectionToRegistry(dlg.TranslationMemory);
                }
                // Closes only if the selection left a connection string behind; otherwise the
                // dialog stays up for another choice.
                if (this.HasConnectionString())
                    CloseDialog(DialogResult.OK);
                return true;
            }
            if (c == mInstall)
            {
                CommandRouter.TryInvoke(this, this, new TELTATRO.LingoMdiEditorApi.ToolsInstallServerTranslationMemoryCommand());
                if (this.HasConnectionString())
                    CloseDialog(DialogResult.OK);
                return true;
            }
            if (c == this.mInstallLocal)
            {
                CommandRouter.TryInvoke(this, this, new TELTATRO.LingoMdiEditorApi.ToolsCreateLocalTranslationMemoryCommand());
                // Unlike the server install, this closes with OK without rechecking the registry.
                CloseDialog(DialogResult.OK);
                return true;
            }
            return base.OnControlClicked(c);
        }

        protected override void OnDialogInit(EventArgs e)
        {
            base.OnDialogInit(e);
        }

        protected override void OnDialogVisible(EventArgs e)
        {
            base.OnDialogVisible(e);
        }

        protected override void OnSelectedIndexChanged(Control c)
        {
            base.OnSelectedIndexChanged(c);
        }

        protected override void OnUpdateUI(Control c)
        {
            // Recomputed on every UI update, so OK follows whatever the commands above wrote to
            // the registry.
            EnableOkButton(this.HasConnectionString());
            base.OnUpdateUI(c);
        }

        protected override void OnValidateInput(CancelEventArgs e)
        {
            base.OnValidateInput(e);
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
            this.mCancel = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.mInstall = new System.Windows.Forms.Button();
            this.mSelect = new System.Windows.Forms.Button();
            this.mInstallLocal = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // mCancel
            // 
            this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mCancel.Location = new System.Drawing.Point(339, 155);
            this.mCancel.Name = "mCancel";
            this.mCancel.Size = new System.Drawing.Size(75, 23);
            this.mCancel.TabIndex = 1;
            this.mCancel.Text = "Cancel";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(221, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "You have not selected a Translation Memory.";
            // 
            // mInstall
            // 
            this.mInstall.Location = new System.Drawing.Point(68, 88);
            this.mInstall.Name = "mInstall";
            this.mInstall.Size = new System.Drawing.Size(288, 23);
            this.mInstall.TabIndex = 2;
            this.mInstall.Text = "Install New Server-Based Lingo Database...";
            this.mInstall.UseVisualStyleBackColor = true;
            // 
            // mSelect
            // 
            this.mSelect.Location = new System.Drawing.Point(68, 59);
            this.mSelect.Name = "mSelect";
            this.mSelect.Size = new System.Drawing.Size(288, 23);
            this.mSelect.TabIndex = 7;
            this.mSelect.Text = "Select Existing Translation Memory Database...";
            this.mSelect.UseVisualStyleBackColor = true;
            // 
            // mInstallLocal
            // 
            this.mInstallLocal.Location = new System.Drawing.Point(68, 117);
            this.mInstallLocal.Name = "mInstallLocal";
            this.mInstallLocal.Size = new System.Drawing.Size(288, 23);
            this.mInstallLocal.TabIndex = 8;
            this.mInstallLocal.Text = "Install New Local Lingo Database...";
            this.mInstallLocal.UseVisualStyleBackColor = true;
            // 
            // NoProviderDialog
            // 
            this.CancelButton = this.mCancel;
            this.ClientSize = new System.Drawing.Size(426, 190);
            this.Controls.Add(this.mInstallLocal);
            this.Controls.Add(this.mSelect);
            this.Controls.Add(this.mInstall);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.mCancel);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(442, 228);
            this.Name = "NoProviderDialog";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Translation Memory";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
