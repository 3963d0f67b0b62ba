// A stand-in for the maker's kit TELTATRO.SQLiteKit: the database wrapper of SqlKit on an SQLite file,
// through Mono.Data.Sqlite.
using System;
using System.Data.Common;
using Mono.Data.Sqlite;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;

namespace TELTATRO.SQLiteKit {
	public class SQLiteDatabaseWrapper : DatabaseWrapper {
		public SQLiteDatabaseWrapper(IUrl file) {
			SourceUrl = file;
			ServerName = file.ToFolderPath();
			Name = file.NameWithoutExtension;
		}

		public IUrl SourceUrl { get; private set; }

		public override DbConnection CreateConnection() {
			return new SqliteConnection(string.Format("Data Source={0};Version=3;Default Timeout=30", SourceUrl.ToFileSystemPath()));
		}

		/// <summary>The id of the last row inserted on the connection.</summary>
		protected int GetLastIdentity(DbConnection connection) {
			using (DbCommand command = CreateCommand("SELECT last_insert_rowid()", connection))
				return Convert.ToInt32(command.ExecuteScalar());
		}

		public override bool CheckTableExists(string table) {
			using (DbCommand command = CreateCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @table")) {
				AddWithValue(command, "table", table);
				return Convert.ToInt32(command.ExecuteScalar()) > 0;
			}
		}
	}
}
