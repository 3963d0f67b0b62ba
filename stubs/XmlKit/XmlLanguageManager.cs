// A stand-in for the maker's kit TELTATRO.XmlKit: the languages the program knows, by lower-case code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TELTATRO.XmlKit {
	public partial class XmlLanguage {
		public string Code { get; set; }
		public string Language { get; set; }

		public override string ToString() {
			return string.IsNullOrEmpty(Language) ? Code : Language;
		}

		public override bool Equals(object obj) {
			var other = obj as XmlLanguage;
			return other != null && string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode() {
			return (Code ?? string.Empty).ToLowerInvariant().GetHashCode();
		}
	}

	public class XmlLanguageManager : IEnumerable<XmlLanguage> {
		static readonly string[] sCodes = {
			"ar", "bg", "cs", "da", "de", "de-at", "de-ch", "de-de", "el", "en", "en-au", "en-ca", "en-gb", "en-us",
			"es", "es-es", "es-mx", "et", "fi", "fr", "fr-ca", "fr-ch", "fr-fr", "he", "hi", "hr", "hu", "id", "it",
			"it-it", "ja", "ja-jp", "ko", "ko-kr", "lt", "lv", "nl", "nl-nl", "nb", "pl", "pt", "pt-br", "pt-pt",
			"ro", "ru", "sk", "sl", "sr", "sv", "sv-se", "th", "tr", "uk", "vi", "zh-cn", "zh-tw"
		};
		static readonly XmlLanguageManager sShared = new XmlLanguageManager();
		readonly List<XmlLanguage> mLanguages;

		XmlLanguageManager() {
			mLanguages = new List<XmlLanguage> { new XmlLanguage { Code = "none", Language = "None" } };
			mLanguages.AddRange(sCodes.Select(c => new XmlLanguage { Code = c, Language = EnglishName(c) }));
		}

		static string EnglishName(string code) {
			try {
				return CultureInfo.GetCultureInfo(code).EnglishName;
			} catch (ArgumentException) {
				return code;
			}
		}

		public static XmlLanguageManager Shared { get { return sShared; } }

		/// <summary>The language of a code; an unknown code gives a language named by its code.</summary>
		public XmlLanguage this[string code] {
			get {
				return mLanguages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
					?? new XmlLanguage { Code = (code ?? string.Empty).ToLowerInvariant(), Language = code };
			}
		}

		public string GetFullName(string code) {
			return this[code].Language;
		}

		public IEnumerator<XmlLanguage> GetEnumerator() { return mLanguages.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
