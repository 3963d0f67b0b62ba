// A stand-in for the maker's kit TELTATRO.CoreKit: string helpers, language codes and the TMX date format.
using System;
using System.Globalization;

namespace TELTATRO.CoreKit {
	public static partial class StringExtensions {
		const string Tmx8601 = "yyyyMMdd'T'HHmmss'Z'";

		/// <summary>"en-US" becomes "en".</summary>
		public static string ToShortLangCode(this string code) {
			if (string.IsNullOrEmpty(code))
				return code;
			int dash = code.IndexOfAny(new[] { '-', '_' });
			return (dash < 0 ? code : code.Substring(0, dash)).ToLowerInvariant();
		}

		public static bool EqualsIgnoreCase(this string text, string other) {
			return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
		}

		public static int GetIntValue(this string text, int defaultValue) {
			int value;
			return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		/// <summary>Reads a TMX date (yyyyMMddTHHmmssZ, UTC); null when there is none.</summary>
		public static DateTime? FromTmx8601(this string text) {
			DateTime value;
			if (!string.IsNullOrEmpty(text) && DateTime.TryParseExact(text, Tmx8601, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
				return value;
			return null;
		}

		/// <summary>Writes a date in the TMX format, in UTC.</summary>
		public static string ToTmx8601(this DateTime date) {
			return date.ToUniversalTime().ToString(Tmx8601, CultureInfo.InvariantCulture);
		}
	}
}
