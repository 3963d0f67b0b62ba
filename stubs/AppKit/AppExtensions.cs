// A stand-in for the maker's kit TELTATRO.AppKit: extension methods the kits use.
using System;
using System.Collections.Generic;

namespace TELTATRO.AppKit {
	public static class AppExtensions {
		/// <summary>The items of both, in order, each kept once: an item equal (by equals) to one kept before is left out.</summary>
		public static IEnumerable<T> Union<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, T, bool> equals) {
			var result = new List<T>();
			foreach (IEnumerable<T> items in new[] { first, second }) {
				if (items == null)
					continue;
				foreach (T item in items)
					if (!result.Exists(kept => equals(kept, item)))
						result.Add(item);
			}
			return result;
		}
	}
}
