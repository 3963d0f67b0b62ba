// A stand-in for the maker's kit TELTATRO.SQLiteKit: the database wrapper of SqlKit on an SQLite file,
// through Mono.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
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

		/// <summary>Inserts the rows of the table into the table of the same name, column by column name.</summary>
		public void SqlInsert(DataTable table) {
			string columns = string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]"));
			string values = string.Join(", ", table.Columns.Cast<DataColumn>().Select((c, i) => "@p" + i));
			string sql = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", table.TableName, columns, values);
			foreach (DataRow row in table.Rows) {
				using (DbCommand command = CreateCommand(sql)) {
					for (int i = 0; i < table.Columns.Count; i++)
						AddWithValue(command, "p" + i, row.IsNull(i) ? null : row[i]);
					command.ExecuteNonQuery();
				}
			}
		}

		public override bool CheckTableExists(string table) {
			using (DbCommand command = CreateCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @table")) {
				AddWithValue(command, "table", table);
				return Convert.ToInt32(command.ExecuteScalar()) > 0;
			}
		}
	}
}
