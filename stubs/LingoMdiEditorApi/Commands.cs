// A plain stand-in for the host program's kit TELTATRO.LingoMdiEditorApi: the menu commands the TM screens hand to
// CommandRouter. The host carries them out; here one runs only where a handler is registered for its type.
using TELTATRO.AppKit;

namespace TELTATRO.LingoMdiEditorApi {
	/// <summary>Tools > Install a server translation memory.</summary>
	public class ToolsInstallServerTranslationMemoryCommand : Command {
	}

	/// <summary>Tools > Create a local translation memory.</summary>
	public class ToolsCreateLocalTranslationMemoryCommand : Command {
	}

	/// <summary>Tools > Copy and upgrade an old translation memory (the argument is its connection).</summary>
	public class ToolsUpdateDatabaseCommand : Command {
	}

	/// <summary>Tools > Pick the translation memory provider.</summary>
	public class ToolsPickProviderCommand : Command {
	}
}
