// A stand-in for the maker's kit TELTATRO.CoreKit: the settings store. Settings live in memory for the run;
// each getter answers its default for a key never set. SharedTorbeTra is the protected store of the host.
using System;
using System.Collections.Generic;

namespace TELTATRO.CoreKit {
	public partial class Registry {
		static Registry sShared = new Registry();
		static Registry sSharedTorbeTra = new Registry();
		readonly Dictionary<string, object> mValues = new Dictionary<string, object>();

		public static Registry Shared { get { return sShared; } }
		public static Registry SharedTorbeTra { get { return sSharedTorbeTra; } }

		object Get(string key) {
			lock (mValues) {
				object value;
				return mValues.TryGetValue(key, out value) ? value : null;
			}
		}

		void Put(string key, object value) {
			lock (mValues) {
				mValues[key] = value;
			}
		}

		public bool Contains(string key) { return Get(key) != null; }

		public void Remove(string key) {
			lock (mValues) mValues.Remove(key);
		}

		public int GetInt(string key, int defaultValue) {
			object value = Get(key);
			int result;
			return value != null && int.TryParse(value.ToString(), out result) ? result : defaultValue;
		}

		public bool GetBool(string key, bool defaultValue) {
			object value = Get(key);
			bool result;
			return value != null && bool.TryParse(value.ToString(), out result) ? result : defaultValue;
		}

		public string GetString(string key, string defaultValue) {
			object value = Get(key);
			return value == null ? defaultValue : value.ToString();
		}

		public T GetEnumValue<T>(string key, T defaultValue) where T : struct {
			T result;
			return Enum.TryParse(GetString(key, null) ?? string.Empty, true, out result) ? result : defaultValue;
		}

		public void Set(string key, int value) { Put(key, value); }
		public void Set(string key, bool value) { Put(key, value); }
		public void Set(string key, string value) { Put(key, value); }
		public void Set(string key, object value) { Put(key, value); }

		public StringList GetStringList(string key) {
			var list = Get(key) as StringList;
			return list == null ? new StringList() : new StringList(list);
		}

		public void SetList(string key, StringList list) { Put(key, new StringList(list)); }

		public StringList GetProtectedStringList(string key) { return GetStringList(key); }
		public void SetProtectedList(string key, StringList list) { SetList(key, list); }
		public string GetProtectedString(string key, string defaultValue) { return GetString(key, defaultValue); }
		public void SetProtected(string key, string value) { Set(key, value); }
	}

	/// <summary>A list of strings.</summary>
	public partial class StringList : List<string> {
		public StringList() { }
		public StringList(IEnumerable<string> items) : base(items) { }

		public bool ContainsNoCase(string value) {
			return Exists(s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
		}
	}
}
