/*
 * Models connections to translation memory databases. The base class keeps the connection URL, a
 * read-only flag and a rank, and reads the user and password from arguments on that URL. Two
 * subclasses do the real connecting: one opens a "db" file through a Lite wrapper; the other uses
 * SQL Server, either attaching an "mdf" file on the local server or opening a named server and
 * database with credentials. In each subclass, Connect first checks that the database exists, then
 * creates a pooled wrapper only if none is held, and then opens it. AssureConnection reopens a
 * closed connection, and TryConnect turns exceptions into false.
 */
namespace TELTATRO.LingoTranslationMemoryInterfaceKit {
    using System;
    using System.Data;
    using System.Windows.Forms;

    using TELTATRO.CoreKit;
    using TELTATRO.AppKit;
    using System.Data.Common;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// The subclasses override DatabaseWrapper, LingoDatabaseWrapper, Connect and AssureConnection;
    /// the base versions of these throw NotImplementedException.
    /// </summary>
    public class TranslationMemoryConnection : ITranslationMemoryConnection {
        IUrl mConnectionUrl;
        public IUrl ConnectionUrl {
            get { return mConnectionUrl; }
            protected set { mConnectionUrl = value; }
        }

        /// <summary>
        /// Unlike Username and Password, these two properties read ConnectionUrl without a null
        /// check, so a URL must be set before they are read.
        /// </summary>
        public virtual string DatabaseName {
            get { return ConnectionUrl.GetDatabaseName(); }
        }
        public string ServerName {
            get { return ConnectionUrl.GetServerName(); }
        }
        /// <summary>
        /// Stored as the "user" argument of the URL. It returns null when there is no URL or no
        /// such argument, and the setter does nothing when there is no URL.
        /// </summary>
        public string Username {
            get { return ConnectionUrl == null ? null : ConnectionUrl.GetArgument("user", null); }
            protected set {
                if (ConnectionUrl == null) return;
                ConnectionUrl.SetArgument("user", value);
            }
        }
        public string Password {
            get { return ConnectionUrl == null ? null : ConnectionUrl.GetArgument("password", null); }
            protected set {
                if (ConnectionUrl == null) return;
                ConnectionUrl.SetArgument("password", value);
            }
        }
        public virtual IDatabaseWrapper DatabaseWrapper {
            get { throw new NotImplementedException(); }
        }

        bool mIsReadonly;
        public bool IsReadOnly {
            get { return mIsReadonly; }
        }

        int mRank;
        public int Rank {
            get { return mRank; }
        }

        internal virtual ILingoTranslationMemoryDatabaseWrapper LingoDatabaseWrapper {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        internal virtual bool NeedsSchemaUpdate {
            get { return false; }
        }

        /// <summary>
        /// A URL with an empty folder path is treated as a bare name and placed under the
        /// translation memory location. A rank that does not parse as an integer, including null,
        /// becomes -1; for example "2" gives 2, and "abc" gives -1.
        /// </summary>
        public TranslationMemoryConnection(IUrl connection, bool isReadonly, string rank = null) {
            if (connection != null && connection.ToFolderPath() == "") {
                mConnectionUrl = LingoTranslationMemoryController.TMLocation.AddFile(connection.ToString());
            } else {
                mConnectionUrl = connection;
            }
            this.mIsReadonly = isReadonly;

            if (!(int.TryParse(rank, out mRank))) mRank = -1;
        }

        /// <summary>
        /// Replaces the URL before the virtual Connect runs, so the override connects to the new
        /// location.
        /// </summary>
        public void Connect(IUrl url, ExecContext context)
        {
            mConnectionUrl = url;
            Connect(context);
        }

        public virtual void Connect(ExecContext context)
        {
            throw new NotImplementedException();
        }

        internal virtual bool AssureConnection(ExecContext context)
        {
            throw new NotImplementedException();
        }

        public virtual bool Disconnect(ExecContext context)
        {
            this.LingoDatabaseWrapper.DisconnectWrapper();

            return true;
        }

        /// <summary>
        /// Any exception from Connect is swallowed and yields false. Connect can also return
        /// without throwing yet leave no wrapper, so success is judged by whether a wrapper exists
        /// afterwards.
        /// </summary>
        public virtual bool TryConnect(ExecContext context) {
            if (this.ConnectionUrl == null) return false;

            try {
                this.Connect(context);
            }
            catch (Exception) { return false; }

            return this.DatabaseWrapper != null;
        }

        public virtual DialogResult RunConnectionDialog(Control refw) {
            throw new NotImplementedException("Make this abstract.");
        }

        public override string ToString()
        {
            // Without a URL, the result falls back to the default object text.
            if (ConnectionUrl == null) return base.ToString();
            return TranslationMemoryController.DisplayString(ConnectionUrl);
        }
    }

