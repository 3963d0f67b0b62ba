// A plain stand-in for the host program's kit TELTATRO.ApplicationFramework: imported by the project kit, none of
// its types is used.
namespace TELTATRO.ApplicationFramework {
	internal static class Placeholder { }
}
