// A plain stand-in for the host program's kit TELTATRO.ControlsKit: imported by the TM screens, none of its types is used.
namespace TELTATRO.ControlsKit {
	internal static class Placeholder { }
}
