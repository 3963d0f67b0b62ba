// A stand-in for the maker's kit TELTATRO.LingoMachineTranslationKit: imported by part 001's screens.
namespace TELTATRO.LingoMachineTranslationKit {
	internal static class Placeholder { }
}
