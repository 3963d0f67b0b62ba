// A stand-in for the maker's kit TELTATRO.SqlKit: plain SQL on a SQL Server's master database (create, drop,
// attach, run scripts), through System.Data.SqlClient. SQL Server does not run on these machines: there,
// TryConnect answers false, after a short connect timeout (SqlClient tries again until the timeout is up).
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit {
	public class ServerRawSqlWrapper : IDisposable {
		/// <summary>Seconds a connection to the server may take: a server that does not answer is known at once.</summary>
		const int ConnectTimeoutSeconds = 1;

		SqlConnection mConnection;

		public ServerRawSqlWrapper(string server) {
			Server = server;
			IntegratedSecurity = true;
		}

		public string Server { get; private set; }
		public bool IntegratedSecurity { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public Exception LastException { get; private set; }

		string ConnectionString {
			get {
				var builder = new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = "master", ConnectTimeout = ConnectTimeoutSeconds };
				if (IntegratedSecurity)
					builder.IntegratedSecurity = true;
				else {
					builder.UserID = Username ?? string.Empty;
					builder.Password = Password ?? string.Empty;
				}
				return builder.ToString();
			}
		}

		public void Connect() {
			if (mConnection != null && mConnection.State == ConnectionState.Open)
				return;
			mConnection = new SqlConnection(ConnectionString);
			mConnection.Open();
		}

		public bool TryConnect() {
			try {
				Connect();
				return true;
			} catch (Exception e) {
				LastException = e;
				mConnection = null;
				return false;
			}
		}

		object Scalar(string sql, string name, object value) {
			Connect();
			using (var command = new SqlCommand(sql, mConnection)) {
				if (name != null)
					command.Parameters.AddWithValue(name, value);
				return command.ExecuteScalar();
			}
		}

		public bool CheckDatabaseExists(string database) {
			return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM sys.databases WHERE name = @name", "@name", database)) > 0;
		}

		/// <summary>Creates the database, in the given folder when one is given.</summary>
		public void CreateDatabase(string database, string folder) {
			string sql = string.IsNullOrEmpty(folder) ? string.Format("CREATE DATABASE [{0}]", database)
				: string.Format("CREATE DATABASE [{0}] ON (NAME = [{0}], FILENAME = '{1}')", database, Path.Combine(folder, database + ".mdf"));
			ExecuteSqlNonQuery(sql);
		}

		public void DetachDatabase(string database) {
			ExecuteSqlNonQuery(string.Format("EXEC sp_detach_db [{0}]", database));
		}

		public void DropDatabase(string database) {
			ExecuteSqlNonQuery(string.Format("DROP DATABASE [{0}]", database));
		}

		public void ExecuteSqlNonQuery(string sql) {
			Connect();
			foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)) {
				if (batch.Trim().Length == 0)
					continue;
				using (var command = new SqlCommand(batch, mConnection))
					command.ExecuteNonQuery();
			}
		}

		/// <summary>Runs a script in the given database.</summary>
		public void ExecuteSqlNonQuery(IUrl script, string database) {
			ExecuteSqlNonQuery(string.Format("USE [{0}]\nGO\n", database) + File.ReadAllText(script.ToFileSystemPath()));
		}

		public void Dispose() {
			if (mConnection != null)
				mConnection.Dispose();
			mConnection = null;
		}
	}
}
