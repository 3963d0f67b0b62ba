// A stand-in for the maker's kit TELTATRO.XmlEditorKit: the project kit imports its namespaces and uses none of its types.
namespace TELTATRO.XmlEditorKit {
	internal static class Placeholder { }
}

namespace TELTATRO.XmlEditorKit.XmlPane {
	internal static class Placeholder { }
}
