// A plain stand-in for the host program's kit TELTATRO.XmlEditorKit (and its XmlPane): imported by the project kit,
// none of their types is used.
namespace TELTATRO.XmlEditorKit {
	internal static class Placeholder { }
}

namespace TELTATRO.XmlEditorKit.XmlPane {
	internal static class Placeholder { }
}
