// A stand-in for the maker's kit TELTATRO.AppKit: the entries of a screen's lists (a value shown as a text) and the
// properties a screen gives its controls.
using System.Collections.Generic;

namespace TELTATRO.AppKit {
	/// <summary>A list entry: Dialog.GetControl answers its Value, the list shows its Text.</summary>
	public class DialogItem {
		public DialogItem(object value, string text) {
			Value = value;
			Text = text;
		}

		public object Value { get; set; }
		public string Text { get; set; }

		public override string ToString() {
			return Text ?? (Value == null ? string.Empty : Value.ToString());
		}
	}

	public class DialogItemList : List<DialogItem> {
	}

	/// <summary>What Dialog.SetControlProperty sets: keep the value, its default, keep the list's entries.</summary>
	public enum ControlProperties {
		savevalue,
		defaultvalue,
		saveitems
	}
}
