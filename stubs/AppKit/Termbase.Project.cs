// A stand-in for the maker's kit TELTATRO.AppKit: the host's termbase contracts (LingoTermbaseKit's TermbaseManager
// implements them).
using System;
using System.Collections.Generic;

namespace TELTATRO.AppKit {
	public interface ITermbaseTerm {
		string Language { get; }
		string Text { get; }
	}

	public interface ITermbaseEntry {
		IEnumerable<ITermbaseTerm> Terms { get; }
	}

	/// <summary>The termbases a project uses, and search in them.</summary>
	public interface ITermbaseAdminController : IDisposable {
		List<LingoTermbaseKit.ITermbase> Termbases { get; }
		IEnumerable<LingoTermbaseKit.Termbase> ReferenceTermbases { get; }
		/// <summary>Source terms found in the text, each with its entry.</summary>
		IEnumerable<KeyValuePair<string, ITermbaseEntry>> SearchInTermbases(string text, string sourceLanguage, string targetLanguage);
	}
}
