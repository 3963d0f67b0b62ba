#region Using Directives

using System.Drawing;
using System.Windows.Forms;

using TELTATRO.AppKit;

#endregion

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public partial class ConfirmUploadDialog : Dialog
	{
		#region Component Designer generated code
		private System.ComponentModel.IContainer components = null;
		private Button mOK;
		private Button mCancel;
		private CheckBox mSuppressDialog;
		private Label mText;
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			//--------------------------------------------------------------------------------
			// Create the Controls
			//--------------------------------------------------------------------------------
			mOK = new System.Windows.Forms.Button();
			mCancel = new System.Windows.Forms.Button();
			mSuppressDialog = new System.Windows.Forms.CheckBox();
			mText = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//--------------------------------------------------------------------------------
			// Configure mOK
			//--------------------------------------------------------------------------------
			mOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			mOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			mOK.Location = new System.Drawing.Point( 295, 68 );
			mOK.Margin = new System.Windows.Forms.Padding( 3, 3, 3, 1 );
			mOK.Name = "mOK";
			mOK.Size = new System.Drawing.Size( 79, 23 );
			mOK.TabIndex = 2;
			mOK.Text = "OK";
			//--------------------------------------------------------------------------------
			// Configure mCancel
			//--------------------------------------------------------------------------------
			mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			mCancel.Location = new System.Drawing.Point( 380, 68 );
			mCancel.Margin = new System.Windows.Forms.Padding( 3, 3, 3, 1 );
			mCancel.Name = "mCancel";
			mCancel.Size = new System.Drawing.Size( 79, 23 );
			mCancel.TabIndex = 3;
			mCancel.Text = "Cancel";
			//--------------------------------------------------------------------------------
			// Configure mSuppressDialog
			//--------------------------------------------------------------------------------
			mSuppressDialog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			mSuppressDialog.AutoSize = true;
			mSuppressDialog.Location = new System.Drawing.Point( 12, 72 );
			mSuppressDialog.Name = "mSuppressDialog";
			mSuppressDialog.Size = new System.Drawing.Size( 191, 17 );
			mSuppressDialog.TabIndex = 1;
			mSuppressDialog.Text = "Always commit and don\'t ask again";
			mSuppressDialog.UseVisualStyleBackColor = true;
			//--------------------------------------------------------------------------------
			// Configure mText
			//--------------------------------------------------------------------------------
			mText.AutoSize = true;
			mText.Location = new System.Drawing.Point( 13, 13 );
			mText.Name = "mText";
			mText.Size = new System.Drawing.Size( 371, 13 );
			mText.TabIndex = 4;
			mText.Text = "Are you sure you want to commit these translations to the translation memory?";
			//--------------------------------------------------------------------------------
			// Configure ConfirmUploadDialog
			//--------------------------------------------------------------------------------
			this.AcceptButton = mOK;
			this.CancelButton = mCancel;
			this.ClientSize = new System.Drawing.Size( 472, 101 );
			this.Controls.Add( this.mText );
			this.Controls.Add( this.mSuppressDialog );
			this.Controls.Add( this.mCancel );
			this.Controls.Add( this.mOK );
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size( 410, 105 );
			this.Name = "ConfirmUploadDialog";
			this.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Confirm Upload";
			
			//--------------------------------------------------------------------------------
			// Perform Layout
			//--------------------------------------------------------------------------------
			this.ResumeLayout( false );
			this.PerformLayout();
		}
		#endregion Component Designer generated code
	}
}
