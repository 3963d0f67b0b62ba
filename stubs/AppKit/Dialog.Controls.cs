// A stand-in for the maker's kit TELTATRO.AppKit: Dialog's control values, lists, validation, file dialogs and
// saved settings. A control's value is what GetControl answers (Text; Checked; a list's selected DialogItem.Value).
// Controls marked savevalue (SetControlProperty or Tag "props:saveValue") keep their value in the screen's Registry
// under the control's name: LoadSettings restores it (or the default) before OnDialogInit, and SaveSettings, which
// the base OnAcceptInput calls, stores it. Lists marked saveitems also keep their entries, under "<name>/Items".
// SetControl and the list calls do not run the screen's hooks; only the user's changes do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit {
	public partial class Dialog {
		#region Fields
		static readonly Dictionary<string, TELTATRO.CoreKit.Registry> sRegistries = new Dictionary<string, TELTATRO.CoreKit.Registry>();
		const int MaxSavedItems = 10;
		readonly Dictionary<Control, Dictionary<ControlProperties, object>> mControlProperties = new Dictionary<Control, Dictionary<ControlProperties, object>>();
		/// <summary>While above 0, control changes are the screen's own and run no hooks.</summary>
		int mInUpdate;
		#endregion

		static TELTATRO.CoreKit.Registry RegistryOf(Type dialogType) {
			lock (sRegistries) {
				TELTATRO.CoreKit.Registry registry;
				if (!sRegistries.TryGetValue(dialogType.FullName, out registry)) {
					registry = new TELTATRO.CoreKit.Registry();
					sRegistries[dialogType.FullName] = registry;
				}
				return registry;
			}
		}

		#region Control properties
		public void SetControlProperty(Control c, ControlProperties property, object value) {
			Dictionary<ControlProperties, object> properties;
			if (!mControlProperties.TryGetValue(c, out properties)) {
				properties = new Dictionary<ControlProperties, object>();
				mControlProperties[c] = properties;
			}
			properties[property] = value;
		}

		bool TryGetControlProperty(Control c, ControlProperties property, out object value) {
			Dictionary<ControlProperties, object> properties;
			value = null;
			return c != null && mControlProperties.TryGetValue(c, out properties) && properties.TryGetValue(property, out value);
		}

		bool HasFlag(Control c, ControlProperties property, string tagName) {
			object value;
			if (TryGetControlProperty(c, property, out value))
				return value is bool && (bool)value;
			string tag = c.Tag as string;
			return tag != null && tag.StartsWith("props:", StringComparison.OrdinalIgnoreCase)
				&& tag.Substring(6).Split(',', ';', ' ').Any(p => p.Trim().Equals(tagName, StringComparison.OrdinalIgnoreCase));
		}

		static IEnumerable<Control> AllControls(Control parent) {
			foreach (Control c in parent.Controls) {
				yield return c;
				foreach (Control child in AllControls(c))
					yield return child;
			}
		}
		#endregion

		#region Control values
		public object GetControl(Control c) {
			if (c is CheckBox)
				return ((CheckBox)c).Checked;
			if (c is RadioButton)
				return ((RadioButton)c).Checked;
			if (c is NumericUpDown)
				return (int)((NumericUpDown)c).Value;
			if (c is DateTimePicker)
				return ((DateTimePicker)c).Value;
			var combo = c as ComboBox;
			if (combo != null) {
				object item = combo.SelectedItem;
				if (combo.DropDownStyle == ComboBoxStyle.DropDownList || (item != null && item.ToString() == combo.Text))
					return ValueOf(item);
				return combo.Text;
			}
			var list = c as ListBox;
			if (list != null)
				return ValueOf(list.SelectedItem);
			return c.Text;
		}

		public string GetControlString(Control c) {
			object value = GetControl(c);
			return value == null ? string.Empty : value.ToString();
		}

		public void SetControl(Control c, object value) {
			mInUpdate++;
			try {
				if (c is CheckBox)
					((CheckBox)c).Checked = ToBool(value);
				else if (c is RadioButton)
					((RadioButton)c).Checked = ToBool(value);
				else if (c is NumericUpDown)
					((NumericUpDown)c).Value = Convert.ToDecimal(value ?? 0);
				else if (c is DateTimePicker && value is DateTime)
					((DateTimePicker)c).Value = (DateTime)value;
				else if (c is ListControl)
					SelectItem((ListControl)c, value is DialogItem ? ((DialogItem)value).Value : value);
				else
					c.Text = value == null ? string.Empty : value.ToString();
			} finally {
				mInUpdate--;
			}
		}

		void SelectItem(ListControl c, object value) {
			IList items = ItemsOf(c);
			int index = IndexOfValue(items, value);
			if (index < 0 && value != null)
				index = IndexOfText(items, value.ToString());
			var combo = c as ComboBox;
			if (index >= 0)
				c.SelectedIndex = index;
			else if (combo != null && combo.DropDownStyle != ComboBoxStyle.DropDownList) {
				combo.SelectedIndex = -1;
				combo.Text = value == null ? string.Empty : value.ToString();
			} else
				c.SelectedIndex = -1;
		}

		static object ValueOf(object item) {
			var dialogItem = item as DialogItem;
			return dialogItem != null ? dialogItem.Value : item;
		}

		static bool ToBool(object value) {
			if (value is bool)
				return (bool)value;
			bool result;
			return value != null && bool.TryParse(value.ToString(), out result) && result;
		}

		static IList ItemsOf(Control c) {
			if (c is ComboBox)
				return ((ComboBox)c).Items;
			if (c is ListBox)
				return ((ListBox)c).Items;
			throw new ArgumentException("Not a list control: " + c.Name);
		}

		static int IndexOfValue(IList items, object value) {
			for (int i = 0; i < items.Count; i++)
				if (Equals(ValueOf(items[i]), value))
					return i;
			return -1;
		}

		static int IndexOfText(IList items, string text) {
			for (int i = 0; i < items.Count; i++) {
				object value = ValueOf(items[i]);
				if (items[i].ToString() == text || (value != null && value.ToString() == text))
					return i;
			}
			return -1;
		}
		#endregion

		#region Lists
		public void ClearList(Control c) {
			mInUpdate++;
			try {
				ItemsOf(c).Clear();
			} finally {
				mInUpdate--;
			}
		}

		/// <summary>Adds the items; with unique, those whose value the list already has are left out.</summary>
		public void AddList(Control c, DialogItemList items, bool unique) {
			foreach (DialogItem item in items) {
				if (unique)
					AddUniqueList(c, item.Value, item.Text);
				else
					AddList(c, item.Value, item.Text);
			}
		}

		public void AddList(Control c, object value, string text) {
			mInUpdate++;
			try {
				ItemsOf(c).Add(new DialogItem(value, text));
			} finally {
				mInUpdate--;
			}
		}

		/// <summary>Adds the item unless the list has one with that value.</summary>
		public void AddUniqueList(Control c, object value, string text) {
			if (IndexOfValue(ItemsOf(c), value) < 0)
				AddList(c, value, text);
		}

		public int CheckedCount(CheckedListBox c) {
			return c.CheckedItems.Count;
		}
		#endregion

		#region Validation
		/// <summary>False (and the user told) when the control's value is empty.</summary>
		public bool ValidateNonEmpty(Control c, string prettyName) {
			if (GetControlString(c).Trim().Length > 0)
				return true;
			UA.ReportException(string.Format("{0} must not be empty.", prettyName));
			ShowValidationError(c);
			return false;
		}

		/// <summary>False (and the user told) when the control's value is not a path, or with mustExist, names nothing.</summary>
		public bool ValidatePath(Control c, string prettyName, bool mustExist) {
			string path = GetControlString(c).Trim();
			string message = null;
			if (path.Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				message = string.Format("{0}: '{1}' is not a valid path.", prettyName, path);
			else if (mustExist && !File.Exists(path) && !Directory.Exists(path))
				message = string.Format("{0}: '{1}' does not exist.", prettyName, path);
			if (message == null)
				return true;
			UA.ReportException(message);
			ShowValidationError(c);
			return false;
		}

		/// <summary>ValidatePath, and the path must be absolute.</summary>
		public bool ValidateAbsolutePath(Control c, string prettyName, bool mustExist) {
			if (!ValidatePath(c, prettyName, mustExist))
				return false;
			string path = GetControlString(c).Trim();
			if (Path.IsPathRooted(path))
				return true;
			UA.ReportException(string.Format("{0}: '{1}' is not an absolute path.", prettyName, path));
			ShowValidationError(c);
			return false;
		}

		/// <summary>Puts the focus on the control whose value failed validation.</summary>
		public void ShowValidationError(Control c) {
			if (c == null || !c.CanFocus)
				return;
			c.Focus();
			if (c is TextBoxBase)
				((TextBoxBase)c).SelectAll();
			else if (c is ComboBox && ((ComboBox)c).DropDownStyle != ComboBoxStyle.DropDownList)
				((ComboBox)c).SelectAll();
		}
		#endregion

		#region File dialogs
		/// <summary>Adds "description (*.ext)|*.ext" to the dialog's filter.</summary>
		public static void AddFilterExtension(FileDialog dialog, string description, string extension) {
			AddFilterExtensionList(dialog, description, extension);
		}

		/// <summary>Adds "description (*.a;*.b)|*.a;*.b" for a list "a;b" (or "*.a;*.b") to the dialog's filter.</summary>
		public static void AddFilterExtensionList(FileDialog dialog, string description, string extensions) {
			string patterns = string.Join(";", (extensions ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(e => e.Trim()).Select(e => e.StartsWith("*") ? e : "*." + e.TrimStart('.')));
			AddFilter(dialog, string.Format("{0} ({1})|{1}", description, patterns));
		}

		public static void AddFilterAll(FileDialog dialog) {
			AddFilter(dialog, "All Files (*.*)|*.*");
		}

		static void AddFilter(FileDialog dialog, string filter) {
			dialog.Filter = string.IsNullOrEmpty(dialog.Filter) ? filter : dialog.Filter + "|" + filter;
		}

		/// <summary>Opens the dialog in the folder last used under this key.</summary>
		public void RestoreFileDialog(FileDialog dialog, string key) {
			string folder = Registry.GetString("FileDialog/" + key + "/Folder", null);
			if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
				dialog.InitialDirectory = folder;
		}

		public void StoreFileDialog(FileDialog dialog, string key) {
			if (string.IsNullOrEmpty(dialog.FileName))
				return;
			string folder = Path.GetDirectoryName(dialog.FileName);
			if (!string.IsNullOrEmpty(folder))
				Registry.Set("FileDialog/" + key + "/Folder", folder);
		}

		/// <summary>RestoreFileDialog, and the file name last used under this key.</summary>
		public void RestoreNamedFileDialog(FileDialog dialog, string key) {
			RestoreFileDialog(dialog, key);
			string name = Registry.GetString("FileDialog/" + key + "/Name", null);
			if (!string.IsNullOrEmpty(name))
				dialog.FileName = name;
		}

		public void StoreNamedFileDialog(FileDialog dialog, string key) {
			StoreFileDialog(dialog, key);
			if (!string.IsNullOrEmpty(dialog.FileName))
				Registry.Set("FileDialog/" + key + "/Name", Path.GetFileName(dialog.FileName));
		}
		#endregion

		#region Settings
		/// <summary>Restores the saved lists and values (or the defaults) of the controls marked to keep them.</summary>
		protected virtual void LoadSettings() {
			foreach (Control c in AllControls(this).Where(c => !string.IsNullOrEmpty(c.Name)).ToList()) {
				if (c is ListControl && HasFlag(c, ControlProperties.saveitems, "saveItems")) {
					IList items = ItemsOf(c);
					mInUpdate++;
					try {
						foreach (string text in Registry.GetStringList(c.Name + "/Items"))
							if (IndexOfText(items, text) < 0)
								items.Add(text);
					} finally {
						mInUpdate--;
					}
				}
				if (!HasFlag(c, ControlProperties.savevalue, "saveValue"))
					continue;
				object value = Registry.Contains(c.Name) ? Registry.GetString(c.Name, null) : GetDefaultValue(c);
				if (value == null || (c is RadioButton && !ToBool(value)))
					continue;   // a radio button is set by the one that is checked
				SetControl(c, value);
			}
		}

		/// <summary>Stores the values (and list entries) of the controls marked to keep them.</summary>
		protected virtual void SaveSettings() {
			foreach (Control c in AllControls(this).Where(c => !string.IsNullOrEmpty(c.Name))) {
				if (HasFlag(c, ControlProperties.savevalue, "saveValue")) {
					object value = GetControl(c);
					if (value is bool)
						Registry.Set(c.Name, (bool)value);
					else
						Registry.Set(c.Name, value == null ? null : value.ToString());
				}
				if (c is ListControl && HasFlag(c, ControlProperties.saveitems, "saveItems")) {
					string text = GetControlString(c);
					if (text.Length == 0)
						continue;
					StringList saved = Registry.GetStringList(c.Name + "/Items");
					saved.RemoveAll(s => s == text);
					saved.Insert(0, text);
					if (saved.Count > MaxSavedItems)
						saved.RemoveRange(MaxSavedItems, saved.Count - MaxSavedItems);
					Registry.SetList(c.Name + "/Items", saved);
				}
			}
		}
		#endregion
	}
}
