#region Using Directives

using System.Drawing;
using System.Windows.Forms;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

#endregion

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public partial class TMCleanupDialog : Dialog
	{
		private System.ComponentModel.IContainer components = null;
		private ProgressBar mProgressBar;
		private Label mStatus;
		
		#region Windows Form Designer generated code
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			// DO NOT EDIT This function will automatically be updated by the form engine.
			//        Editing this function can cause your designer to fail to open your form!
			
			//--------------------------------------------------------------------------------
			// Create the Context
			//--------------------------------------------------------------------------------
			Registry rootRegistry = new Registry();
			Registry sharedRegistry = new Registry();
			
			//--------------------------------------------------------------------------------
			// Create the Controls
			//--------------------------------------------------------------------------------
			mProgressBar = new System.Windows.Forms.ProgressBar();
			mStatus = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//--------------------------------------------------------------------------------
			// Configure mProgressBar
			//--------------------------------------------------------------------------------
			mProgressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			mProgressBar.Location = new System.Drawing.Point( 178, 13 );
			mProgressBar.Name = "mProgressBar";
			mProgressBar.Size = new System.Drawing.Size( 236, 10 );
			mProgressBar.Style = ProgressBarStyle.Marquee;
			mProgressBar.TabIndex = 1;
			//--------------------------------------------------------------------------------
			// Configure mStatus
			//--------------------------------------------------------------------------------
			mStatus.AutoEllipsis = true;
			mStatus.Location = new System.Drawing.Point( 12, 12 );
			mStatus.Name = "mStatus";
			mStatus.Size = new System.Drawing.Size( 160, 24 );
			mStatus.TabIndex = 0;
			mStatus.Text = "Initializing...";
			//--------------------------------------------------------------------------------
			// Configure TMCleanupDialog
			//--------------------------------------------------------------------------------
			this.ClientSize = new System.Drawing.Size( 426, 47 );
			this.Controls.Add( mStatus );
			this.Controls.Add( mProgressBar );
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size( 426, 50 );
			this.Name = "TMCleanupDialog";
			Registry = rootRegistry;
			SharedRegistry = sharedRegistry;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Processing...";
			
			//--------------------------------------------------------------------------------
			// Perform Layout
			//--------------------------------------------------------------------------------
			this.ResumeLayout( false );
		}
		#endregion
	}
}
