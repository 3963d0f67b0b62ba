// A stand-in for the maker's kit TELTATRO.Net3CoreKit: imported by the kits, none of its types is used.
namespace TELTATRO.Net3CoreKit {
	internal static class Placeholder { }
}
