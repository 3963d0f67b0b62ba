// A stand-in for the maker's kit TELTATRO.SqlKit: small SQL helpers.
using System;

namespace TELTATRO.SqlKit {
	public static class SqlHelpers {
		/// <summary>The name of this machine's SQL Server Express instance.</summary>
		public static string DetermineLocalServerName() {
			return Environment.MachineName + "\\SQLEXPRESS";
		}

		/// <summary>A wildcard pattern (* and ?) as a LIKE pattern (% and _).</summary>
		public static string WildcardToSqlLike(string wildcard) {
			return (wildcard ?? string.Empty).Replace('*', '%').Replace('?', '_');
		}

		public static int GetValueInt(object value, int defaultValue) {
			if (value == null || value == DBNull.Value)
				return defaultValue;
			try {
				return Convert.ToInt32(value);
			} catch (FormatException) {
				return defaultValue;
			}
		}
	}
}