    /// <summary>
    /// File-based variant: a database "exists" when the file at the connection URL exists, and only
    /// URLs with a "db" extension get a wrapper.
    /// </summary>
    public class LingoTranslationMemoryConnectionLite : TranslationMemoryConnection {
        public override IDatabaseWrapper DatabaseWrapper {
            get {
                return this.LingoDatabaseWrapper;
            }
        }

        protected DbConnection Connection {
            get {
                if (LingoDatabaseWrapper == null) return null;
                
                if (LingoDatabaseWrapper.Connection != null) {
                    var state = LingoDatabaseWrapper.Connection.State; 
                }
                return LingoDatabaseWrapper.Connection;
            }
        }

        /// <summary>
        /// The extension is removed from the URL before the database name is taken from it.
        /// </summary>
        public override string DatabaseName {
            get { return ConnectionUrl.RemoveExtension().GetDatabaseName(); }
        }

        static string smLocalServer;
        static string LocalServer {
            get {
                if (string.IsNullOrEmpty(smLocalServer)) smLocalServer = TELTATRO.SqlKit.SqlHelpers.DetermineLocalServerName();
                return smLocalServer;
            }
        }

        public bool UseTrustedAuthentication {
            get { return string.IsNullOrEmpty(this.Username); }
        }

        /// <summary>
        /// Returns null when there is no wrapper; otherwise it expects the wrapper to hold a
        /// Connection object.
        /// </summary>
        protected string ConnectionString {
            get {
                if (DatabaseWrapper == null) return null;
                return LingoDatabaseWrapper.Connection.ConnectionString;
            }
        }

        internal override ILingoTranslationMemoryDatabaseWrapper LingoDatabaseWrapper { get; set; }

        internal override bool NeedsSchemaUpdate {
            get {
                if (LingoDatabaseWrapper == null) return false;
                return LingoDatabaseWrapper.NeedsSchemaUpdate;
            }
        }

        /// <summary>
        /// True when the opened database's schema is newer than the version this application
        /// expects. Because SchemaVersion reads the wrapper directly, this needs a wrapper.
        /// </summary>
        internal bool IsFutureVersion {
            get { return SchemaVersion > GlobalVariables.TranslationMemoryVersion; }
        }

        public int SchemaVersion {
            get {
                return LingoDatabaseWrapper.SchemaVersion;
            }
        }

        public LingoTranslationMemoryConnectionLite(IUrl connection, bool isReadonly, string rank = null)
            : base(connection, isReadonly, rank) {
        }

