// A stand-in for the maker's kit TELTATRO.LingoMachineTranslationKit: machine translation through providers. The
// online services are not reached: every provider here is a stand-in that answers a pseudo-translation
// ("[de] text"), so the jobs that use machine translation run end to end. Inline tags pass through as <tN/> tokens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.LingoMachineTranslationKit {
	public enum MTProviders {
		Google,
		Systran,
		Microsoft,
		StandIn
	}

	public interface IMTWrapper {
		string MTProviderName();
		/// <summary>Translations of the text (tags as &lt;tN/&gt; tokens).</summary>
		List<string> MTString(string text, string sourceLanguage, string targetLanguage);
	}

	public interface IMTController {
		string SourceLanguage { get; }
		List<IMTWrapper> Wrappers { get; }
		bool AddWrapper(MTProviders provider);
	}

	/// <summary>A stand-in provider: "[target] text".</summary>
	public class StandInMTWrapper : IMTWrapper {
		readonly MTProviders mProvider;

		public StandInMTWrapper(MTProviders provider) {
			mProvider = provider;
		}

		public string MTProviderName() { return mProvider.ToString(); }

		public List<string> MTString(string text, string sourceLanguage, string targetLanguage) {
			return new List<string> { "[" + targetLanguage + "] " + text };
		}
	}

	public class LingoMTController : IMTController {
		static readonly Regex sToken = new Regex(@"<t\d+/>", RegexOptions.Compiled);

		public LingoMTController(string sourceLanguage) {
			SourceLanguage = sourceLanguage;
		}

		public string SourceLanguage { get; private set; }
		public List<IMTWrapper> Wrappers { get; } = new List<IMTWrapper>();

		/// <summary>Adds a provider once; false when it is there already.</summary>
		public bool AddWrapper(MTProviders provider) {
			if (Wrappers.Any(w => w.MTProviderName() == provider.ToString()))
				return false;
			Wrappers.Add(new StandInMTWrapper(provider));
			return true;
		}

		/// <summary>Each tag marker becomes a &lt;tN/&gt; token the services leave alone.</summary>
		public static string PrepareMTTags(string text) {
			var sb = new StringBuilder();
			int n = 0;
			foreach (char c in text ?? string.Empty)
				sb.Append(TagHelpers.IsMarker(c) ? "<t" + (++n) + "/>" : c.ToString());
			return sb.ToString();
		}

		/// <summary>The tokens become tag markers again.</summary>
		public static string ReplaceMTTags(string text) {
			return sToken.Replace(text ?? string.Empty, TagHelpers.PlaceholderMarker);
		}
	}
}
