// A stand-in for the maker's kit TELTATRO.CoreKit: controllers (jobs run by the host, often on a worker thread)
// and the execution context through which they report progress and status and learn of an abort.
using System;

namespace TELTATRO.CoreKit {
	/// <summary>Whoever shows a job's progress (a progress dialog) receives it through this.</summary>
	public interface IProgressSink {
		void SetProgress(int value, int maximum);
		void IncProgress(int step);
		void SetProgress2(int value, int maximum);
		void IncProgress2(int step);
		void SetStatus(string status);
		void SetStatus2(string status);
	}

	public partial class ExecContext {
		int mProgress, mMaximum, mProgress2, mMaximum2;

		public ExecContext() { }

		public ExecContext(object owner) {
			Owner = owner;
		}

		public object Owner { get; set; }
		IProgressSink Sink { get { return Owner as IProgressSink; } }

		public Exception LastException { get; set; }
		public string LastExceptionString {
			get { return LastException == null ? string.Empty : LastException.Message; }
		}
		public bool Abort { get; set; }
		public int Progress { get { return mProgress; } }
		public int Maximum { get { return mMaximum; } }
		public string Status { get; private set; }
		public string Status2 { get; private set; }

		public void SetProgress(int value, int maximum) {
			mProgress = value;
			mMaximum = maximum;
			if (Sink != null) Sink.SetProgress(value, maximum);
		}

		public void IncProgress(int step) {
			mProgress += step;
			if (Sink != null) Sink.IncProgress(step);
		}

		public void SetProgress2(int value, int maximum) {
			mProgress2 = value;
			mMaximum2 = maximum;
			if (Sink != null) Sink.SetProgress2(value, maximum);
		}

		public void IncProgress2(int step) {
			mProgress2 += step;
			if (Sink != null) Sink.IncProgress2(step);
		}

		public void SetStatus(string format, params object[] args) {
			Status = args == null || args.Length == 0 ? format : string.Format(format, args);
			if (Sink != null) Sink.SetStatus(Status);
		}

		public void SetStatus2(string status) {
			Status2 = status;
			if (Sink != null) Sink.SetStatus2(status);
		}

		public void LogStandard(string message) {
			Console.WriteLine(message);
		}

		public void ThrowOnAborted() {
			if (Abort)
				throw new ThreadUserAbortedException();
		}
	}

	public class ThreadUserAbortedException : Exception {
		public ThreadUserAbortedException() : base("The user aborted the job.") { }
	}

	/// <summary>The base of a job: it runs DoThreadedJob, reporting through its ExecContext.</summary>
	public partial class Controller {
		ExecContext mExecContext;

		public ExecContext ExecContext {
			get {
				if (mExecContext == null)
					mExecContext = new ExecContext(this);
				return mExecContext;
			}
			set { mExecContext = value; }
		}

		public virtual object DoThreadedJob(object argument) {
			return null;
		}

		public void ThrowOnAborted() {
			ExecContext.ThrowOnAborted();
		}
	}
}
