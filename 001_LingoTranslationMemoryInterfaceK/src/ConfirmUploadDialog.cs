/*
 * Asks for confirmation before translations are committed to the translation memory. It has OK and
 * Cancel buttons and a check box whose state is exposed through ShouldSuppress. The constructor
 * builds the controls from the designer half of the partial class, marks the check box for value
 * saving and takes the shared application icon when one exists. The remaining overrides only defer
 * to the Dialog base.
 */
namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using TELTATRO.AppKit;
	
	public partial class ConfirmUploadDialog : Dialog
	{
		#region Constructors
		//===============================================================
		// Constructor
		public ConfirmUploadDialog()
		{
			InitializeComponent();
			// Must run after InitializeComponent, because mSuppressDialog is null until the
			// designer code creates it; the savevalue property hands the check box's value to the
			// Dialog base.
			SetControlProperty(mSuppressDialog, ControlProperties.savevalue, true);
			// Both null checks guard the property chain; if either is null the form keeps its
			// default icon.
			if(TELTATRO.AppKit.Application.Shared != null && TELTATRO.AppKit.Application.Shared.Icon != null)
			{
				Icon = TELTATRO.AppKit.Application.Shared.Icon;
			}
		}
		#endregion Constructors
		#region Properties
		/// <summary>
		/// ShouldSuppress
		/// </summary>
		public bool ShouldSuppress
		{
			get
			{
				// There is no backing field: the value is read straight from the check box, so
				// callers read it while the dialog's controls still exist.
				return mSuppressDialog.Checked;
			}
			set
			{
				mSuppressDialog.Checked = value;
			}
		}
		#endregion Properties
		#region Methods
		#region UI Event Handlers
		//===============================================================
		// OnDialogInit
		protected override void OnDialogInit(EventArgs e)
		{
			base.OnDialogInit(e);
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
			return base.OnControlClicked(c);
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
			// components stays null unless the designer added container-owned components, and it
			// is disposed only on the explicit Dispose path.
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion Methods
	}
}
