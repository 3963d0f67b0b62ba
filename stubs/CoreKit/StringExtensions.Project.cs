// A stand-in for the maker's kit TELTATRO.CoreKit: the string helpers the project kit calls besides the TM kit's.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.CoreKit {
	public static partial class StringExtensions {
		/// <summary>The terms of an index marker or keyword list: split at ';', trimmed, empty ones dropped.</summary>
		public static IEnumerable<string> SplitTerms(this string text) {
			return (text ?? string.Empty).Split(';').Select(t => t.Trim()).Where(t => t.Length > 0);
		}
	}
}
