using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LingoKits.Tests {
	/// <summary>
	/// Drives the screens a job opens, as a user would: while a modal screen runs on this thread, a timer finds
	/// each open form of the expected kind and hands it to the next step (fill in fields, click a button).
	/// </summary>
	static class ScreenDriver {
		/// <summary>Runs the job; each time a form of type T shows, the next step gets it.</summary>
		public static void Drive<T>(Action job, params Action<T>[] steps) where T : Form {
			var pending = new Queue<Action<T>>(steps);
			var handled = new HashSet<Form>();
			// The deadline covers the whole job, including every step and any nested Drive.
			DateTime deadline = DateTime.Now.AddSeconds(30);
			bool timedOut = false;
			using (var timer = new Timer { Interval = 50 }) {
				timer.Tick += (s, e) => {
					// After the deadline, each tick cancels and closes every open form of type T;
					// the TimeoutException is thrown only once the job has returned.
					if (DateTime.Now > deadline) {
						// a screen that does not close by itself fails the test instead of hanging it
						foreach (T open in Application.OpenForms.OfType<T>().ToList()) {
							timedOut = true;
							open.DialogResult = DialogResult.Cancel;
							open.Close();
						}
						return;
					}
					// A form stays in handled, so one that is still open after its step (a refused
					// OK) is never handed to the next step.
					T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && !handled.Contains(f));
					// Forms beyond the steps are left open and run into the deadline.
					if (form == null || pending.Count == 0)
						return;
					handled.Add(form);
					// The step runs inside the timer tick on the UI thread while the modal screen
					// runs, so a step may itself call Drive for a screen it opens.
					pending.Dequeue()(form);
				};
				timer.Start();
				job();
			}
			if (timedOut)
				throw new TimeoutException(typeof(T).Name + " did not close.");
			if (pending.Count > 0)
				throw new InvalidOperationException(string.Format("{0} step(s) for {1} did not run.", pending.Count, typeof(T).Name));
		}

		public static TControl Find<TControl>(Form form, string name) where TControl : Control {
			// The name must match exactly one control anywhere under the form, or Single throws.
			return (TControl)form.Controls.Find(name, true).Single();
		}

		public static void Set(Form form, string name, string text) {
			Find<Control>(form, name).Text = text;
		}

		/// <summary>Clicks the button once the screen has handled what came before (as a user's click would).</summary>
		public static void Click(Form form, string name) {
			// Pending messages, such as text just set, are processed before the click.
			Application.DoEvents();
			Find<Button>(form, name).PerformClick();
		}
	}
}
