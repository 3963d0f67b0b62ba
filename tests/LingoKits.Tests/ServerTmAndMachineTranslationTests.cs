/*
 * Exercises the translation-memory server code and two machine-translation clients without any
 * real server. For the server steps, each test uses a loopback port that nothing listens on, so
 * every connection attempt is refused quickly and each step goes down its failure path. Connection
 * dialogs are run modally while a WinForms timer fills in their fields and clicks their buttons.
 * The MT clients are pointed at a local TCP listener by replacing the process-wide default web
 * proxy, and that listener records each posted form and answers with a page built from it. The
 * proxy and the user reports are shared static state, so each test restores or clears them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>
	/// Server TMs and machine translation. No SQL Server runs here: a closed port on 127.0.0.1 stands for a server
	/// that does not answer. The online MT services are played by a local HTTP stand-in that the code reaches
	/// through the proxy setting, its URLs unchanged.
	/// </summary>
	public class ServerTmAndMachineTranslationTests {
		#region Server TMs
		[Fact]
		public void UnreachableServerTmEndsInTheCodesErrorPaths() {
			// SQL Server's "host,port" form, so the client tries this exact closed port rather
			// than a default instance.
			string server = "127.0.0.1," + FreePort();
			var url = new Url("lingo:" + server + "/TM?user=u&password=p");

			var connection = new LingoTranslationMemoryConnection(url, false);
			Assert.Equal(server, connection.ServerName);
			// A refused connection yields false and leaves no database wrapper behind, rather than
			// throwing.
			Assert.False(connection.TryConnect(new ExecContext()));
			Assert.Null(connection.DatabaseWrapper);

			// The controller reports an unreachable server as a missing database, not as the
			// underlying SqlException.
			var create = Assert.Throws<ApplicationException>(() => LingoTranslationMemoryController.Create(new List<IUrl> { url }, new List<bool> { false }));
			Assert.Equal("No such database.", create.Message);

			using (var installer = new DatabaseInstaller { ServerName = server, DatabaseName = "TM", TrustedAuthentication = false, Username = "u", Password = "p" }) {
				Assert.Throws<SqlException>(() => installer.SetupDatabase());
				// The threaded job does not let the SqlException escape: it turns it into
				// ThreadUserAbortedException and records both the abort flag and the cause in its
				// ExecContext.
				Assert.Throws<ThreadUserAbortedException>(() => installer.DoThreadedJob(null));
				Assert.True(installer.ExecContext.Abort);
				Assert.IsType<SqlException>(installer.ExecContext.LastException);
			}

			// the schema update finds its script, then stops where the server does not answer
			UrlList migrations = FileSystem.Shared.CollectFiles(new Url("resources:Migrations/"), "1_2*.sql", FileTreeOperation.None);
			// Single() also asserts that exactly one script matches the 1-to-2 pattern, and that
			// script still holds the database-name placeholder.
			Assert.Contains("%%%DATABASE_NAME%%%", File.ReadAllText(migrations.Single().ToFileSystemPath()));
			Assert.Throws<SqlException>(() => new DatabaseUpdater().UpdateSchema(new LingoTranslationMemoryDatabaseWrapper(server, "TM", "u", "p"), 1, 2));
		}

		[Fact]
		public void ConnectionDialogBuildsTheServerUrlAndRefusesEmptyFields() {
			// Reports is shared across tests, so it is cleared first to make the Any checks below
			// see only this dialog's messages.
			UserAssistent.ClearReports();
			var refused = new List<bool>();
			IUrl built = null;
			DialogResult result = DialogResult.None;
			using (var dialog = new LingoConnectionDialog()) {
				// Two bad inputs come first, an empty database name and then a server that is only
				// whitespace. For each, a refusal counts only if the dialog stays visible and the
				// matching message was reported. After that, valid fields let OK close the dialog.
				WhileDriving<LingoConnectionDialog>(d => {
					d.ServerInstance = @"tmhost\SQLEXPRESS";
					d.DatabaseName = "";
					Click(d, "mOK");
					refused.Add(d.Visible && UserAssistent.Reports.Any(r => r.Message == "Database Name must not be empty."));
					d.DatabaseName = "ProjectTM";
					d.ServerInstance = " ";
					Click(d, "mOK");
					refused.Add(d.Visible && UserAssistent.Reports.Any(r => r.Message == "Server must not be empty."));
					d.ServerInstance = @"tmhost\SQLEXPRESS";
					// This control is a radio button, so Click takes its RadioButton branch; the
					// username and password are set after it.
					Click(d, "mUseDatabaseLogin");
					d.Username = "translator";
					// The '&' and '=' in the password check that the URL query escapes it and
					// reads it back intact.
					d.Password = "p&ss=word";
					Click(d, "mOK");
				}, () => result = dialog.Run(null));
				built = dialog.ConnectionUrl;
			}
			Assert.Equal(new[] { true, true }, refused);
			Assert.Equal(DialogResult.OK, result);

			// the URL is kept as text (the host's provider list) and read back
			IUrl url = new Url(built.ToString());
			// The backslash in the instance name becomes a path slash in the URL, and
			// GetServerName turns it back into a backslash.
			Assert.StartsWith("lingo:tmhost/SQLEXPRESS/ProjectTM?", url.ToString());
			Assert.Equal(@"tmhost\SQLEXPRESS", url.GetServerName());
			Assert.Equal("ProjectTM", url.GetDatabaseName());
			Assert.Equal("translator", url.GetUsername());
			Assert.Equal("p&ss=word", url.GetPassword());

			// the connection's own dialog, then its connecting screen: a server that does not answer ends in Abort
			string server = "127.0.0.1," + FreePort();
			// A connection made without a URL gets its address from the dialog. After the refused
			// connect on the following screen, it returns Abort and keeps no ConnectionUrl.
			var connection = new LingoTranslationMemoryConnection(null, false);
			WhileDriving<LingoConnectionDialog>(d => {
				d.ServerInstance = server;
				d.DatabaseName = "TM";
				Click(d, "mOK");
			}, () => result = connection.RunConnectionDialog(null));
			Assert.Equal(DialogResult.Abort, result);
			Assert.Null(connection.ConnectionUrl);
		}

		#endregion

		#region Machine translation
		[Fact]
		public void GoogleTranslaterPostsTheTextAndParsesTheAnswer() {
			// The page echoes q in upper case, so the result can only match if the client parsed
			// the answer rather than kept its source text. HtmlEncode makes the parser decode
			// "<b>" and "&".
			using (var service = new HttpStandIn(form => "<html><body><form><input type=hidden name=gtrans value=\""
				+ WebUtility.HtmlEncode(form["q"].ToUpperInvariant()) + "\"></form></body></html>"))
			using (Proxy(service.Port)) {
				var google = new GoogleTranslater("en-US", "de-DE");
				google.Translate("Save the <b>file</b> & close it.");
				Assert.Equal("SAVE THE <B>FILE</B> & CLOSE IT.", google.Result);
				// Because the request goes through a proxy, the request line carries the absolute
				// service URL.
				Assert.Equal("POST http://www.google.com/translate_t HTTP/1.1", service.Requests.Single().Key);
				// The locale "en-US" is reduced to its language part before it is posted.
				Assert.Equal("en", service.Requests.Single().Value["sl"]);
				Assert.Equal("de", service.Requests.Single().Value["tl"]);
			}
		}

		[Fact]
		public void SystranTranslatorPostsTheTextAndParsesTheAnswer() {
			// The translated text is reversed and wrapped in newlines inside the textarea; the
			// expected result shows that those newlines are trimmed.
			using (var service = new HttpStandIn(form => "<html><body><span class=\"form_field\">Translated text</span><br>\n"
				+ "<textarea cols=\"60\" rows=\"8\" wrap=\"virtual\">\n" + new string(form["text"].Reverse().ToArray()) + "\n</textarea></body></html>"))
			using (Proxy(service.Port)) {
				var systran = new SystranTranslator("en", "fr");
				systran.Translate("Save & close, then press Ctrl+S");
				Assert.Equal("S+lrtC sserp neht ,esolc & evaS", systran.Result);
				Assert.Equal("POST http://www.systranet.com/systran/net HTTP/1.1", service.Requests.Single().Key);
				// The language pair is posted as source and target joined by an underscore.
				Assert.Equal("en_fr", service.Requests.Single().Value["lp"]);
			}
		}

		[Fact]
		public void TryTranslateReportsFailureWhenNoServiceAnswers() {
			// With the proxy on a closed port, every request is refused, which surfaces as a
			// WebException.
			using (Proxy(FreePort())) {
				var systran = new SystranTranslator("en", "fr");
				Assert.False(systran.TryTranslate("Open the file"));
				Assert.IsType<WebException>(systran.ExecContext.LastException);

				// GoogleTranslater catches a failed connection itself: it tells the user and keeps the source text
				UserAssistent.ClearReports();
				var google = new GoogleTranslater("en", "de");
				// Unlike Systran, a failed connection here still returns true, with the source
				// text as the result and one report for the user.
				Assert.True(google.TryTranslate("Open the file"));
				Assert.Equal("Open the file", google.Result);
				Assert.Equal("To use Google's translation service, you must be connected to the internet.", UserAssistent.Reports.Single().Message);
			}
		}

		[Fact]
		public void TryThreadedTranslateRunsThroughTheProgressDialog() {
			using (var service = new HttpStandIn(form => "<input type=hidden name=gtrans value=\"" + WebUtility.HtmlEncode(form["q"].ToUpperInvariant()) + "\">"))
			using (Proxy(service.Port)) {
				var google = new GoogleTranslater("en", "de");
				bool translated = false;
				// The progress screen needs no input, so the drive action is empty; the body
				// returns once the threaded job ends and the screen closes.
				WhileDriving<ThreadProgressDialog>(d => { }, () => translated = google.TryThreadedTranslate("Close the window", null));
				Assert.True(translated);
				Assert.IsType<ThreadProgressDialog>(google.ExecContext.Owner);
				Assert.Equal("CLOSE THE WINDOW", google.Result);
				// The threaded path posts exactly once.
				Assert.Single(service.Requests);
			}
		}
		#endregion

		#region Helpers
		/// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
		static int FreePort() {
			// Port 0 lets the OS choose a free port; stopping the listener releases it, so later
			// connects to it are refused.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>Until disposed, web requests go through the proxy on 127.0.0.1 at the port.</summary>
		static IDisposable Proxy(int port) {
			// DefaultWebProxy is process-wide, which is why the tests run one at a time; the
			// previous value is put back on Dispose.
			IWebProxy previous = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
			return new Restore(() => WebRequest.DefaultWebProxy = previous);
		}

		/// <summary>
		/// Runs the given action each time it is disposed, which lets a using block undo a change.
		/// </summary>
		sealed class Restore : IDisposable {
			readonly Action mAction;
			public Restore(Action action) { mAction = action; }
			public void Dispose() { mAction(); }
		}

		static void Click(Control form, string name) {
			// Find searches nested controls too, and Single throws if the name is missing or
			// appears twice.
			Control c = form.Controls.Find(name, true).Single();
			// PerformClick is declared separately on Button and on RadioButton, hence the two
			// casts. Any other control type throws InvalidCastException.
			if (c is Button button)
				button.PerformClick();
			else
				((RadioButton)c).PerformClick();
		}

		/// <summary>Runs the body (which shows screens modally); each screen T that shows is driven once. A screen
		/// still open after 30 seconds is cancelled, so that no test waits for ever.</summary>
		static void WhileDriving<T>(Action<T> drive, Action body) where T : Form {
			// The timer fires every 50 ms while a screen is open, so this set keeps each form
			// instance from being driven more than once.
			var driven = new HashSet<Form>();
			var watch = Stopwatch.StartNew();
			bool busy = false;
			// A WinForms timer ticks through the message loop, and the modal screen's own loop
			// pumps it, so Tick runs while body is blocked showing that screen.
			using (var timer = new System.Windows.Forms.Timer { Interval = 50 }) {
				timer.Tick += (s, e) => {
					// Driving can open a nested modal screen whose loop fires Tick again; the flag
					// skips those re-entrant ticks.
					if (busy)
						return;
					busy = true;
					try {
						// OpenForms is copied first, because driving or closing a form changes the
						// collection during the loop.
						foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList()) {
							// Once 30 seconds have passed, every open Dialog is cancelled whatever
							// its type, and none is driven any more.
							if (watch.Elapsed > TimeSpan.FromSeconds(30) && form is Dialog dialog)
								dialog.CloseDialog(DialogResult.Cancel);
							else if (form is T screen && form.Visible && driven.Add(form))
								drive(screen);
						}
					} finally {
						busy = false;
					}
				};
				timer.Start();
				// Body runs on the test thread, and the timer is disposed as soon as it returns.
				body();
			}
		}

		/// <summary>An online MT service's stand-in, reached as the HTTP proxy: bound to 127.0.0.1 on a free port, it
		/// answers each posted form with the page made from it, and keeps each request line and form. It answers ten
		/// requests at most, one a connection.</summary>
		sealed class HttpStandIn : IDisposable {
			/// <summary>
			/// Port 0 asks the OS for any free loopback port; the constructor reads back the actual
			/// port.
			/// </summary>
			readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
			readonly Func<Dictionary<string, string>, string> mPage;
			readonly List<KeyValuePair<string, Dictionary<string, string>>> mRequests = new List<KeyValuePair<string, Dictionary<string, string>>>();
			readonly Thread mThread;

			public HttpStandIn(Func<Dictionary<string, string>, string> page) {
				mPage = page;
				mListener.Start();
				Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
				// A background thread does not keep the test process alive if Join gives up.
				mThread = new Thread(Serve) { IsBackground = true, Name = "HttpStandIn" };
				mThread.Start();
			}

			public int Port { get; private set; }

			public IList<KeyValuePair<string, Dictionary<string, string>>> Requests {
				// Returns a copy taken under the lock, because the serving thread adds entries at
				// the same time.
				get { lock (mRequests) return mRequests.ToArray(); }
			}

			void Serve() {
				try {
					// After ten connections the loop ends, and no further connections are
					// answered.
					for (int i = 0; i < 10; i++)
						using (TcpClient client = mListener.AcceptTcpClient())
							Answer(client);
				} catch (SocketException) {
				} catch (IOException) {
				} catch (ObjectDisposedException) {
				} catch (InvalidOperationException) {
				}
			}

			void Answer(TcpClient client) {
				// The 10-second timeouts turn a stalled client into an IOException instead of a
				// hang.
				client.ReceiveTimeout = client.SendTimeout = 10000;
				NetworkStream stream = client.GetStream();
				string requestLine = ReadLine(stream);
				int length = 0;
				bool expectContinue = false;
				// Headers run until the first empty line; only Content-Length and Expect are used.
				for (string header = ReadLine(stream); header.Length > 0; header = ReadLine(stream)) {
					if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						length = int.Parse(header.Substring(15).Trim());
					else if (header.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
						expectContinue = true;
				}
				// A client that sent Expect waits for this interim reply before it sends the body.
				if (expectContinue)
					Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
				var body = new byte[length];
				// Read may return fewer bytes than asked for, so it loops until the full
				// Content-Length has arrived.
				for (int read = 0, n; read < length; read += n)
					if ((n = stream.Read(body, read, length - read)) == 0)
						throw new IOException("The request ended early.");
				// The body is split on '&', and each pair only on its first '='. For example,
				// "lp=en_fr&text=a%26b" gives lp → "en_fr" and text → "a&b". An empty body gives a
				// single empty key.
				var form = Encoding.UTF8.GetString(body).Split('&').Select(p => p.Split(new[] { '=' }, 2))
					.ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : string.Empty);
				lock (mRequests)
					mRequests.Add(new KeyValuePair<string, Dictionary<string, string>>(requestLine, form));
				byte[] page = Encoding.UTF8.GetBytes(mPage(form));
				// Content-Length counts the UTF-8 bytes, not the characters. Connection: close
				// matches the one-request-per-connection loop.
				Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + page.Length + "\r\nConnection: close\r\n\r\n");
				stream.Write(page, 0, page.Length);
			}

			static string ReadLine(Stream stream) {
				var line = new StringBuilder();
				// Reads byte by byte up to LF and drops CR. End of stream, or a line longer than
				// 8192 characters, throws.
				for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte()) {
					if (b < 0 || line.Length > 8192)
						throw new IOException("No request line.");
					if (b != '\r')
						line.Append((char)b);
				}
				return line.ToString();
			}

			static void Write(Stream stream, string text) {
				byte[] bytes = Encoding.ASCII.GetBytes(text);
				stream.Write(bytes, 0, bytes.Length);
			}

			public void Dispose() {
				// Stopping the listener unblocks Serve; Join then waits at most 5 seconds for the
				// thread to end.
				mListener.Stop();
				mThread.Join(5000);
			}
		}
		#endregion
	}
}
