/*
 * Exports a translation memory database to a TMX file through a Windows Forms dialog. Choosing a
 * provider disposes the current controller and creates one for that URL. LoadSettings then
 * connects to it and fills the language-pair checklist and the source-language combo from the
 * database, re-checking pairs saved by SaveSettings. The source-language choice switches the
 * checklist between merged bidirectional entries and one-way entries, using mLanguagePairCache as
 * the reference copy of the database pairs. On accept, OnValidateInput checks the path, creates
 * the folder and asks before overwriting. OnAcceptInput runs a TMXExportController under a
 * progress dialog and reports the unit counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TELTATRO.Jobs;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class TMXExportDialog : Dialog
	{
		public ITranslationMemoryController TranslationMemory { get; set; }

		public IUrl TMXFile
		{
			get
			{
                // Builds a Url from whatever text is in the combo and passes it through
                // ToExtension("tmx"), so the rest of the dialog works with that URL rather than
                // the raw text.
                return new Url(GetControlString(sync_attribute_TMXFile)).ToExtension("tmx");
			}
			set
			{
                // A null value is ignored, leaving the current combo text in place.
                if (value != null)
                    SetControl(sync_attribute_TMXFile, value.ToFileSystemPath());
            }
		}

		public string SourceLanguage
		{
			get
			{
				// The selection is either an XmlLanguage for a real language or a non-language
				// entry; a non-language entry comes back as a string if it is one (the "multiple"
				// entry), otherwise as null (the "Any" entry).
				XmlLanguage lang = GetControl(sync_attribute_SourceLanguage) as XmlLanguage;
				if (lang == null)
					return GetControl(sync_attribute_SourceLanguage) as string;
				return lang.Code;
			}
			set
			{
				// Null means "Any"; index 1 matches the order in LoadSettings, which adds
				// "(Multiple)" at 0 and "Any" at 1.
				if (value == null)
				{
                    SetControl(sync_attribute_SourceLanguage, new DialogItem(value, "Any"));
                    sync_attribute_SourceLanguage.SelectedIndex = 1;
                }
				else if (value == "multiple")
				{
                    SetControl(sync_attribute_SourceLanguage, new DialogItem(value, "(Multiple)"));
                    sync_attribute_SourceLanguage.SelectedIndex = 0;
                }
				else
				{
					// Any other value is a language code, resolved through the shared language
					// manager.
					XmlLanguage lang = XmlLanguageManager.Shared[value];
					SetControl(sync_attribute_SourceLanguage, lang);
				}
			}
		}

		protected ICollection<string> Languages
		{
			get
			{
				// Collects distinct language codes from the checked pairs in first-seen order; two
				// per pair is the upper bound for the capacity. Checked en→de and en→fr give [en,
				// de, fr].
				ICollection<string> languages = new List<string>(2 * sync_attribute_LanguagePairs.CheckedItems.Count);
				foreach (LanguagePair pair in sync_attribute_LanguagePairs.CheckedItems)
				{
					string srclang = pair.SourceLanguage.Code;
					if (!languages.Contains(srclang))
						languages.Add(srclang);

					string trglang = pair.TargetLanguage.Code;
					if (!languages.Contains(trglang))
						languages.Add(trglang);
				}
				return languages;
			}
		}

		/// <summary>
		/// Pairs as read from the database, in database order. The checklist holds clones of these,
		/// so Items.IndexOf finds a cached pair there only through LanguagePair's Equals.
		/// </summary>
		private IList<LanguagePair> mLanguagePairCache;

		private IList<int> mCheckedCache;

		private ICollection<XmlLanguage> CheckedSourceLanguages
		{
			get
			{
				// Languages that act as a source: every checked pair's source, plus the target of
				// each checked bidirectional pair. A checked bidirectional en-de gives {en, de}.
				// The count gates the OK button and the switch to "(Multiple)".
				var sourceLanguages = from lp in sync_attribute_LanguagePairs.CheckedItems.Cast<LanguagePair>() select lp.SourceLanguage;
				var bidirectionalTargetLanguages = from lp in sync_attribute_LanguagePairs.CheckedItems.Cast<LanguagePair>() where lp.IsBidirectional select lp.TargetLanguage;
				return sourceLanguages.Union(bidirectionalTargetLanguages).Distinct().ToList();
			}
		}

		IUrl _exportDefault;
		IUrl ExportDefault
		{
			get
			{
				// Falls back lazily to the first connection's URL when the constructor got no
				// exportTM; once set, the value is kept.
				if (_exportDefault == null && TranslationMemory != null && TranslationMemory.TMConnections.Count > 0)
					_exportDefault = TranslationMemory.TMConnections[0].ConnectionUrl;
				return _exportDefault;
			}
		}

		public TMXExportDialog() : this(null, null)
		{
		}

		/// <summary>
		/// exportTM preselects a provider; tmc becomes the current controller, which the dialog
		/// later disposes when the provider changes.
		/// </summary>
		public TMXExportDialog(IUrl exportTM, ITranslationMemoryController tmc)
		{
			this.InitializeComponent();

			this._exportDefault = exportTM;

			// Binds the Select All box to the pair checklist.
			mSelector.CheckList = sync_attribute_LanguagePairs;

			this.TranslationMemory = tmc;
			mLanguagePairCache = new List<LanguagePair>();
			mCheckedCache = new List<int>();

            HelpSystemCSHID = "Export_to_TMX_Dialog";

            // Marks the file path, its history items and the source language for persistence by
            // the base dialog.
            SetControlProperty(sync_attribute_TMXFile, ControlProperties.savevalue, true);
            SetControlProperty(sync_attribute_TMXFile, ControlProperties.saveitems, true);
            SetControlProperty(sync_attribute_SourceLanguage, ControlProperties.savevalue, true);

            if (TELTATRO.AppKit.Application.Shared != null && TELTATRO.AppKit.Application.Shared.Icon != null)
                this.Icon = TELTATRO.AppKit.Application.Shared.Icon;
        }

		public override object GetDefaultValue(Control c)
		{
			return base.GetDefaultValue(c);
		}

		protected override bool OnControlClicked(Control c)
		{
			if (c == mPickFolder)
			{
				// The picker's folder and name are restored and stored under "TMXExport", and
				// stored even when the user cancels; returning true marks the click as handled.
				using (var pickFile = new SaveFileDialog())
				{
					pickFile.Title = "Choose file to export to:";
                    pickFile.AddExtension = true;
                    pickFile.DefaultExt = LingoTranslationMemoryInterfaceKit.TMXFile.Extension;
                    AddFilterExtension(pickFile, "Translation Memory eXchange Files", LingoTranslationMemoryInterfaceKit.TMXFile.Extension);
					RestoreNamedFileDialog(pickFile, "TMXExport");
					if (pickFile.ShowDialog(this) == DialogResult.OK)
					{
						SetControl(this.sync_attribute_TMXFile, pickFile.FileName);
					}
					StoreNamedFileDialog(pickFile, "TMXExport");
					return true;
				}
			}
			if (c == mSelector)
			{
				// Select All changes checks in bulk, so the OK button state is recomputed here.
				UpdateUI();
				return true;
			}
			return base.OnControlClicked(c);
		}

		protected override void OnAcceptInput(EventArgs e)
		{
			// SourceLanguage is passed as is: null for "Any", "multiple", or a language code.
			IUrl providerUrl = GetControl(mProviders) as IUrl;

			var tmxController = new TMXExportController(TranslationMemory, providerUrl, TMXFile, sync_attribute_LanguagePairs.CheckedItems.Cast<LanguagePair>(), SourceLanguage);

			// progress and possible abort dialog
			using (TMXThreadProgressDialog pd = new TMXThreadProgressDialog())
			{
				pd.Controller = tmxController;
				DialogResult dr = pd.Run(this);
				// Returning before base.OnAcceptInput keeps the dialog from accepting; it closes
				// with Cancel instead.
				if (pd.CheckAborted() || dr == DialogResult.Cancel)
				{
					base.UserAborted = true;

                    base.UA.ConfirmOK("Canceled export.");
					this.DialogResult = DialogResult.Cancel;
					return;
				}
			}
			TMXFile tmx = tmxController.TMXFile;
			// The variant figure is computed as twice the unit count, not read from the file: 150
			// units report 300 variants.
			UA.Format("Wrote {0} translation units, with {1} variants, to TMX file"+Environment.NewLine+this.TMXFile.ToFileSystemPath(), (tmx.NumUnits).ToString(), (tmx.NumUnits*2).ToString());

            UA.ConfirmOK();  // says it's saved to disk

			base.OnAcceptInput(e);
		}

		protected override void OnDialogActivated(EventArgs e)
		{
			base.OnDialogActivated(e);
            sync_attribute_TMXFile.Select();
		}

		protected override void OnDialogInit(EventArgs e)
		{
			base.OnDialogInit(e);
		}

		protected override void OnDialogVisible(EventArgs e)
		{
			base.OnDialogVisible(e);
			
			// database providers
			StringList providers = Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TranslationMemoryProvidersKey);
			// Providers come from a protected registry list; the current controller's first
			// connection is added only if it is not already listed.
			DialogItemList items = new DialogItemList();
			foreach (string urlString in providers)
			{
                Url url = new Url(urlString);
                var newItem = new DialogItem(url, TranslationMemoryController.DisplayString(url));
				items.Add(newItem);
			}
            ClearList(mProviders);
            AddList(mProviders, items, false);
            if (TranslationMemory != null && TranslationMemory.TMConnections.Count > 0)
            {
                string display = TranslationMemoryController.DisplayString(TranslationMemory.TMConnections[0].ConnectionUrl);
                AddUniqueList(mProviders, TranslationMemory.TMConnections[0].ConnectionUrl, display);
            }

            SetControl(mProviders, ExportDefault);
            if (ExportDefault != null)
            {
                mLanguagePairCache.Clear();
                // Called directly so the pair list is loaded for the preselected provider; the
                // cache is cleared first so stale pairs cannot drive the mode switches.
                OnSelectedIndexChanged(mProviders);
            }
		}

		protected override void OnSelectedIndexChanged(Control c)
		{
			if (c == sync_attribute_SourceLanguage)
			{
				// "Any" merges pairs into bidirectional entries. A specific language or "multiple"
				// splits them, then unchecks pairs with another source; UncheckNonMatchingPairs
				// returns early for "multiple".
				if (SourceLanguage == null)
				{
					SetBidirectional();
				}
				else
				{
					SetUnidirectional(); // remove target only language pairs
					UncheckNonMatchingPairs();
				}

				// If the switch left nothing checked, the pairs for the chosen language are
				// checked so the dialog stays exportable.
				if (CheckedCount(sync_attribute_LanguagePairs) == 0)
				{
					CheckMatchingPairs();
				}
			}
			else if (c is CheckedListBox)
			{
				// SourceLanguage != null also covers "multiple". Checking pairs from a second
				// source language moves the combo to "(Multiple)".
				if (CheckedSourceLanguages.Count > 1 && SourceLanguage != null)
				{
					SourceLanguage = "multiple";
				}
                UpdateUI();
			}
			else if (c == mProviders)
			{
				// The old controller, including one handed to the constructor, is disposed before
				// being replaced; callers must not use it afterwards.
				if (TranslationMemory != null)
				{
					TranslationMemory.Dispose();
					TranslationMemory = null;
				}
				IUrl providerUrl = GetControl(mProviders) as IUrl;
				var urls = new List<IUrl> { providerUrl };
				var readOnly = new List<bool> { false }; // say import not import
				// With no provider URL the controller stays null, and OnUpdateUI then disables OK.
				if (providerUrl == null)
				{
					TranslationMemory = null;
				}
				else
				{
					TranslationMemory = LingoTranslationMemoryController.Create(urls, readOnly);
				}
				LoadSettings();
			}
			else
			{
				base.OnSelectedIndexChanged(c);
			}
		}

		protected override void OnUpdateUI(Control c)
		{
            // OK needs both a controller and at least one checked source language.
            EnableOkButton(TranslationMemory != null && (CheckedSourceLanguages.Count > 0));
            base.OnUpdateUI(c);
		}

		private void UncheckNonMatchingPairs()
		{
			if (SourceLanguage == null || SourceLanguage == "multiple")
				return;
			int i = 0;
			mSelector.InUpdate++;
			try
			{
				// Unchecking removes the item from CheckedItems, so i advances only past kept
				// items. With checked [en-de, fr-en, en-fr] and en: keep (i=1), uncheck fr-en (the
				// list shrinks, i stays 1), keep en-fr (i=2), stop.
				while (i < sync_attribute_LanguagePairs.CheckedItems.Count)
				{
					var item = sync_attribute_LanguagePairs.CheckedItems[i] as LanguagePair;
					if (item.SourceLanguage.Code != SourceLanguage)
					{
						int index = sync_attribute_LanguagePairs.Items.IndexOf(item);
						sync_attribute_LanguagePairs.SetItemChecked(index, false);
					}
					else
					{
						++i;
					}
				}
			}
			finally
			{
				// Restored in finally so an exception cannot leave the Select All box locked in
				// update mode.
				mSelector.InUpdate--;
			}
		}

		private void CheckMatchingPairs()
		{
			mSelector.InUpdate++;
			try
			{
				bool lookingForLanguage = false;
				for (int i = 0; i < sync_attribute_LanguagePairs.Items.Count; ++i)
				{
					var lp = sync_attribute_LanguagePairs.Items[i] as LanguagePair;
					// Checks only the first contiguous run of pairs with the chosen source, so it
					// relies on same-source pairs being adjacent. [de-en, en-de, en-fr, fr-en]
					// with en checks indexes 1 and 2, then breaks at 3.
					if (lp.SourceLanguage.Code != SourceLanguage)
					{
						if (lookingForLanguage)
							break;
						continue;
					}
					lookingForLanguage = true;
					sync_attribute_LanguagePairs.SetItemChecked(i, true);
				}
			}
			finally
			{
				mSelector.InUpdate--;
			}
		}

		private void SetBidirectional()
		{
			foreach (var cachedPair in mLanguagePairCache)
			{
				// Meeting an already bidirectional cache entry is taken to mean the list is
				// already merged, and the method stops.
				if (cachedPair.IsBidirectional)
				{
					return;
				}
				int i = sync_attribute_LanguagePairs.Items.IndexOf(cachedPair);
				if (i < 0)
					continue;
				cachedPair.IsBidirectional = true;

				// After the flag changes, the pair is looked up again. If no entry is found, the
				// list item is just flagged. If one is found at j, the two are merged: j stays
				// checked if either was checked, and the entry at i is removed.
				int j = sync_attribute_LanguagePairs.Items.IndexOf(cachedPair);
				if (j < 0)
				{
					(sync_attribute_LanguagePairs.Items[i] as LanguagePair).IsBidirectional = true;
					continue;
				}

				bool check = sync_attribute_LanguagePairs.GetItemChecked(j) || sync_attribute_LanguagePairs.GetItemChecked(i);
				sync_attribute_LanguagePairs.SetItemChecked(j, check);
				sync_attribute_LanguagePairs.Items.RemoveAt(i);
			}
			sync_attribute_LanguagePairs.Refresh();
		}

		private void SetUnidirectional()
		{
			foreach (var cachedPair in mLanguagePairCache)
			{
				// Meeting an already one-way cache entry ends the split.
				if (!cachedPair.IsBidirectional)
				{
					return;
				}
				int i = sync_attribute_LanguagePairs.Items.IndexOf(cachedPair);
				cachedPair.IsBidirectional = false;
				if (i < 0)
				{
					// A pair removed by merging is re-inserted as a clone at its cache position,
					// which assumes the preceding list entries follow cache order.
					i = mLanguagePairCache.IndexOf(cachedPair);
					sync_attribute_LanguagePairs.Items.Insert(i, cachedPair.Clone());
				}
				else
				{
					(sync_attribute_LanguagePairs.Items[i] as LanguagePair).IsBidirectional = false;
				}
				// Pairs whose source is the chosen language are checked as they are restored.
				if (cachedPair.SourceLanguage.Code == SourceLanguage)
					sync_attribute_LanguagePairs.SetItemChecked(i, true);
			}
			sync_attribute_LanguagePairs.Refresh();
		}

		/// <summary>
		/// Each check that fails reports or marks the error, cancels and stops, so later checks can
		/// assume a non-empty absolute path.
		/// </summary>
		protected override void OnValidateInput(System.ComponentModel.CancelEventArgs e)
		{
            if (!ValidateNonEmpty(sync_attribute_TMXFile, "TMX filename"))
            {
                e.Cancel = true;
                return;
            }

            if (!ValidatePath(sync_attribute_TMXFile, "TMX filename", false))
            {
                e.Cancel = true;
                return;
            }

            if (!ValidateAbsolutePath(sync_attribute_TMXFile, "TMX filename", false))
            {
                e.Cancel = true;
                return;
            }

            try
            {
                // The folder is created during validation, before any export runs, and stays even
                // if the export is later canceled. Building the folder URL can throw
                // UriFormatException for malformed text.
                if (!TMXFile.ToFolder().DoesDirectoryExist())
                {
                    if (!FileSystem.Shared.TryCreateDirectory(TMXFile.ToFolder()))
                    {
                        UA.Message = "Lingo can't find or create the specified folder:" + Environment.NewLine + TMXFile.ToFolder().ToFileSystemPath() + Environment.NewLine + "Please choose another one.";
                        UA.ReportException();
                        e.Cancel = true;
                        return;
                    }
                }
            }
            catch (UriFormatException ex)
            {
                UA.Format("{0} is not a valid filename." + Environment.NewLine + ex.Message, GetControlString(sync_attribute_TMXFile));
                UA.ReportException();
                e.Cancel = true;
                return;
            }

            // Rejects names such as a bare ".tmx" that leave no name once the extension is
            // removed.
            if (String.IsNullOrEmpty(TMXFile.NameWithoutExtension))
            {
                UA.Format("{0} is not a valid filename.", GetControlString(sync_attribute_TMXFile));
                UA.ReportException();
                e.Cancel = true;
                return;
            }

            if (TMXFile.DoesFileExist())
            {
                UA.Format("There is already a TMX file named {0}." + Environment.NewLine + "Do you want to overwrite it?", TMXFile.NameWithoutExtension);
                // Yes accepts the existing path as is; No highlights the field and cancels.
                bool sure = UA.ConfirmYesNo();
                if (!sure)
                {
                    ShowValidationError(sync_attribute_TMXFile);
                    e.Cancel = true;
                }
                return;
            }

			base.OnValidateInput(e);
		}

		protected override void LoadSettings()
		{
			// Base settings are restored first, so the saved source language is in the combo
			// before it is read below.
			base.LoadSettings();

            LingoTranslationMemoryController controller;

			if (this.TranslationMemory != null)
			{
				controller = this.TranslationMemory as LingoTranslationMemoryController;
				var selectedUrl = GetControl(mProviders) as IUrl;
				if (selectedUrl != null || TranslationMemory.TMConnections.Count>0 && TranslationMemory.TMConnections[0].ConnectionUrl != null)
				{
					// The first connection's URL is preferred over the combo's selection.
					var url = TranslationMemory.TMConnections.Count > 0 && TranslationMemory.TMConnections[0].ConnectionUrl != null ? TranslationMemory.TMConnections[0].ConnectionUrl : GetControl(mProviders) as IUrl;
                    controller[url].Connect(ExecContext);
                    ILingoTranslationMemoryDatabaseWrapper wrapper = controller[url].DatabaseWrapper as ILingoTranslationMemoryDatabaseWrapper;
                    IEnumerable<LanguagePair> langPairs = wrapper.GetLanguagePairs();

					string selectedSourceLanguage = GetControlString(sync_attribute_SourceLanguage);
					// An empty string means "Any", so pairs start in bidirectional mode.
					bool bidirectional = String.IsNullOrEmpty(selectedSourceLanguage);

                    ClearList(sync_attribute_LanguagePairs);
                    mLanguagePairCache.Clear();
                    ClearList(sync_attribute_SourceLanguage);
                    // The order here fixes the indexes used by the SourceLanguage setter: 0 is
                    // "(Multiple)", 1 is "Any".
                    AddList(sync_attribute_SourceLanguage, "multiple", "(Multiple)"); // Multiple
                    AddList(sync_attribute_SourceLanguage, null, "Any"); // Any

					// Written by SaveSettings as each checked pair's ToString form.
					StringList savedLanguagePairs = base.Registry.GetStringList("LanguagePairs");

					foreach (var langpair in langPairs)
					{
						langpair.IsBidirectional = bidirectional;
						bool check = savedLanguagePairs.Contains(langpair.ToString());

                        // A pair equal to one already listed is not added again, but it is still
                        // cached below.
                        if (!sync_attribute_LanguagePairs.Items.Contains(langpair)) // this is my "unique list" implementation
     						sync_attribute_LanguagePairs.Items.Add(langpair.Clone(), check);
						
						mLanguagePairCache.Add(langpair);
                        AddUniqueList(sync_attribute_SourceLanguage, langpair.SourceLanguage, langpair.SourceLanguage.Language);
					}

                    if (bidirectional)
                    {
                        SourceLanguage = null;
                        SetBidirectional();
                    }
                    else
                    {
                        SourceLanguage = selectedSourceLanguage;
                        SetUnidirectional();
                    }
                }
			}
		}

		/// <summary>
		/// Checked pairs are saved by their text form, which LoadSettings compares against to
		/// restore the checks.
		/// </summary>
		protected override void SaveSettings()
		{
			var checkedLanguagePairs = new StringList();
			foreach (LanguagePair lp in sync_attribute_LanguagePairs.CheckedItems)
			{
				checkedLanguagePairs.Add(lp.ToString());
			}
			base.Registry.SetList("LanguagePairs", checkedLanguagePairs);

			// With "Any", the saved source language is cleared, so the next LoadSettings reads an
			// empty string and starts bidirectional.
			if (this.SourceLanguage == null)
				base.Registry.Set("sync_attribute_SourceLanguage", null as string);

			base.SaveSettings();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the layout; the file and source-language combos carry the "props:saveItems" tag,
		/// and label1's text comes from resources.
		/// </summary>
		private void InitializeComponent()
		{
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TELTATRO.LingoTranslationMemoryInterfaceKit.TMXExportDialog));
			this.sync_attribute_TMXFile = new System.Windows.Forms.ComboBox();
			this.mPickFolder = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.mOK = new System.Windows.Forms.Button();
			this.mCancel = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.sync_attribute_LanguagePairs = new System.Windows.Forms.CheckedListBox();
			this.sync_attribute_SourceLanguage = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.mSelector = new TELTATRO.AppKit.SelectAllCheckBox();
			this.label1 = new System.Windows.Forms.Label();
            this.mProviders = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// sync_attribute_TMXFile
			// 
			this.sync_attribute_TMXFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.sync_attribute_TMXFile.FormattingEnabled = true;
			this.sync_attribute_TMXFile.Location = new System.Drawing.Point(14, 90);
			this.sync_attribute_TMXFile.Name = "sync_attribute_TMXFile";
			this.sync_attribute_TMXFile.Size = new System.Drawing.Size(481, 21);
			this.sync_attribute_TMXFile.TabIndex = 3;
            this.sync_attribute_TMXFile.Tag = "props:saveItems";
			// 
			// mPickFolder
			// 
			this.mPickFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mPickFolder.Location = new System.Drawing.Point(501, 90);
			this.mPickFolder.Name = "mPickFolder";
			this.mPickFolder.Size = new System.Drawing.Size(31, 21);
			this.mPickFolder.TabIndex = 4;
			this.mPickFolder.Text = "...";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 9);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(146, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "Translation Memory to export:";
			// 
			// mOK
			// 
			this.mOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mOK.Location = new System.Drawing.Point(359, 357);
			this.mOK.Name = "mOK";
			this.mOK.Size = new System.Drawing.Size(92, 23);
			this.mOK.TabIndex = 11;
			this.mOK.Text = "Start Export";
			this.mOK.UseVisualStyleBackColor = true;
			// 
			// mCancel
			// 
			this.mCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mCancel.Location = new System.Drawing.Point(457, 357);
			this.mCancel.Name = "mCancel";
			this.mCancel.Size = new System.Drawing.Size(75, 23);
			this.mCancel.TabIndex = 12;
			this.mCancel.Text = "Cancel";
			this.mCancel.UseVisualStyleBackColor = true;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 61);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(52, 13);
			this.label3.TabIndex = 2;
			this.label3.Text = "TMX File:";
			// 
			// sync_attribute_LanguagePairs
			// 
			this.sync_attribute_LanguagePairs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.sync_attribute_LanguagePairs.CheckOnClick = true;
			this.sync_attribute_LanguagePairs.FormattingEnabled = true;
			this.sync_attribute_LanguagePairs.Location = new System.Drawing.Point(12, 148);
			this.sync_attribute_LanguagePairs.Name = "sync_attribute_LanguagePairs";
			this.sync_attribute_LanguagePairs.Size = new System.Drawing.Size(233, 199);
			this.sync_attribute_LanguagePairs.TabIndex = 7;
			// 
			// sync_attribute_SourceLanguage
			// 
			this.sync_attribute_SourceLanguage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.sync_attribute_SourceLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.sync_attribute_SourceLanguage.FormattingEnabled = true;
			this.sync_attribute_SourceLanguage.Location = new System.Drawing.Point(251, 148);
			this.sync_attribute_SourceLanguage.Name = "sync_attribute_SourceLanguage";
			this.sync_attribute_SourceLanguage.Size = new System.Drawing.Size(244, 21);
			this.sync_attribute_SourceLanguage.TabIndex = 8;
            this.sync_attribute_SourceLanguage.Tag = "props:saveItems";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(14, 126);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(107, 13);
			this.label4.TabIndex = 5;
			this.label4.Text = "Languages to export:";
			// 
			// label5
			// 
			this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(248, 126);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(91, 13);
			this.label5.TabIndex = 6;
			this.label5.Text = "Source language:";
			// 
			// mSelector
			// 
			this.mSelector.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mSelector.AutoSize = true;
			this.mSelector.CheckList = null;
			this.mSelector.InUpdate = 0;
			this.mSelector.Location = new System.Drawing.Point(13, 363);
			this.mSelector.Name = "mSelector";
			this.mSelector.Size = new System.Drawing.Size(70, 17);
			this.mSelector.TabIndex = 10;
			this.mSelector.Text = "Select All";
			this.mSelector.ThreeState = true;
			this.mSelector.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(251, 198);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(264, 104);
            this.label1.TabIndex = 9;
            this.label1.Text = resources.GetString("label1.Text");
            // 
            // mProviders
            // 
            this.mProviders.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.mProviders.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.mProviders.FormattingEnabled = true;
            this.mProviders.Location = new System.Drawing.Point(14, 25);
            this.mProviders.Name = "mProviders";
            this.mProviders.Size = new System.Drawing.Size(481, 21);
            this.mProviders.TabIndex = 13;
			// 
			// TMXExportDialog
			// 
            this.AcceptButton = this.mOK;
            this.CancelButton = this.mCancel;
            this.ClientSize = new System.Drawing.Size(544, 392);
            this.Controls.Add(this.mProviders);
            this.Controls.Add(this.label1);
			this.Controls.Add(this.mSelector);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.sync_attribute_SourceLanguage);
			this.Controls.Add(this.sync_attribute_LanguagePairs);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.mCancel);
			this.Controls.Add(this.mOK);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.mPickFolder);
			this.Controls.Add(this.sync_attribute_TMXFile);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(434, 385);
			this.Name = "TMXExportDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Export to TMX";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

        private ComboBox sync_attribute_TMXFile;
        private Button mPickFolder;
        private Label label2;
        private Button mOK;
        private Button mCancel;
        private Label label3;
        /// <summary>
        /// Holds cloned LanguagePair objects that are separate from mLanguagePairCache, so flags
        /// must be updated on both sides.
        /// </summary>
        private CheckedListBox sync_attribute_LanguagePairs;
        private ComboBox sync_attribute_SourceLanguage;
        private Label label4;
        private Label label5;
        private TELTATRO.AppKit.SelectAllCheckBox mSelector;
        private IContainer components;
        private Label label1;
        private ComboBox mProviders;
	}
}
