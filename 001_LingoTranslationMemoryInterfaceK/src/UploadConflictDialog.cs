/*
 * Shows a conflict between a local translation and the translation memory's version of the same
 * source segment, and exposes the designer's text boxes, radio buttons and checkbox as properties
 * for the caller to fill before showing and read back afterwards. The three radio buttons map onto
 * one OverwriteMode value, and the two bool overwrite properties are views of single buttons
 * within that group.
 */
using System;
using System.Windows.Forms;
using System.Linq;

using TELTATRO.AppKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// Call into the upload conflict dialog here
	/// </summary>
	public partial class UploadConflictDialog : TELTATRO.AppKit.Dialog
	{
		public bool ApplyToAll
		{
			get { return mApplyToAll.Checked; }
			set { mApplyToAll.Checked = value; }
		}
		public string LocalTranslation 
		{
			get { return GetControlString(mLocalTranslation); }
			set { SetControl(mLocalTranslation, value); }
		}
		/// <summary>
		/// True when the memory's version should replace the local text. Setting false only
		/// unchecks that radio button and selects no other.
		/// </summary>
		public bool OverwriteLocalTranslation
		{
			get { return mUseTranslationMemory.Checked; }
			set { mUseTranslationMemory.Checked = value; }
		}
		public TELTATRO.AppKit.OverwriteMode OverwriteMode
		{
			get 
			{
				// Checked in this order, so if no radio button is checked the result falls back to
				// ChangeNothing.
				if (mUseTranslationMemory.Checked)
					return OverwriteMode.WithTranslationMemory;
				else if (mUseLocal.Checked)
					return OverwriteMode.WithLocal;
				else
					return OverwriteMode.ChangeNothing;
			}
			set
			{
				// A value outside these three cases leaves the current selection unchanged.
				switch(value)
				{
					case OverwriteMode.WithLocal:
						mUseLocal.Checked = true;
						break;
					case OverwriteMode.WithTranslationMemory:
						mUseTranslationMemory.Checked = true;
						break;
					case OverwriteMode.ChangeNothing:
						mChangeNothing.Checked = true;
						break;
				}
			}
		}
		/// <summary>
		/// True when the local text should replace the memory's entry.
		/// </summary>
		public bool OverwriteTranslationMemory
		{
			get { return mUseLocal.Checked; }
			set { mUseLocal.Checked = value; }
		}
		public string RemoteTranslation
		{
			get { return GetControlString(mRemoteTranslation); }
			set { SetControl(mRemoteTranslation, value); }
		}
		
		public string Source 
		{
			get { return GetControlString(mSource); }
			set { SetControl(mSource, value); }
		}
		
		public UploadConflictDialog() : base()
		{
			InitializeComponent();
			HelpSystemCSHID = "Conflict_with_Translation_Memory_Dialog";
			
			// Starts every dialog on the option that writes nothing.
			OverwriteMode = TELTATRO.AppKit.OverwriteMode.ChangeNothing;
			
			SetControlProperty(mUseLocal, TELTATRO.AppKit.ControlProperties.savevalue, true);
			SetControlProperty(mUseTranslationMemory, TELTATRO.AppKit.ControlProperties.savevalue, true);
			SetControlProperty(mChangeNothing, TELTATRO.AppKit.ControlProperties.savevalue, true);
			SetControlProperty(mApplyToAll, TELTATRO.AppKit.ControlProperties.savevalue, true);

			if (TELTATRO.AppKit.Application.Shared != null && TELTATRO.AppKit.Application.Shared.Icon != null)
				this.Icon = TELTATRO.AppKit.Application.Shared.Icon;
		}

		protected override void OnAcceptInput(EventArgs e)
		{
			base.OnAcceptInput(e);
		}

		protected override bool OnControlClicked(Control c)
		{
			return base.OnControlClicked(c);
		}

		protected override void OnDialogInit(EventArgs e)
		{
			base.OnDialogInit(e);
		}

		protected override void OnDialogVisible(EventArgs e)
		{
			base.OnDialogVisible(e);
			
			// Puts focus in the local translation box, the only one of the three text boxes that
			// is not read-only.
			mLocalTranslation.Select();
		}

		protected override void OnSelectedIndexChanged(Control c)
		{
			base.OnSelectedIndexChanged(c);
		}
	}
}