        /// <summary>
        /// The existence check comes first. If the file is missing and an older wrapper is held,
        /// that wrapper's last exception is copied into the context, the wrapper is dropped, and
        /// the exception is rethrown. If the file is missing and no wrapper is held, an
        /// ApplicationException is thrown instead.
        /// </summary>
        public override void Connect(ExecContext context)
        {
            if (!this.DoesDatabaseExist) {
                if (LingoDatabaseWrapper != null) {
                    context.LastException = LingoDatabaseWrapper.LastException;
                    LingoDatabaseWrapper = null;
                    throw context.LastException;
                } else
                    throw new ApplicationException("No such database.");
            }

            if (DatabaseWrapper == null) {
                if (this.ConnectionUrl == null) return;

                if (this.ConnectionUrl.HasExtensionIn("db")) {
                    var url = new Url(this.ConnectionUrl.ToString().Replace("lingo:", "file:///"));
                    LingoDatabaseWrapper = new LingoTranslationMemoryDatabaseWrapperLite(url);
                }
                else {
                    Contract.Assert(false);
                }

                // Pooling is set only on a newly created wrapper; an existing wrapper is reused as
                // it is.
                LingoDatabaseWrapper.Pooling = true;
            }

            if (LingoDatabaseWrapper.Connection != null && 
                LingoDatabaseWrapper.Connection.State == System.Data.ConnectionState.Open)
                return;

            // A failed open throws nothing here. Clearing the wrapper is how AssureConnection and
            // the base TryConnect learn of the failure.
            if (!LingoDatabaseWrapper.TryConnect()) LingoDatabaseWrapper = null;
        }

        /// <summary>
        /// There are two paths. With no wrapper, it calls Connect, whose exceptions propagate, and
        /// then accepts either Open or Connecting. With an existing wrapper, it reopens it if its
        /// connection is missing or not Open, and then requires Open.
        /// </summary>
        internal override bool AssureConnection(ExecContext context)
        {
            if (DatabaseWrapper == null) {
                Connect(context);
                if (DatabaseWrapper == null) return false;
                if (LingoDatabaseWrapper.Connection == null) return false;
                return LingoDatabaseWrapper.Connection.State == ConnectionState.Open ||
                    LingoDatabaseWrapper.Connection.State == ConnectionState.Connecting;
            } else {
                if (LingoDatabaseWrapper.Connection == null || 
                    LingoDatabaseWrapper.Connection.State != ConnectionState.Open)
                    if (!(LingoDatabaseWrapper.TryConnect())) return false;
            }

            return LingoDatabaseWrapper.Connection.State == ConnectionState.Open;
        }


        /// <summary>
        /// Both the server name and the database name taken from the URL must be non-empty before
        /// the file is checked.
        /// </summary>
        private bool DoesDatabaseExist {
            get {
                if (string.IsNullOrEmpty(ServerName)) return false;
                if (string.IsNullOrEmpty(DatabaseName)) return false;
                return CheckDatabaseExists(ConnectionUrl);
            }
        }

        private bool CheckDatabaseExists(IUrl fileLocation) {
            return FileSystem.Shared.DoesFileExist(fileLocation);
        }


        /// <summary>
        /// Checking the file first lets a missing file return false without going through the
        /// exception path in Connect.
        /// </summary>
        public override bool TryConnect(ExecContext context)
        {
            if (this.ConnectionUrl == null) return false;
            if (!CheckDatabaseExists(this.ConnectionUrl)) return false;

            return base.TryConnect(context);
        }

        /// <summary>
        /// Shows no dialog: it returns OK if the file exists and Abort otherwise.
        /// </summary>
        public override DialogResult RunConnectionDialog(Control refw) {
            if (CheckDatabaseExists(ConnectionUrl)) return DialogResult.OK;
            return DialogResult.Abort;
        }
    }

    /// <summary>
    /// SQL Server variant: existence is asked of the server over a separate connection, and
    /// failures are reported through the context or rethrown.
    /// </summary>
    public class LingoTranslationMemoryConnection : TranslationMemoryConnection {
        public override IDatabaseWrapper DatabaseWrapper {
            get
            {
                return this.LingoDatabaseWrapper;
            }
        }

        protected DbConnection Connection {
            get {
                if (LingoDatabaseWrapper == null) return null;

                if (LingoDatabaseWrapper.Connection != null) {
                    var state = LingoDatabaseWrapper.Connection.State; 
                }
                return LingoDatabaseWrapper.Connection;
            }
        }

