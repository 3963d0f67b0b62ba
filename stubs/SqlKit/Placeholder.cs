// A stand-in for the maker's kit TELTATRO.SqlKit (database wrappers come with the TM back end).
namespace TELTATRO.SqlKit {
	internal static class Placeholder { }
}
