// A plain stand-in for the host program's kit TELTATRO.Jobs: imported by TMXExportDialog, none of its types is used.
namespace TELTATRO.Jobs {
	internal static class Placeholder { }
}