        static string smLocalServer;
        /// <summary>
        /// Found once and cached in a static field shared by every instance; it is looked up again
        /// only if the cached value is null or empty. Connect uses it as the server for "mdf"
        /// files.
        /// </summary>
        static string LocalServer {
            get {
                if (string.IsNullOrEmpty(smLocalServer)) smLocalServer = TELTATRO.SqlKit.SqlHelpers.DetermineLocalServerName();
                return smLocalServer;
            }
        }

        /// <summary>
        /// With no username the server check uses integrated security; otherwise the URL's user and
        /// password are passed.
        /// </summary>
        public bool UseTrustedAuthentication {
            get { return string.IsNullOrEmpty(this.Username); }
        }

        protected string ConnectionString {
            get {
                if (DatabaseWrapper == null) return null;
                return LingoDatabaseWrapper.Connection.ConnectionString;
            }
        }

        internal override ILingoTranslationMemoryDatabaseWrapper LingoDatabaseWrapper { get; set; }

        internal override bool NeedsSchemaUpdate {
            get {
                if (LingoDatabaseWrapper == null) return false;
                return LingoDatabaseWrapper.NeedsSchemaUpdate;
            }
        }

        internal bool IsFutureVersion {
            get { return SchemaVersion > GlobalVariables.TranslationMemoryVersion; }
        }

        public int SchemaVersion {
            get {
                return LingoDatabaseWrapper.SchemaVersion;
            }
        }

        private bool DoesDatabaseExist {
            get {
                if (string.IsNullOrEmpty(ServerName)) return false;
                if (string.IsNullOrEmpty(DatabaseName)) return false;
                return CheckDatabaseExists(ServerName, DatabaseName);
            }
        }

        public LingoTranslationMemoryConnection(IUrl connection, bool isReadonly, string rank = null)
            : base(connection, isReadonly, rank) {
        }

