#region Using Directives

using System;
using System.Runtime;

#endregion

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	using System;
	using System.Data.Common;
	using System.Data.SqlClient;
	using System.Runtime;
	using CoreKit;
	using SqlKit;
	using XmlKit;
	using AppKit;
	using SQLiteKit;

	/// <summary>
	///   Worker class that installs the database and associated tables.
	/// </summary>
	public class DatabaseInstaller : Controller, IDisposable, IDatabaseInstaller
	{
		#region Fields

		/// <summary>Connection to install.</summary>
		ServerRawSqlWrapper mServerWrapper;

		/// <summary>Server of database.</summary>
		string mServerName;

		/// <summary>Name of database to install.</summary>
		string mDatabaseName;

		/// <summary>Location of database to install.</summary>
		IUrl mDatabaseLocation;

		string mUsername;
		string mPassword;

		bool mTrustedAuthentication;
		bool mDisposed;
		bool mUserInstance;

		#endregion Fields

		#region Properties

		public IUrl ConnectionUrl
		{
			get;
			protected set;
		}

		/// <summary>
		///   The name of the server in which to create the database.
		/// </summary>
		/// <value>The name of the server in which to create the database.</value>
		public string ServerName
		{
			get { return mServerName; }
			set { mServerName = value; }
		}
		
		/// <summary>
		///   Whether the database is detached from the server after setup.
		/// </summary>
		/// <value>True to detach the database after setup.</value>
		public bool UserInstance
		{
			get { return mUserInstance; }
			set { mUserInstance = value; }
		}

		/// <summary>
		///   The name of the database to install. This the short name, not the path
		///   name of the database.
		/// </summary>
		/// <value>The name of the database to be installed</value>
		public string DatabaseName
		{
			get { return mDatabaseName; }
			set { mDatabaseName = value; }
		}

		/// <summary>
		///   The full path name of the database to install. This the path name of the
		///   database, not the short name.
		/// </summary>
		/// <value>The full path name of the database to be installed</value>
		public IUrl DatabaseLocation
		{
			get { return mDatabaseLocation; }
			set { mDatabaseLocation = value; }
		}

		public string Username
		{
			get { return mUsername; }
			set { mUsername = value; }
		}

		public string Password
		{
			get { return mPassword; }
			set { mPassword = value; }
		}

		public bool TrustedAuthentication
		{
			get { return mTrustedAuthentication; }
			set { mTrustedAuthentication = value; }
		}
		#endregion Properties

		#region Constructors

		//===============================================================
		// Constructors
		public DatabaseInstaller()
		{
		}
		#endregion Constructors

		#region Methods

		//
		// Dispose Pattern
		//===============================================================
		// Dispose

		private void Dispose(bool disposing)
		{
			// Dispose runs at most once. Later calls return here.
			if (mDisposed)
				return;
			mDisposed = true;
			if (disposing)
				Clear();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		//===============================================================
		// Clear
		protected virtual void Clear()
		{
			if (mServerWrapper != null)
			{
				mServerWrapper.Dispose();
				mServerWrapper = null;
			}
		}

		//===============================================================
		// DoThreadedJob
		public override object DoThreadedJob(object arg)
		{
			try
			{
				SetupDatabase();
			}
			catch (Exception ex)
			{
				// A failure is turned into an abort. The caller finds the real error in
				// ExecContext.LastException, not in the thrown exception.
				ExecContext.Abort = true;
				ExecContext.LastException = ex;
				throw new ThreadUserAbortedException();
			}
			return true;
		}

		//===============================================================
		// SetupDatabase
		public virtual void SetupDatabase()
		{
			mServerWrapper = new ServerRawSqlWrapper(ServerName);
			mServerWrapper.IntegratedSecurity = TrustedAuthentication;
			
			// Example: server "HOST\SQLEXPRESS" and database "LingoServerTM" give
			// "lingo:HOST/SQLEXPRESS/LingoServerTM". LingoConnectionDialog splits this form back
			// into server and database.
			ConnectionUrl = new Url(string.Format("lingo:{0}/{1}", ServerName.Replace("\\", "/"),DatabaseName));
			
			if (!TrustedAuthentication)
			{
				mServerWrapper.Username = Username;
				mServerWrapper.Password = Password;
				// With a SQL login, the user and password are also stored as URL arguments.
				ConnectionUrl.SetArgument("user", Username);
				ConnectionUrl.SetArgument("password", Password);
			}
			
			mServerWrapper.Connect();
			
			// An existing database is reused. Only a missing one is created.
			if (!mServerWrapper.CheckDatabaseExists(DatabaseName))
				CreateDatabase();
			
			// Runs on new and existing databases alike. Error 2714 from tables that already exist
			// is swallowed there.
			CreateTranslationMemoryTables();
			
			DatabaseWrapper dw;
			
			if (TrustedAuthentication)
				dw = new DatabaseWrapper(ServerName, DatabaseName);
			else
				dw = new DatabaseWrapper(ServerName, DatabaseName, Username, Password);
			// A separate wrapper opens the new database itself. The server wrapper stays connected
			// for the detach below.
			using (dw)
			{
				dw.ConnectIfNeeded();
				AddDefaultData(dw);
				AddFunctions(dw);
			}
			
			// Detaching comes last, after the data writes that go through the attached database.
			if (UserInstance)
				mServerWrapper.DetachDatabase(DatabaseName);
		}
		
		//===============================================================
		// CreateDatabase
		protected virtual void CreateDatabase()
		{
			mServerWrapper.CreateDatabase(DatabaseName, null);
		}
		//===============================================================
		// AddDefaultData
		protected void AddDefaultData(DatabaseWrapper dw)
		{
			// Any SqlException from either insert is swallowed and setup continues. If the
			// languages fail, the schema version is not written.
			try
			{
				AddLanguages(dw);
				AddSchemaVersion(dw, GlobalVariables.TranslationMemoryVersion);
			}
			catch (SqlException)
			{
			}
		}

		//===============================================================
		// AddSchemaVersion
		protected void AddSchemaVersion(DatabaseWrapper dw, int version)
		{
			string sql = "INSERT INTO [Admin] ([SchemaVersion]) VALUES (@version)";

			dw.ConnectIfNeeded();

			dw.BeginTransaction();
			using (DbCommand cmd = dw.CreateCommand(sql))
			{
				dw.AddWithValue(cmd, "version", version);
				cmd.ExecuteNonQuery();
			}
			dw.CommitTransaction();
		}
		//===============================================================
		// AddLanguages
		private void AddLanguages(DatabaseWrapper dw)
		{
			string sql =
				"INSERT INTO [Languages] ([Code], [EnglishName], [NativeName]) VALUES (@code, @english, @native)";

			dw.ConnectIfNeeded();

			dw.BeginTransaction();
			foreach (XmlLanguage language in XmlLanguageManager.Shared)
			{
				// The "none" code is skipped, so it never becomes a row in Languages.
				if (language.Code != "none")
				{
					using (DbCommand cmd = dw.CreateCommand(sql))
					{
						dw.AddWithValue(cmd, "code", language.Code);
						dw.AddWithValue(cmd, "english", language.Language);
						dw.AddWithValue(cmd, "native", language.Language);
						cmd.ExecuteNonQuery();
					}
				}
			}
			dw.CommitTransaction();
		}

		//===============================================================
		// AddFunctions
		protected void AddFunctions(IDatabaseWrapper dw)
		{
		}

		//===============================================================
		// CreateTranslationMemoryTables
		protected virtual void CreateTranslationMemoryTables()
		{
			IUrl sqlUrl = new Url("resources:SqlScripts/CreateLingoTables.sql");
			try
			{
				mServerWrapper.ExecuteSqlNonQuery(sqlUrl, DatabaseName);
			}
			catch (SqlException ex)
			{
				// 2714: there is already an object of that name, the database has its tables
				if (ex.Number != 2714)
					throw;
			}
		}
		#endregion Methods
	}
}
