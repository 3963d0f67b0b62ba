/*
 * Brings a database schema up to a target version by running SQL migration scripts against its
 * server, one version step at a time. For each step it collects the matching script files from the
 * migrations resource folder. It replaces two placeholder macros in each script with the database
 * name and a file path, then executes the script over one shared server connection. When every
 * step has finished, the new version is recorded on the wrapper if it is a Lingo translation
 * memory wrapper.
 */
using System;
using System.Linq;
using System.Diagnostics.Contracts;
using System.Windows.Forms;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;

using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.SqlKit;
using TELTATRO.AppKit;
using TELTATRO.SQLiteKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit {
	public class DatabaseUpdater {
		public DatabaseUpdater() { }


		/// <summary>Runs the sql migration scripts that take the database
		/// from currentVersion up to destinationVersion, one version at a time.</summary>
		/// <param name="currentVersion">the schema version the database has now.</param>
		/// <param name="destinationVersion">database should be this version.</param>
		public void UpdateSchema(DatabaseWrapper db, int currentVersion, int destinationVersion) {
			// The default supplies this assembly URL, whose file-system path replaces the
			// assembly-path macro in every script.
			UpdateSchema(db, currentVersion, destinationVersion, new Url("app:TELTATRO.StoredProcedureKit.dll"));
		}

		public void UpdateSchema(DatabaseWrapper db, int currentVersion, int destinationVersion, IUrl storedProcedure) {
			if (currentVersion > destinationVersion)
				throw new ArgumentOutOfRangeException("currentVersion");

			const string DATABASE_DIR_MACRO = "%%%ASSEMBLY_PATH%%%";
			const string DATABASE_RENAME_MACRO = "%%%DATABASE_NAME%%%";
			string assemblyPath = storedProcedure.ToFileSystemPath();

			using (ServerRawSqlWrapper master = new ServerRawSqlWrapper(db.ServerName)) {
				master.Connect();

				Url migrationsFolder = new Url("resources:Migrations/");
				// Each step i looks for scripts named "{i}_{i+1}*.sql". For example, 3 to 5 runs
				// the "3_4*.sql" scripts, then the "4_5*.sql" scripts. When the two versions are
				// equal the loop runs zero times, but the server connection is still opened.
				for (int i = currentVersion; i < destinationVersion; i++) {
					string migrationOriginPattern = string.Format("{0}_{1}*.sql", i, i + 1);

					var migrationScripts = FileSystem.Shared.CollectFiles(migrationsFolder, migrationOriginPattern, FileTreeOperation.None);
					foreach (Url script in migrationScripts) {
						if (!script.DoesFileExist())
							throw new ApplicationException();

						using (var sr = new System.IO.StreamReader(script.ToFileSystemPath())) {
							var sql = sr.ReadToEnd().Replace(DATABASE_RENAME_MACRO, db.Name).Replace(DATABASE_DIR_MACRO, assemblyPath);
							master.ExecuteSqlNonQuery(sql);
						}
					}
				}
			}

			// The version is written only after every script ran without throwing, so a failed
			// script leaves the recorded version unchanged.
			if (db is LingoTranslationMemoryDatabaseWrapper) {
				var lingodb = db as LingoTranslationMemoryDatabaseWrapper;
				lingodb.SchemaVersion = destinationVersion;
			}
		}
	}
}
