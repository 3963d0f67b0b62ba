// A stand-in for the maker's kit TELTATRO.AppKit: the host's global values that the project kit reads.
namespace TELTATRO.AppKit {
	public static partial class GlobalVariables {
		/// <summary>Registry key of the list of termbase connection URLs.</summary>
		public static string TermbaseProvidersKey { get { return "Termbase/Providers"; } }

		/// <summary>The host's licence state. The stand-in host runs in trial, and nothing changes that.</summary>
		public static bool InTrial { get { return true; } }
	}
}
