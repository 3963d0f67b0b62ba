// A stand-in for the maker's kit TELTATRO.SqlKit: DatabaseBrowseDialog, the screen that picks a SQL Server and a
// database on it. No server is reached here: the screen offers the initial server and database for editing.
using System.Drawing;
using System.Windows.Forms;
using TELTATRO.AppKit;

namespace TELTATRO.SqlKit {
	public class DatabaseBrowseDialog : Dialog {
		readonly TextBox mServer = new TextBox { Name = "mServer", Location = new Point(100, 12), Width = 240 };
		readonly TextBox mDatabase = new TextBox { Name = "mDatabase", Location = new Point(100, 40), Width = 240 };

		public DatabaseBrowseDialog() {
			var ok = new Button { Text = "OK", Name = "mOK", Location = new Point(184, 72), Size = new Size(75, 23) };
			var cancel = new Button { Text = "Cancel", Name = "mCancel", DialogResult = DialogResult.Cancel, Location = new Point(265, 72), Size = new Size(75, 23) };
			Controls.AddRange(new Control[] {
				new Label { Text = "Server:", Location = new Point(12, 15), AutoSize = true },
				new Label { Text = "Database:", Location = new Point(12, 43), AutoSize = true },
				mServer, mDatabase, ok, cancel
			});
			AcceptButton = ok;
			CancelButton = cancel;
			ClientSize = new Size(352, 106);
			Text = "Browse for a Database";
		}

		public string InitialServer { get; set; }
		public string InitialDatabase { get; set; }
		public string Server { get { return mServer.Text; } }
		public string Database { get { return mDatabase.Text; } }

		protected override void OnDialogInit(System.EventArgs e) {
			base.OnDialogInit(e);
			mServer.Text = InitialServer ?? string.Empty;
			mDatabase.Text = InitialDatabase ?? string.Empty;
		}

		protected override void OnValidateInput(System.ComponentModel.CancelEventArgs e) {
			if (!ValidateNonEmpty(mServer, "Server") || !ValidateNonEmpty(mDatabase, "Database"))
				e.Cancel = true;
		}
	}
}
