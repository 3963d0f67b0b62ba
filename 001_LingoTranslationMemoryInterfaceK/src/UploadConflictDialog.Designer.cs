namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	partial class UploadConflictDialog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mCancel = new System.Windows.Forms.Button();
			this.mLocalTranslation = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.mSource = new System.Windows.Forms.TextBox();
			this.mRemoteTranslation = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.mApplyToAll = new System.Windows.Forms.CheckBox();
			this.mUseLocal = new System.Windows.Forms.RadioButton();
			this.mUseTranslationMemory = new System.Windows.Forms.RadioButton();
			this.mOK = new System.Windows.Forms.Button();
			this.mChangeNothing = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// 
			// mCancel
			// 
			this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancel.Location = new System.Drawing.Point(339, 395);
			this.mCancel.Name = "mCancel";
			this.mCancel.Size = new System.Drawing.Size(75, 23);
			this.mCancel.TabIndex = 11;
			this.mCancel.Text = "Cancel";
			// 
			// mLocalTranslation
			// 
			this.mLocalTranslation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mLocalTranslation.Location = new System.Drawing.Point(12, 121);
			this.mLocalTranslation.Multiline = true;
			this.mLocalTranslation.Name = "mLocalTranslation";
			this.mLocalTranslation.Size = new System.Drawing.Size(402, 70);
			this.mLocalTranslation.TabIndex = 3;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 102);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(87, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "Your Translation:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 9);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(89, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "Source Segment:";
			// 
			// mSource
			// 
			this.mSource.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mSource.Location = new System.Drawing.Point(12, 27);
			this.mSource.Multiline = true;
			this.mSource.Name = "mSource";
			this.mSource.ReadOnly = true;
			this.mSource.Size = new System.Drawing.Size(402, 70);
			this.mSource.TabIndex = 1;
			// 
			// mRemoteTranslation
			// 
			this.mRemoteTranslation.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mRemoteTranslation.Location = new System.Drawing.Point(12, 217);
			this.mRemoteTranslation.Multiline = true;
			this.mRemoteTranslation.Name = "mRemoteTranslation";
			this.mRemoteTranslation.ReadOnly = true;
			this.mRemoteTranslation.Size = new System.Drawing.Size(402, 65);
			this.mRemoteTranslation.TabIndex = 5;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 199);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(140, 13);
			this.label3.TabIndex = 4;
			this.label3.Text = "Translation Memory Version:";
			// 
			// mApplyToAll
			// 
			this.mApplyToAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mApplyToAll.AutoSize = true;
			this.mApplyToAll.Location = new System.Drawing.Point(12, 401);
			this.mApplyToAll.Name = "mApplyToAll";
			this.mApplyToAll.Size = new System.Drawing.Size(119, 17);
			this.mApplyToAll.TabIndex = 9;
			this.mApplyToAll.Text = "Apply to all conflicts";
			this.mApplyToAll.UseVisualStyleBackColor = true;
			// 
			// mUseLocal
			// 
			this.mUseLocal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mUseLocal.AutoSize = true;
			this.mUseLocal.Location = new System.Drawing.Point(12, 330);
			this.mUseLocal.Name = "mUseLocal";
			this.mUseLocal.Size = new System.Drawing.Size(278, 17);
			this.mUseLocal.TabIndex = 7;
			this.mUseLocal.TabStop = true;
			this.mUseLocal.Text = "Use your translation and overwrite translation memory.";
			this.mUseLocal.UseVisualStyleBackColor = true;
			// 
			// mUseTranslationMemory
			// 
			this.mUseTranslationMemory.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mUseTranslationMemory.AutoSize = true;
			this.mUseTranslationMemory.Location = new System.Drawing.Point(12, 353);
			this.mUseTranslationMemory.Name = "mUseTranslationMemory";
			this.mUseTranslationMemory.Size = new System.Drawing.Size(271, 17);
			this.mUseTranslationMemory.TabIndex = 8;
			this.mUseTranslationMemory.TabStop = true;
			this.mUseTranslationMemory.Text = "Use translation from TM (instead of local translation).";
			this.mUseTranslationMemory.UseVisualStyleBackColor = true;
			// 
			// mOK
			// 
			this.mOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mOK.Location = new System.Drawing.Point(258, 395);
			this.mOK.Name = "mOK";
			this.mOK.Size = new System.Drawing.Size(75, 23);
			this.mOK.TabIndex = 10;
			this.mOK.Text = "OK";
			// 
			// mChangeNothing
			// 
			this.mChangeNothing.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mChangeNothing.AutoSize = true;
			this.mChangeNothing.Location = new System.Drawing.Point(12, 307);
			this.mChangeNothing.Name = "mChangeNothing";
			this.mChangeNothing.Size = new System.Drawing.Size(294, 17);
			this.mChangeNothing.TabIndex = 6;
			this.mChangeNothing.TabStop = true;
			this.mChangeNothing.Text = "Change nothing (leave this translation and TM the same).";
			this.mChangeNothing.UseVisualStyleBackColor = true;
			// 
			// UploadConflictDialog
			// 
			this.AcceptButton = this.mOK;
			this.CancelButton = this.mCancel;
			this.ClientSize = new System.Drawing.Size(426, 430);
			this.Controls.Add(this.mChangeNothing);
			this.Controls.Add(this.mOK);
			this.Controls.Add(this.mUseTranslationMemory);
			this.Controls.Add(this.mUseLocal);
			this.Controls.Add(this.mApplyToAll);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.mRemoteTranslation);
			this.Controls.Add(this.mSource);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.mLocalTranslation);
			this.Controls.Add(this.mCancel);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(326, 466);
			this.Name = "UploadConflictDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Conflict with Translation Memory";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		private System.Windows.Forms.Button mCancel;
		private System.Windows.Forms.TextBox mLocalTranslation;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox mSource;
		private System.Windows.Forms.TextBox mRemoteTranslation;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.CheckBox mApplyToAll;
		private System.Windows.Forms.RadioButton mUseLocal;
		private System.Windows.Forms.RadioButton mUseTranslationMemory;
		private System.Windows.Forms.Button mOK;
		private System.Windows.Forms.RadioButton mChangeNothing;
	}
}
