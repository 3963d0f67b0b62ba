// A stand-in for the maker's kit TELTATRO.AppKit: a check box that checks or unchecks every item of a checked list,
// and shows whether all, some or none of them are checked.
using System;
using System.Windows.Forms;

namespace TELTATRO.AppKit {
	public class SelectAllCheckBox : CheckBox {
		CheckedListBox mCheckList;

		/// <summary>While above 0, the list is being changed by code: the box neither follows nor changes it.</summary>
		public int InUpdate { get; set; }

		public CheckedListBox CheckList {
			get { return mCheckList; }
			set {
				if (mCheckList != null)
					mCheckList.ItemCheck -= ListItemCheck;
				mCheckList = value;
				if (mCheckList != null)
					mCheckList.ItemCheck += ListItemCheck;
			}
		}

		protected override void OnCheckedChanged(EventArgs e) {
			if (InUpdate == 0 && mCheckList != null && CheckState != CheckState.Indeterminate) {
				InUpdate++;
				try {
					for (int i = 0; i < mCheckList.Items.Count; i++)
						mCheckList.SetItemChecked(i, Checked);
				} finally {
					InUpdate--;
				}
			}
			base.OnCheckedChanged(e);
		}

		void ListItemCheck(object sender, ItemCheckEventArgs e) {
			if (InUpdate > 0)
				return;
			int count = mCheckList.CheckedItems.Count + (e.NewValue == CheckState.Checked ? 1 : 0) - (e.CurrentValue == CheckState.Checked ? 1 : 0);
			InUpdate++;
			try {
				CheckState = count == 0 ? CheckState.Unchecked : count == mCheckList.Items.Count ? CheckState.Checked : CheckState.Indeterminate;
			} finally {
				InUpdate--;
			}
		}
	}
}
