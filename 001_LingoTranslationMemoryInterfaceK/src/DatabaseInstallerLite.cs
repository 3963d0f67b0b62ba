/*
 * Installs a SQLite translation memory without connecting to a server or running scripts. It
 * copies a bundled template database to the file named by DatabaseName, then inserts the default
 * rows through the inherited AddDefaultData.
 */
#region Using Directives

using System.Runtime;

#endregion

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	using System.Runtime;
	using CoreKit;
	using TELTATRO.SqlKit;
	using TELTATRO.SQLiteKit;

	/// <summary>
	///   Worker class that installs the database and associated tables.
	/// </summary>
	public class DatabaseInstallerLite : DatabaseInstaller
	{
		#region Constructors

		//===============================================================
		// Constructors
		public DatabaseInstallerLite()
		{
		}
		#endregion Constructors

		#region Methods
		//===============================================================
		// SetupDatabase
		public override void SetupDatabase()
		{
			IUrl sqlStreamUrl = new Url("resources:Templates/TM_Template.db");
			// DatabaseName is used here as the target file path, not a short name, and that same
			// Url becomes ConnectionUrl.
			IUrl targetDbUrl = new Url(DatabaseName);
			
			ConnectionUrl = targetDbUrl;
			
			FileSystem.Shared.CopyFile(sqlStreamUrl, targetDbUrl);
			
			SQLiteDatabaseWrapper db = new SQLiteDatabaseWrapper(targetDbUrl);
			using(db)
			{
				// The wrapper is connected before AddDefaultData inserts the languages and the
				// schema version.
				db.ConnectIfNeeded();
				AddDefaultData(db);
			}
		}
		//===============================================================
		// CreateDatabase
		protected override void CreateDatabase()
		{
		}
		#endregion Methods
	}
}
