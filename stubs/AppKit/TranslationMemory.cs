// A stand-in for the maker's kit TELTATRO.AppKit: the host's contracts for translation memories and databases,
// and the host's global settings keys.
using System;
using System.Collections.Generic;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit {
	public interface IDatabaseWrapper : IDisposable {
	}

	/// <summary>Marks a worker that installs a database.</summary>
	public interface IDatabaseInstaller {
	}

	public interface ITranslationCategory {
	}

	/// <summary>How an upload treats a translation that the TM already holds for the source.</summary>
	public enum OverwriteMode {
		Allow,
		Disallow,
		Prompt,
		Sync,
		Force,
		WithTranslationMemory,
		WithLocal,
		ChangeNothing,
		OverwriteRight
	}

	public interface ITranslationMemoryConnection {
		IUrl ConnectionUrl { get; }
		string ServerName { get; }
		string DatabaseName { get; }
		IDatabaseWrapper DatabaseWrapper { get; }
		void Connect(ExecContext context);
		bool Disconnect(ExecContext context);
	}

	public interface ITranslationMemoryController : IDisposable {
		IList<ITranslationMemoryConnection> TMConnections { get; }
		ITranslationMemoryConnection this[IUrl connectionUrl] { get; }
		string ServerName { get; }
		ExecContext ExecContext { get; set; }
		int SuggestionThreshold { get; set; }
		int AcceptFuzzyThreshold { get; set; }
		bool AcceptSegments { get; set; }
		bool CopySource { get; set; }
		IList<ITranslationSuggestion> Suggest(string language, ITokenizedString segment, ITokenizedString prevSeg, ITokenizedString postSeg, string targetLanguage);
		IUploadInfo Upload(string sourceLanguage, string targetLanguage, ITranslationSuggestion suggestion, OverwriteMode overwrite);
	}

	public static partial class GlobalVariables {
		/// <summary>The TM schema version this program writes and reads.</summary>
		public static int TranslationMemoryVersion { get { return 2; } }
		/// <summary>Registry key of the list of TM connection URLs.</summary>
		public static string TranslationMemoryProvidersKey { get { return "TM/Providers"; } }
		/// <summary>Registry key of the one TM connection of older versions.</summary>
		public static string TranslationMemoryConnectionKey { get { return "TM/Connection"; } }
	}
}
