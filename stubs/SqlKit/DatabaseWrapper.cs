// A stand-in for the maker's kit TELTATRO.SqlKit: a database wrapper over ADO.NET. This base speaks to SQL Server
// through System.Data.SqlClient; SQLiteKit's SQLiteDatabaseWrapper overrides the connection for SQLite files.
// It keeps one main connection, the current transaction (commands made on its connection join it), and adds
// command parameters by name without the '@'.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit {
	public class DatabaseWrapper : IDatabaseWrapper, IDisposable {
		protected DbConnection mConnection;
		DbTransaction mTransaction;
		readonly string mConnectionString;

		#region Constructors
		protected DatabaseWrapper() { }

		/// <summary>A database file attached to a local server.</summary>
		public DatabaseWrapper(string server, IUrl mdfFile) {
			ServerName = server;
			Name = mdfFile.NameWithoutExtension;
			mConnectionString = string.Format("Data Source={0};AttachDbFilename={1};Integrated Security=True", server, mdfFile.ToFileSystemPath());
		}

		public DatabaseWrapper(string server, string database) {
			ServerName = server;
			Name = database;
			mConnectionString = string.Format("Data Source={0};Initial Catalog={1};Integrated Security=True", server, database);
		}

		public DatabaseWrapper(string server, string database, string user, string password) {
			ServerName = server;
			Name = database;
			Password = password;
			mConnectionString = string.IsNullOrEmpty(user) ? string.Format("Data Source={0};Initial Catalog={1};Integrated Security=True", server, database)
				: string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", server, database, user, password);
		}
		#endregion

		#region Properties
		public string ServerName { get; protected set; }
		public string Name { get; protected set; }
		public string Password { get; protected set; }
		public bool Pooling { get; set; }
		public Exception LastException { get; protected set; }
		public int LastFullCount { get; set; }
		public DbConnection Connection { get { return mConnection; } }
		public DbTransaction Transaction { get { return mTransaction; } }
		#endregion

		#region Connection
		/// <summary>Makes a new connection, not yet open.</summary>
		public virtual DbConnection CreateConnection() {
			return new SqlConnection(mConnectionString + (Pooling ? "" : ";Pooling=False"));
		}

		public bool TryConnect() {
			try {
				Close();
				mConnection = CreateConnection();
				if (mConnection.State != ConnectionState.Open)
					mConnection.Open();
				return true;
			} catch (Exception e) {
				LastException = e;
				mConnection = null;
				return false;
			}
		}

		public virtual void Connect() {
			if (!TryConnect())
				throw LastException;
		}

		public bool ConnectIfNeeded() {
			if (mConnection != null && mConnection.State == ConnectionState.Open)
				return true;
			return TryConnect();
		}

		public void Close() {
			if (mConnection == null)
				return;
			mTransaction = null;
			mConnection.Dispose();
			mConnection = null;
		}

		public void Dispose() {
			Close();
		}
		#endregion

		#region Transactions
		public DbTransaction BeginTransaction() {
			ConnectIfNeeded();
			if (mTransaction == null)
				mTransaction = mConnection.BeginTransaction();
			return mTransaction;
		}

		public void CommitTransaction() {
			if (mTransaction == null)
				return;
			mTransaction.Commit();
			mTransaction = null;
		}

		public virtual void RollBackTransaction() {
			if (mTransaction == null)
				return;
			mTransaction.Rollback();
			mTransaction = null;
		}
		#endregion

		#region Commands
		/// <summary>A command on the connection; it joins the current transaction when on its connection.</summary>
		public DbCommand CreateCommand(string sql, DbConnection connection) {
			DbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			if (mTransaction != null && mTransaction.Connection == connection)
				command.Transaction = mTransaction;
			return command;
		}

		public DbCommand CreateCommand(string sql) {
			ConnectIfNeeded();
			return CreateCommand(sql, mConnection);
		}

		/// <summary>Adds the parameter @name; null is stored as NULL and an enum as its number.</summary>
		public virtual void AddWithValue(DbCommand command, string name, object value) {
			DbParameter parameter = command.CreateParameter();
			parameter.ParameterName = "@" + name;
			if (value != null && value.GetType().IsEnum)
				value = Convert.ToInt32(value);
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}

		public virtual bool CheckTableExists(string table) {
			using (DbCommand command = CreateCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @table")) {
				AddWithValue(command, "table", table);
				return Convert.ToInt32(command.ExecuteScalar()) > 0;
			}
		}

		/// <summary>Searches the database; a wrapper of a kind of database says how.</summary>
		public virtual XmlDocument Search(string filter) {
			return null;
		}
		#endregion
	}
}
