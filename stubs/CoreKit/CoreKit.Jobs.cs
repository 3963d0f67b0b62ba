// A stand-in for the maker's kit TELTATRO.CoreKit: the members the project jobs (copy, export, XLIFF generation) call.
using System.Collections.Generic;

namespace TELTATRO.CoreKit {
	public partial class UrlList {
		/// <summary>The index of the first URL equal to the given one (plain path compared), or -1.</summary>
		public int IndexOf(IUrl url) {
			return url == null ? -1 : FindIndex(u => u.EqualsPlain(url));
		}

		public bool Contains(IUrl url) {
			return IndexOf(url) >= 0;
		}
	}
}