        /// <summary>
        /// An "mdf" URL is attached on the local server using its file URL; any other URL opens
        /// ServerName and DatabaseName with the URL's credentials.
        /// </summary>
        public override void Connect(ExecContext context)
        {
            if (!this.DoesDatabaseExist) {
                if (LingoDatabaseWrapper != null) {
                    context.LastException = LingoDatabaseWrapper.LastException;
                    LingoDatabaseWrapper = null;
                    throw context.LastException;
                } else
                    throw new ApplicationException("No such database.");
            }

            if (DatabaseWrapper == null) {
                if (this.ConnectionUrl == null) return;

                if (this.ConnectionUrl.HasExtensionIn("mdf")) {
                    var url = new Url(this.ConnectionUrl.ToString().Replace("lingo:", "file:///"));
                    LingoDatabaseWrapper = new LingoTranslationMemoryDatabaseWrapper(LocalServer, url);
                }
                else {
                    LingoDatabaseWrapper = new LingoTranslationMemoryDatabaseWrapper( ServerName, DatabaseName, Username, Password);
                }

                LingoDatabaseWrapper.Pooling = true;
            }

            if (LingoDatabaseWrapper.Connection != null && 
                LingoDatabaseWrapper.Connection.State == System.Data.ConnectionState.Open)
                return;

            // When the open fails, the server itself is probed. If the server is reachable, the
            // problem lies with the database, so the wrapper's exception is thrown. If the server
            // is unreachable, the exception is stored in the context and the wrapper is cleared
            // without throwing.
            if (!LingoDatabaseWrapper.TryConnect()) {
                using (var server = new TELTATRO.SqlKit.ServerRawSqlWrapper(this.ServerName)) {
                    if (server.TryConnect())
                        throw LingoDatabaseWrapper.LastException;
                    else {
                        context.LastException = LingoDatabaseWrapper.LastException;
                        LingoDatabaseWrapper = null;
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same two paths as the file-based variant.
        /// </summary>
        internal override bool AssureConnection(ExecContext context)
        {
            if (DatabaseWrapper == null) {
                Connect(context);
                if (DatabaseWrapper == null) return false;
                return LingoDatabaseWrapper.Connection.State == ConnectionState.Open ||
                    LingoDatabaseWrapper.Connection.State == ConnectionState.Connecting;
            } else {
                if (LingoDatabaseWrapper.Connection == null || 
                    LingoDatabaseWrapper.Connection.State != ConnectionState.Open)
                    if (!(LingoDatabaseWrapper.TryConnect())) return false;
            }

            return LingoDatabaseWrapper.Connection.State == ConnectionState.Open;
        }


        /// <summary>
        /// Opens a short-lived server connection, disposed on exit, and returns false if that
        /// connection cannot be made.
        /// </summary>
        private bool CheckDatabaseExists(string server, string db) {
            using (var serverWrapper = new TELTATRO.SqlKit.ServerRawSqlWrapper(server)) {
                if (!this.UseTrustedAuthentication) {
                    serverWrapper.IntegratedSecurity = false;
                    serverWrapper.Username = this.Username;
                    serverWrapper.Password = this.Password;
                }
                if (!serverWrapper.TryConnect()) return false;
                return serverWrapper.CheckDatabaseExists(db);
            }
        }

        public override bool TryConnect(ExecContext context)
        {
            if (this.ConnectionUrl == null) return false;
            // Reads the server and database names straight from the URL and confirms the database
            // exists before Connect is attempted.
            if (!CheckDatabaseExists(this.ConnectionUrl.GetServerName(), this.ConnectionUrl.GetDatabaseName())) return false;
            return base.TryConnect(context);
        }

        /// <summary>
        /// Cancelling the first dialog returns at once and leaves the URL unchanged; any other
        /// result replaces ConnectionUrl with the dialog's choice.
        /// </summary>
        public override DialogResult RunConnectionDialog(Control refw) {
            using (var dialog = new LingoConnectionDialog()) {
                var result = dialog.Run(refw);
                if (result == DialogResult.Cancel) return result;
                ConnectionUrl = dialog.ConnectionUrl;

                using (var tdlg = new TELTATRO.AppKit.ThreadProgressDialog()) {
                    bool goodDb = false;
                    tdlg.AssureLocalizedStrings();
                    tdlg.Text = "Connecting...";
                    tdlg.AbortBackgroundThreadOnCancel = true;
                    tdlg.EnableWhileBackgroundThreadRunningTimer = false;
                    // The background job writes goodDb, which is read only after Run returns. A
                    // failed test clears the URL and returns Abort, whatever result the progress
                    // dialog gave.
                    tdlg.BackgroundJob += (s, e) => {
                        goodDb = TryConnect(tdlg.ExecContext);
                    };
                    result = tdlg.Run(refw);
                    if (goodDb == false) {
                        ConnectionUrl = null;
                        return DialogResult.Abort;
                    }

                    if (result != DialogResult.OK) return result;
                } // dlg is disposed here.
                // The schema check runs after the progress dialog is disposed. Afterwards, if this
                // connection is not open, the result is Abort; if the check returned no
                // connection, it is Cancel.
                var resultConnection = CurrentProviderDialog.CheckSchema(this, refw);
                if (this.Connection == null || this.Connection.State != ConnectionState.Open) {
                    ConnectionUrl = null;
                    result = DialogResult.Abort;
                    return result;
                }

                if (resultConnection == null) return DialogResult.Cancel;
                // If the schema check returned a connection at a different URL, this object takes
                // that URL and its wrapper.
                if (!this.ConnectionUrl.Equals(resultConnection.ConnectionUrl)) {
                    ConnectionUrl = resultConnection.ConnectionUrl;
                    this.LingoDatabaseWrapper = (resultConnection.DatabaseWrapper as LingoTranslationMemoryDatabaseWrapper);
                }

                return result;
            }
        }
    }
}
