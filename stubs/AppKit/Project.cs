// A stand-in for the maker's kit TELTATRO.AppKit: the host's project contracts. LingoProject implements them;
// nothing in these kits calls a member of them, so they are empty here.
namespace TELTATRO.AppKit {
	/// <summary>A project the host program has open.</summary>
	public interface IProject {
	}

	/// <summary>A Lingo project the host program has open.</summary>
	public interface ILingoProject {
	}
}
