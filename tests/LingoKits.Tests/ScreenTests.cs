/*
 * Runs the translation memory screens on this thread and drives each modal form through
 * ScreenDriver as a user would. A test sets named controls and clicks named buttons, then checks
 * the result in the memory or in UserAssistent's reports. The screens covered are new database,
 * provider pickers, TMX import and export, search, cleanup, batch upload and schema update. The
 * constructor clears the reports and the stored provider list, so each test starts with no
 * providers. Every memory a test opens goes into a list that Dispose releases. Local memories are
 * files in a per-instance temp folder, and TMX data comes from a file beside the test assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.TextUtilitiesKit;
using Xunit;
using static LingoKits.Tests.ScreenDriver;

namespace LingoKits.Tests {
	/// <summary>Part 001's screens, filled in and accepted under Xvfb as a user would.</summary>
	public class ScreenTests : IDisposable {
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());
		/// <summary>
		/// Memories and controllers opened by a test, disposed together when xUnit disposes the
		/// instance after the test.
		/// </summary>
		readonly List<IDisposable> mDisposables = new List<IDisposable>();

		public ScreenTests() {
			Directory.CreateDirectory(mFolder);
			// Reported searches these reports, so messages from earlier tests must not be present.
			UserAssistent.ClearReports();
			// An empty provider list keeps dialogs from seeing memories left in settings by
			// earlier runs.
			Registry.SharedTorbeTra.SetProtectedList(GlobalVariables.TranslationMemoryProvidersKey, new StringList());
		}

		public void Dispose() {
			mDisposables.ForEach(d => d.Dispose());
		}

		/// <summary>
		/// Creates a local memory file and registers it for disposal.
		/// </summary>
		TranslationMemoryController NewTm(string name) {
			TranslationMemoryController tm = LocalTmTests.CreateTm(Path.Combine(mFolder, name));
			mDisposables.Add(tm);
			return tm;
		}

		static string TestTmx {
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "two-targets.tmx"); }
		}

		/// <summary>
		/// True if any report's message contains the text; a null message is skipped.
		/// </summary>
		static bool Reported(string text) {
			return UserAssistent.Reports.Any(r => r.Message != null && r.Message.Contains(text));
		}

		[Fact]
		public void NewLiteDatabaseDialogCreatesALocalTmAndRefusesBadNames() {
			using (var dialog = new NewLiteDatabaseDialog(new StringList())) {
				DialogResult result = DialogResult.None;
				// All three attempts run in one step, since the dialog stays open after each bad
				// name.
				Drive<NewLiteDatabaseDialog>(() => result = dialog.Run(null), d => {
					Set(d, "mLocation", mFolder + "/");
					// An empty name must keep the dialog open.
					Set(d, "mName", "");
					Click(d, "mOK");
					Assert.True(d.Visible);
					// A slash in the name is refused too, with the message checked below.
					Set(d, "mName", "bad/name");
					Click(d, "mOK");
					Assert.True(d.Visible);
					Set(d, "mName", "Project TM");
					Click(d, "mOK");
				});
				Assert.Equal(DialogResult.OK, result);
				Assert.True(Reported("Invalide database name"));
				// The dialog joins the location and the name and adds .db.
				Assert.Equal(Path.Combine(mFolder, "Project TM.db"), dialog.DatabaseName);

				// The dialog only names the file; the installer creates the database, which Create
				// then opens.
				using (var installer = new DatabaseInstallerLite { DatabaseName = dialog.DatabaseName })
					installer.SetupDatabase();
				var tm = LingoTranslationMemoryController.Create(new List<IUrl> { new Url(dialog.DatabaseName) }, new List<bool> { false });
				mDisposables.Add(tm);
				Assert.NotNull(tm.TMConnections[0].DatabaseWrapper);
			}
		}

		[Fact]
		public void NoProviderDialogPicksALocalTmThroughCurrentProviderDialog() {
			string path = Path.Combine(mFolder, "picked.db");
			// Creates and closes a memory file, so the listed path holds a real database.
			NewTm("picked.db").Dispose();
			Registry.SharedTorbeTra.SetProtectedList(GlobalVariables.TranslationMemoryProvidersKey, new StringList { new Url(path).ToString() });
			// The current connection starts empty, so a value after OK shows the dialog stored
			// one.
			Registry.SharedTorbeTra.SetProtected(GlobalVariables.TranslationMemoryConnectionKey, "");

			using (var dialog = new NoProviderDialog()) {
				DialogResult result = DialogResult.None;
				// Nested drive: clicking mSelect opens the provider picker inside the outer step,
				// and the inner timer accepts it with OK.
				Drive<NoProviderDialog>(() => result = dialog.Run(null), d =>
					Drive<CurrentProviderDialog>(() => Click(d, "mSelect"), picker => Click(picker, "mOK")));
				Assert.Equal(DialogResult.OK, result);
			}
			Assert.False(string.IsNullOrEmpty(Registry.SharedTorbeTra.GetProtectedString(GlobalVariables.TranslationMemoryConnectionKey, null)));

			using (var picker = new CurrentProviderDialog(false)) {
				// A second picker opens the stored connection, whose single memory must point at
				// the same file.
				Drive<CurrentProviderDialog>(() => picker.RunConnectionDialog(), p => Click(p, "mOK"));
				ITranslationMemoryController tm = picker.TranslationMemory;
				mDisposables.Add(tm);
				Assert.Equal(path, tm.TMConnections.Single().ConnectionUrl.ToFileSystemPath());
				Assert.NotNull(tm.TMConnections.Single().DatabaseWrapper);
			}
		}

		[Fact]
		public void ImportAndExportTmxThroughTheirScreens() {
			TranslationMemoryController tm = NewTm("screens.db");
			using (var import = new TMXImportDialog(tm)) {
				DialogResult result = DialogResult.None;
				Drive<TMXImportDialog>(() => result = import.Run(null), d => {
					Set(d, "sync_attribute_TMXFile", TestTmx);
					Click(d, "mOK");
				});
				Assert.Equal(DialogResult.OK, result);
				// The import reports how many units it added, five from this TMX.
				Assert.True(Reported("Imported 5 new translation(s)."));
				mDisposables.Add(import.TranslationMemory);
				// A suggestion with empty context returns the imported German translation first.
				Assert.Equal("Die Datei konnte nicht geöffnet werden.", import.TranslationMemory.Suggest("en-us", new TokenizedString("The file could not be opened."),
					TokenizedString.Empty, TokenizedString.Empty, "de-de")[0].TargetSegment.DisplayString);
			}

			string output = Path.Combine(mFolder, "out", "export.tmx");
			// The dialog gets the memory's URL and a second controller opened on it; the test
			// disposes the dialog's memory.
			using (var export = new TMXExportDialog(tm.TMConnections[0].ConnectionUrl, LingoTranslationMemoryController.Create(
				new List<IUrl> { tm.TMConnections[0].ConnectionUrl }, new List<bool> { false }))) {
				DialogResult result = DialogResult.None;
				Drive<TMXExportDialog>(() => result = export.Run(null), d => {
					Set(d, "sync_attribute_TMXFile", output);
					var pairs = Find<CheckedListBox>(d, "sync_attribute_LanguagePairs");
					// Checks every listed language pair, so all units are exported.
					for (int i = 0; i < pairs.Items.Count; i++)
						pairs.SetItemChecked(i, true);
					Click(d, "mOK");
				});
				mDisposables.Add(export.TranslationMemory);
				Assert.Equal(DialogResult.OK, result);
			}
			var exported = new TMXFile();
			exported.Load(new Url(output));
			// The five units imported above come back out.
			Assert.Equal(5, exported.TranslationUnitCount);
		}

		[Fact]
		public void ExportScreenListsThePairsOfTheTmPickedInItAndTakesACancelAsACancel() {
			TranslationMemoryController first = NewTm("first.db");
			// The first memory gets the TMX content, the second a single en-us→de-de pair, so
			// picking the second must list de-de only.
			new TMXImportController(new Url(TestTmx), first.TMConnections[0].ConnectionUrl, first, true).DoThreadedJob(null);
			TranslationMemoryController second = NewTm("second.db");
			second.Upload("en-us", "de-de", LocalTmTests.Pair("Open the file.", "Öffnen Sie die Datei."), OverwriteMode.Allow);
			IUrl firstUrl = first.TMConnections[0].ConnectionUrl;
			Registry.SharedTorbeTra.SetProtectedList(GlobalVariables.TranslationMemoryProvidersKey,
				new StringList { firstUrl.ToString(), second.TMConnections[0].ConnectionUrl.ToString() });
			string[] listed = null;
			using (var export = new TMXExportDialog(firstUrl, LingoTranslationMemoryController.Create(new List<IUrl> { firstUrl }, new List<bool> { false }))) {
				Drive<TMXExportDialog>(() => export.Run(null), d => {
					// the user picks the second TM, then a source language
					Find<ComboBox>(d, "mProviders").SelectedIndex = 1;
					var source = Find<ComboBox>(d, "sync_attribute_SourceLanguage");
					// Picks the item whose value is the en-us language; items may hold values of
					// other types.
					source.SelectedIndex = source.Items.Cast<DialogItem>().ToList().FindIndex(i => i.Value is TELTATRO.XmlKit.XmlLanguage && ((TELTATRO.XmlKit.XmlLanguage)i.Value).Code == "en-us");
					listed = Find<CheckedListBox>(d, "sync_attribute_LanguagePairs").Items.Cast<LanguagePair>().Select(p => p.TargetLanguage.Code).ToArray();
					Click(d, "mCancel");
				});
				mDisposables.Add(export.TranslationMemory);
			}
			Assert.Equal(new[] { "de-de" }, listed);

			// a cancel while the export's job runs is a cancel, not a corrupt file
			var running = new System.Threading.ManualResetEventSlim();
			// The background job spins until the dialog's abort flag is set, then throws the
			// user-abort exception.
			using (var progress = new TMXThreadProgressDialog()) {
				progress.BackgroundJob += (s, e) => {
					// Signals the step below, so the cancel arrives only after the job has
					// started.
					running.Set();
					while (!progress.ExecContext.Abort)
						System.Threading.Thread.Sleep(10);
					throw new ThreadUserAbortedException();
				};
				DialogResult result = DialogResult.None;
				Drive<TMXThreadProgressDialog>(() => result = progress.Run(null), d => {
					running.Wait();
					Click(d, "mCancel");
				});
				Assert.Equal(DialogResult.Cancel, result);
				// The abort counts as a cancel, not as a failure.
				Assert.False(progress.Failed);
			}
			Assert.False(Reported("Corrupt TMX file"));
		}

		[Fact]
		public void SearchByMetadataAndCleanUpThroughTheirScreens() {
			TranslationMemoryController tm = NewTm("browse.db");
			new TMXImportController(new Url(TestTmx), tm.TMConnections[0].ConnectionUrl, tm, true).DoThreadedJob(null);
			var wrapper = (ILingoTranslationMemoryDatabaseWrapper)tm.TMConnections[0].DatabaseWrapper;

			var search = new Registry();
			// A wildcard filter that only one en-us→de-de source matches.
			search.Set("Filter", "*file*");
			using (var dialog = new SearchStatusDialog(new Registry(), search, new LanguagePair("en-us", "de-de"), wrapper, 0, 10)) {
				Assert.Equal(DialogResult.OK, dialog.Run(null));
				Assert.Equal(new[] { "The file could not be opened." },
					dialog.SearchResults.TranslationUnits.Select(u => u["en-us"].Single().TokenizedString.DisplayString).ToArray());
			}

			// Counts every unit through a metadata search with every filter null.
			Func<int> pairs = () => wrapper.MetadataSearch(null, null, null, null, null, null, null, null, null, null, null, null, null, null, 0, 0).TranslationUnitCount;
			var settings = new Registry();
			settings.Set("OldText", "Datei");
			settings.Set("NewText", "Akte");
			settings.Set("Language", "de-de");
			// Runs duplicate removal, then the replacement of Datei with Akte in German, both from
			// the same settings.
			foreach (CleanupType type in new[] { CleanupType.RemoveDuplicates, CleanupType.FindReplace })
				using (var cleanup = new TMCleanupDialog(wrapper, settings, type))
					Assert.Equal(DialogResult.OK, cleanup.Run(null));
			// The imported TMX has no duplicates.
			Assert.True(Reported("0 duplicate translations"));
			Assert.Equal("Die Akte konnte nicht geöffnet werden.", tm.Suggest("en-us", new TokenizedString("The file could not be opened."),
				TokenizedString.Empty, TokenizedString.Empty, "de-de")[0].TargetSegment.DisplayString);

			var delete = new Registry();
			delete.Set("Language", "fr-fr");
			using (var cleanup = new TMCleanupDialog(wrapper, delete, CleanupType.Delete))
				Assert.Equal(DialogResult.OK, cleanup.Run(null));
			// After the fr-fr delete, 3 units remain.
			Assert.Equal(3, pairs());
		}

		[Fact]
		public void BatchUploadAsksOnceThenAppliesTheConflictChoice() {
			TranslationMemoryController tm = NewTm("batch.db");
			tm.Upload("en-us", "de-de", LocalTmTests.Pair("Open the file.", "Öffnen Sie die Datei."), OverwriteMode.Allow);
			// Makes the confirmation appear on the first upload.
			Registry.Shared.Set("TM/SuppressUploadConfirmation", false);

			var batch = new BatchUploadController("en-us", "de-de", tm, OverwriteMode.Prompt) {
				TranslationsToUpload = new List<ITranslationSuggestion> {
					LocalTmTests.Pair("Open the file.", "Datei öffnen."),
					LocalTmTests.Pair("Close the file.", "Datei schließen.") }
			};
			// The outer drive answers the confirmation and the inner one the conflict over Open
			// the file., as both timers run while Upload blocks.
			Drive<ConfirmUploadDialog>(() =>
				Drive<UploadConflictDialog>(() => batch.Upload(), conflict => {
					Assert.Equal("Öffnen Sie die Datei.", conflict.RemoteTranslation);
					Assert.Equal("Datei öffnen.", conflict.LocalTranslation);
					// WithLocal replaces the memory's translation with the uploaded one, as the
					// asserts below check.
					conflict.OverwriteMode = OverwriteMode.WithLocal;
					Click(conflict, "mOK");
				}), confirm => {
					// Suppressing the dialog lasts, so the second upload must not show it.
					Find<CheckBox>(confirm, "mSuppressDialog").Checked = true;
					Click(confirm, "mOK");
				});
			// The target text of the first suggestion for a source.
			Func<string, string> best = s => tm.Suggest("en-us", new TokenizedString(s), TokenizedString.Empty, TokenizedString.Empty, "de-de")[0].TargetSegment.DisplayString;
			Assert.Equal("Datei öffnen.", best("Open the file."));
			Assert.Equal("Datei schließen.", best("Close the file."));

			// the confirmation is not asked again; ChangeNothing keeps the memory's translation
			var second = new BatchUploadController("en-us", "de-de", tm, OverwriteMode.Prompt) {
				TranslationsToUpload = new List<ITranslationSuggestion> { LocalTmTests.Pair("Close the file.", "Schließen.") }
			};
			Drive<UploadConflictDialog>(() => second.Upload(), conflict => {
				Assert.Empty(System.Windows.Forms.Application.OpenForms.OfType<ConfirmUploadDialog>());
				// ChangeNothing leaves the stored Datei schließen. in place.
				conflict.OverwriteMode = OverwriteMode.ChangeNothing;
				Click(conflict, "mOK");
			});
			Assert.Equal("Datei schließen.", best("Close the file."));
		}

		[Fact]
		public void SchemaUpdateDialogShowsTheTmAndHandsTheUpgradeToTheHost() {
			// A server connection URL; the dialog must show its host, and the upgrade must hand
			// over this very object.
			var connection = new LingoTranslationMemoryConnection(new Url("lingo:tmserver/Lingo?user=ann&password=pw"), false);
			object handed = null;
			// Registers a handler that records the command's argument instead of upgrading.
			CommandRouter.Register(typeof(TELTATRO.LingoMdiEditorApi.ToolsUpdateDatabaseCommand), (target, source, command, argument) => { handed = argument; return true; });
			Registry.SharedTorbeTra.SetProtectedList(GlobalVariables.TranslationMemoryProvidersKey, new StringList());
			using (var dialog = new SchemaUpdateDialog { TranslationMemory = connection, OldVersion = 1, NewVersion = 2 }) {
				Drive<SchemaUpdateDialog>(() => dialog.Run(null), d => {
					Assert.Contains("tmserver", Find<TextBox>(d, "mConnectionUrl").Text);
					Click(d, "mUpgrade");
				});
			}
			// The same instance, not an equal one.
			Assert.Same(connection, handed);
		}
	}
}
