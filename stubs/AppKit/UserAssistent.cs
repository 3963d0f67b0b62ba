// A stand-in for the maker's kit TELTATRO.AppKit: UserAssistent, the host's reports to the user and its questions.
// The stand-in shows nothing and never waits: each report is recorded (Reports) and traced, and each question gets
// its default answer (OK, Yes), unless a test has given the answer by its own call to Answer(...).
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TELTATRO.AppKit {
	public class UserAssistent {
		#region Fields
		static readonly List<Report> sReports = new List<Report>();
		static readonly object sLock = new object();
		static Func<Report, bool> sResponder;
		const int MaxReports = 1000;
		#endregion

		/// <summary>One report or question as the user would have seen it.</summary>
		public class Report {
			public Report(string kind, string caption, string message) {
				Kind = kind;
				Caption = caption;
				Message = message;
			}

			/// <summary>Error, Warning, ConfirmOK or ConfirmYesNo.</summary>
			public string Kind { get; private set; }
			public string Caption { get; private set; }
			public string Message { get; private set; }

			public override string ToString() {
				return Kind + ": " + Message;
			}
		}

		#region Properties
		/// <summary>When set, ReportException throws the message instead of reporting it.</summary>
		public bool ThrowExceptions { get; set; }
		public string Message { get; set; }
		public string Caption { get; set; }

		/// <summary>What was reported and asked so far in this run, oldest first.</summary>
		public static IList<Report> Reports {
			get { lock (sLock) return sReports.ToArray(); }
		}
		#endregion

		#region Answers (for tests)
		/// <summary>Until the result is disposed, every question gets this answer.</summary>
		public static IDisposable Answer(bool answer) {
			return Answer(r => answer);
		}

		/// <summary>Until the result is disposed, each question is answered by the responder.</summary>
		public static IDisposable Answer(Func<Report, bool> responder) {
			lock (sLock) {
				var previous = sResponder;
				sResponder = responder;
				return new Restorer(() => { lock (sLock) sResponder = previous; });
			}
		}

		public static void ClearReports() {
			lock (sLock) sReports.Clear();
		}

		sealed class Restorer : IDisposable {
			Action mRestore;
			public Restorer(Action restore) { mRestore = restore; }
			public void Dispose() {
				if (mRestore != null)
					mRestore();
				mRestore = null;
			}
		}
		#endregion

		#region Methods
		public void Format(string format, params object[] args) {
			Message = args == null || args.Length == 0 ? format : string.Format(format, args);
		}

		public void ReportException() {
			if (ThrowExceptions)
				throw new ApplicationException(Message);
			Record("Error", true);
		}

		public void ReportException(string message) {
			Message = message;
			ReportException();
		}

		public void ReportWarning() {
			Record("Warning", true);
		}

		public void ReportWarning1(string message) {
			Message = message;
			ReportWarning();
		}

		/// <summary>A notice with an OK button: true (OK) unless a test answers otherwise.</summary>
		public bool ConfirmOK() {
			return Record("ConfirmOK", true);
		}

		public bool ConfirmOK(string message) {
			Message = message;
			return ConfirmOK();
		}

		/// <summary>A Yes/No question: true (Yes, the default button) unless a test answers otherwise.</summary>
		public bool ConfirmYesNo() {
			return Record("ConfirmYesNo", true);
		}

		bool Record(string kind, bool defaultAnswer) {
			var report = new Report(kind, Caption, Message);
			Func<Report, bool> responder;
			lock (sLock) {
				sReports.Add(report);
				if (sReports.Count > MaxReports)
					sReports.RemoveAt(0);
				responder = sResponder;
			}
			Trace.WriteLine(report.ToString(), "UserAssistent");
			return responder == null ? defaultAnswer : responder(report);
		}
		#endregion
	}
}
