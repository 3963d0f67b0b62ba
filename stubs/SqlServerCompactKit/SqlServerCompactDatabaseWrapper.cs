// A stand-in for the maker's kit TELTATRO.SqlServerCompactKit, plain: SQL Server Compact is a Windows library that is
// not here; connecting says so (NotSupportedException), and the legacy cache import that uses it reports that.
using System;
using System.Data.Common;
using TELTATRO.CoreKit;

namespace TELTATRO.SqlServerCompactKit {
	public class SqlServerCompactDatabaseWrapper : IDisposable {
		public SqlServerCompactDatabaseWrapper(IUrl database) {
			SourceUrl = database;
		}

		public IUrl SourceUrl { get; private set; }

		static NotSupportedException NotHere() {
			return new NotSupportedException("SQL Server Compact databases (.liprjdb) cannot be read on this platform.");
		}

		public void Connect() { throw NotHere(); }
		public DbConnection CreateConnection() { throw NotHere(); }
		public DbCommand CreateCommand(string sql, DbConnection connection) { throw NotHere(); }
		public DbDataAdapter CreateAdapter(DbCommand command) { throw NotHere(); }
		public void Dispose() { }
	}
}
