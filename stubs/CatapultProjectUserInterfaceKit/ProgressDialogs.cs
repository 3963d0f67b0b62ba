// A plain stand-in for the host program's kit TELTATRO.CatapultProjectUserInterfaceKit: the progress screens that run
// a Flare project's index and concept computations on a worker thread. The computers are given as objects (their kit
// is another stand-in); the screen calls their ComputeGlobalIndex() or Compute(), and hands them its ExecContext
// when they are Controllers.
using System;
using System.Reflection;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultProjectUserInterfaceKit {
	public class ComputeGlobalIndexProgressDialog : ThreadProgressDialog {
		public ComputeGlobalIndexProgressDialog() {
			Text = "Computing the index...";
		}

		public object GlobalIndexComputer { get; set; }

		protected override void OnDoBackgroundThreadTask(EventArgs e) {
			ComputerCall.Invoke(GlobalIndexComputer, "ComputeGlobalIndex", ExecContext);
		}
	}

	public class ComputeGlobalConceptSetFileProgressDialog : ThreadProgressDialog {
		public ComputeGlobalConceptSetFileProgressDialog() {
			Text = "Computing the concepts...";
		}

		public object Computer { get; set; }

		protected override void OnDoBackgroundThreadTask(EventArgs e) {
			ComputerCall.Invoke(Computer, "Compute", ExecContext);
		}
	}

	static class ComputerCall {
		/// <summary>Calls the computer's public parameterless method; its exception comes out as thrown.</summary>
		public static void Invoke(object computer, string method, ExecContext context) {
			if (computer == null)
				return;
			var controller = computer as Controller;
			if (controller != null)
				controller.ExecContext = context;
			MethodInfo info = computer.GetType().GetMethod(method, Type.EmptyTypes);
			if (info == null)
				throw new MissingMethodException(computer.GetType().FullName, method);
			try {
				info.Invoke(computer, null);
			} catch (TargetInvocationException ex) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
			}
		}
	}
}
