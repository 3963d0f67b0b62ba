// A plain stand-in for the host program's kit TELTATRO.LingoProjectUserInterfaceKit: the file properties screen and
// the pages a project adds to it. The pages show little; they exist so that a project can set the screen up.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TELTATRO.AppKit;

namespace TELTATRO.LingoProjectUserInterfaceKit {
	/// <summary>A screen of pages (tabs), with OK and Cancel.</summary>
	public class PropertiesDialog : Dialog {
		readonly TabControl mTabs;
		readonly List<DialogPage> mPages = new List<DialogPage>();

		public PropertiesDialog() {
			mTabs = new TabControl { Dock = DockStyle.Fill, Name = "mTabs" };
			var ok = new Button { Text = "OK", Name = "mOK", Size = new Size(75, 23), Location = new Point(286, 8) };
			var cancel = new Button { Text = "Cancel", Name = "mCancel", DialogResult = DialogResult.Cancel, Size = new Size(75, 23), Location = new Point(367, 8) };
			var buttons = new Panel { Dock = DockStyle.Bottom, Height = 40, Name = "mButtons" };
			buttons.Controls.AddRange(new Control[] { ok, cancel });
			Controls.Add(mTabs);
			Controls.Add(buttons);
			AcceptButton = ok;
			CancelButton = cancel;
			ClientSize = new Size(454, 400);
			Text = "Properties";
		}

		public IList<DialogPage> Pages {
			get { return mPages.AsReadOnly(); }
		}

		public void AddPage(DialogPage page) {
			AddPage(page, string.IsNullOrEmpty(page.Text) ? page.GetType().Name : page.Text, null);
		}

		/// <summary>Adds the page as a tab titled title; key names the tab.</summary>
		public void AddPage(DialogPage page, string title, string key) {
			var tab = new TabPage(title) { Name = key ?? title };
			page.Dock = DockStyle.Fill;
			tab.Controls.Add(page);
			mTabs.TabPages.Add(tab);
			mPages.Add(page);
		}
	}

	/// <summary>The translation settings of the selected files.</summary>
	public class TranslationPropertiesDialogPage : DialogPage {
		public TranslationPropertiesDialogPage() {
			Text = "Translation";
		}
	}

	/// <summary>The basic properties of the selected files, with one extra line a project may add.</summary>
	public class BasicFilePropertyDialogPage : DialogPage {
		readonly Label mAdditionalLabel = new Label { Location = new Point(12, 12), AutoSize = true, Name = "mAdditionalLabel" };
		readonly TextBox mAdditionalText = new TextBox { Location = new Point(120, 9), Width = 300, ReadOnly = true, Name = "mAdditionalText" };

		/// <summary>forFolders: kept as given (the host's meaning is not known here).</summary>
		public BasicFilePropertyDialogPage(bool forFolders) {
			ForFolders = forFolders;
			Text = "Basic";
			Controls.Add(mAdditionalLabel);
			Controls.Add(mAdditionalText);
		}

		public bool ForFolders { get; private set; }
		public string AdditionalLabel { get { return mAdditionalLabel.Text; } }
		public string AdditionalText { get { return mAdditionalText.Text; } }

		public void SetAdditionalTextBox(string label, string text) {
			mAdditionalLabel.Text = label;
			mAdditionalText.Text = text;
		}
	}

	/// <summary>The file tags of the selected files, as the project (the tag provider) keeps them.</summary>
	public class FileTagsDialogPage : DialogPage {
		public FileTagsDialogPage() {
			Text = "File Tags";
		}

		/// <summary>The project that reads and writes the tags.</summary>
		public object TagProvider { get; set; }
	}
}
