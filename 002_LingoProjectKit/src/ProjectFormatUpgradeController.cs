/*
 * Upgrades an older translation project on disk to the current file format; it runs as a threaded
 * job, and DoThreadedJob simply calls Update. Update first sets up folder exclusions, upgrades the
 * project file, adds the XLIFF namespace to target .xlf files and restores the project cache. For
 * projects below format 5 it then runs a ladder of version-specific migrations, regenerates
 * bilingual XLIFF for the source and target folders, and merges the target translations into the
 * new source structure. MessedUpXliff is the shared list that the cleanup and merge helpers append
 * damaged or reset targets to. At the end, Update re-registers, resets and optionally
 * re-translates everything on that list. The cleanup helpers that return IEnumerable are lazy
 * iterators, so their deletions only happen when AddRange enumerates them.
 */
using System;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
	public class
	ProjectFormatUpgradeController
	: TELTATRO.CoreKit.Controller
	{
		private LingoProject mProject;

		protected LingoProject
		Project
		{ get { return this.mProject; } set { this.mProject = value; } }
		
		/// <summary>
		/// May be null; in that case Update returns before translation-memory suggestions are
		/// applied to repaired files.
		/// </summary>
		public TELTATRO.AppKit.ITranslationMemoryController
		TranslationMemory
		{ get; protected set; }

		/// <summary>
		/// Collects the target URLs that need repair. CleanupFile, MergeXliff, the cleanup
		/// iterators and the generators' corrupt-file lists all add to it, and the tail of Update
		/// reads it. Entries can repeat, because nothing here checks for duplicates.
		/// </summary>
		protected System.Collections.Generic.IList<TELTATRO.CoreKit.IUrl>
		MessedUpXliff
		{ get; set; }

		public TELTATRO.CoreKit.IUrl
		NewBundle
		{ get; protected set; }
		
		/// <summary>
		/// This controller owns its own FileSystem instance. Update and StripSegmentTags add
		/// excluded folders to it, and those exclusions stay in force for every later CollectFiles
		/// call made through it.
		/// </summary>
		protected TELTATRO.CoreKit.FileSystem
		FileSystem
		{ get; set; }

		public
		ProjectFormatUpgradeController(LingoProject project, TELTATRO.AppKit.ITranslationMemoryController tm)
		{
			this.Project = project;
			
			this.TranslationMemory = tm;
			this.MessedUpXliff = new System.Collections.Generic.List<TELTATRO.CoreKit.IUrl>();
			this.NewBundle = null;
			
			this.FileSystem = new TELTATRO.CoreKit.FileSystem();
		}

		/// <summary>
		/// The argument is ignored and the result is always true; failures surface only as
		/// exceptions thrown out of Update.
		/// </summary>
		public override object
		DoThreadedJob(object argument)
		{
			this.Update();

			return true;
		}

		public virtual void
		Update()
		{
			this.ExecContext.SetProgress2(-1, -1);

			if (!this.Project.BaseUrl.IsSpecialFolder && !new System.Text.RegularExpressions.Regex("^file:///[A-Z]:/").IsMatch(this.Project.BaseUrl.ToString())) // NOT if mapped to network
			{
				// The exclude filter is cleared while the top-level folders matching
				// SourceControlFolderFilter are collected and added to ExcludeFolders
				// (AppendUnique avoids duplicates), and it is reinstated afterwards.
				this.FileSystem.SetExcludeFilter2(null);
				this.FileSystem.ExcludeFolders.AppendUnique(this.FileSystem.CollectFolders(this.Project.BaseUrl, LingoProject.SourceControlFolderFilter, TELTATRO.CoreKit.FileTreeOperation.OnlyTopFolder));
				this.FileSystem.SetExcludeFilter2(LingoProject.SourceControlFolderFilter);
			}

			// The version is read before TryToUpgradeProjectFile runs, so the migration ladder
			// below works from the version the project had on entry.
			int currentVersion = this.Project.FileFormatVersion;

			this.Project.TryToUpgradeProjectFile();
			this.AddXLIFFNamespace();

			this.Project.RestoreProjectCache(this.ExecContext);

			// Each step bumps currentVersion, so a run falls through every later step. Starting at
			// 2, for example, it runs the Word cleanup (→3), then the RTF cleanup and keyword
			// reset (→4), then the Data-folder move (→5). The language-code change and
			// StripSegmentTags run for every version below 5.
			if (currentVersion < 5)
			{
				this.ChangeOldLanguageCodes();

				System.Collections.Generic.IList<TELTATRO.CoreKit.IUrl> currentlyTranslatedFiles = new System.Collections.Generic.List<TELTATRO.CoreKit.IUrl>();

				// Version 1 has no migration of its own and only advances to 2.
				if (currentVersion == 1)
				{
					++currentVersion;
				}

				if (currentVersion == 2)
				{
					// AddRange enumerates the lazy iterator, which is the moment the XLIFF and
					// skeleton deletions actually happen.
					this.MessedUpXliff.AddRange(this.CleanupOldWordFiles());
					++currentVersion;
				}

				this.StripSegmentTags();

				if (currentVersion == 3) // version 3
				{
					this.MessedUpXliff.AddRange(this.CleanupOldPropsWithRtf());
					this.ResetKeywords();

					++currentVersion;
				}

				if (currentVersion == 4) // version 4
				{
					// Each file in the old Data folder under the base URL moves to the target
					// folder under the same name, replacing any existing file. It is then dropped
					// from the project record, and the emptied folder is deleted.
					TELTATRO.CoreKit.IUrl oldDataFolder = this.Project.BaseUrl.AddFolder("Data");
					if (oldDataFolder.DoesDirectoryExist())
					{
						TELTATRO.CoreKit.UrlList files = this.FileSystem.CollectFiles(oldDataFolder);
						foreach (TELTATRO.CoreKit.Url oldData in files)
						{
							TELTATRO.CoreKit.IUrl newTarget = this.Project.TargetFolder.AddFile(oldData.Name);
							if (newTarget.DoesFileExist())
							{
								this.FileSystem.TryDeleteFile(newTarget);
							}
							this.FileSystem.TryMoveFile(oldData, newTarget);

							// The status is looked up by the old URL with an empty language code,
							// after the file has already been moved.
							if (FileTranslationStatus.SentForTranslation.Equals(this.Project.GetTranslationStatus(oldData, string.Empty)))
							{
								currentlyTranslatedFiles.Add(newTarget);
							}

							this.Project.RemoveFile(oldData, true);
						}
						this.FileSystem.TryDeleteFolder(oldDataFolder);
					}

					++currentVersion;
				}

				// Source language side

				this.ExecContext.SetStatus("Updating source language files...");

				XliffGeneratorController srcGenCtrl = new XliffGeneratorController(
					this.Project.SourceFolder,
					this.Project.SourceLanguage,
					this.Project.Languages,
					null
					);
				srcGenCtrl.ExecContext = this.ExecContext;
				srcGenCtrl.BilingualXliff = true;
				srcGenCtrl.Generate(true);
				// PreviouslyCorruptFiles maps each corrupt source to related files. The cleanup
				// yields the target of each key and deletes the targets of the related files.
				if (srcGenCtrl.PreviouslyCorruptFiles.Count > 0)
				{
					this.MessedUpXliff.AddRange(this.CleanupCorruptionInTarget(srcGenCtrl.PreviouslyCorruptFiles));
				}

				// Target language side

				this.ExecContext.SetStatus("Updating target language files...");

				XliffGeneratorController tgtGenCtrl = new XliffGeneratorController(
					this.Project.TargetFolder,
					this.Project.SourceLanguage,
					this.Project.Languages,
					null
					);
				tgtGenCtrl.ExecContext = this.ExecContext;
				tgtGenCtrl.BilingualXliff = true;
				tgtGenCtrl.Generate(true);

				// Each generated target key has "skl" appended before being passed in. With reset
				// false, the call only clears read-only flags or registers files, and translation
				// statuses are left as they are.
				this.UpdateLanguageAndStatus(tgtGenCtrl.XliffsWithCounts.Select(x => x.Key.AddExtension("skl")).ToList<IUrl>(), false);

				// Source and target XLIFFs are paired by their path relative to their own folder;
				// Source/topics/a.htm and Target/topics/a.htm both give "topics/a.htm". Pairs
				// where both counts are zero are dropped, and Distinct keeps one pair per source
				// entry.
				var srcXliffs = (from srcX in srcGenCtrl.XliffsWithCounts select new { subpath = srcX.Key.ToRelative(this.Project.SourceFolder).ToString(), srcX });
				var xliffPairs = srcXliffs.Join(tgtGenCtrl.XliffsWithCounts, a => a.subpath, tgtX => tgtX.Key.ToRelative(this.Project.TargetFolder).ToString(), (a, tgtX) => new { a, tgtX })
					.Where(a => (a.a.srcX.Value > 0 || a.tgtX.Value > 0))
					.Select(a => new { SourceXliff = a.a.srcX, TargetXliff = a.tgtX })
					.Distinct((a, b) => a.SourceXliff.Equals(b.SourceXliff));

				this.ExecContext.SetStatus("Merging XLIFF files...");

				var pairList = xliffPairs.ToList();
				this.ExecContext.SetProgress(0, pairList.Count);
				foreach (var pair in pairList)
				{
					this.ThrowOnAborted();

					// The target file is registered with the word count from the source side and
					// the first project language.
					this.Project.AddFile(this.Project.OriginalProject, pair.TargetXliff.Key, pair.SourceXliff.Value, null, this.Project.Languages[0]);

					// Each project language has its own XLIFF per file, so the merge is repeated
					// once per language code.
					foreach (string code in this.Project.Languages)
					{
						var srcX = TELTATRO.XliffKit.XliffFile.GetXliff(pair.SourceXliff.Key, code);
						var tgtX = TELTATRO.XliffKit.XliffFile.GetXliff(pair.TargetXliff.Key, code);
						this.MergeXliff(srcX, tgtX);
					}
					this.IncProgress(1);
				}

				// Mismatches are reported only when the two totals differ. Comparison is by bare
				// file name, so equal names in different subfolders count as present on both
				// sides.
				if (srcGenCtrl.XliffsWithCounts.Count > tgtGenCtrl.XliffsWithCounts.Count)
				{
					var sourceOnly = srcGenCtrl.XliffsWithCounts.Where(x => x.Value > 0)
						.Select(x => x.Key.Name).Except(tgtGenCtrl.XliffsWithCounts.Where(x => x.Value > 0)
							.Select(y => y.Key.Name));

					foreach (string name in sourceOnly)
					{
						this.ExecContext.LogStandard(string.Format("Found {0} in Source side only. Please check the project.", name));
					}
				}
				else if (tgtGenCtrl.XliffsWithCounts.Count > srcGenCtrl.XliffsWithCounts.Count)
				{
					// Target entries whose mirrored source path does not exist are examined. Those
					// whose extension ends in "map" are added to the project silently; the others
					// are only logged.
					var targetOnly = tgtGenCtrl.XliffsWithCounts.Where(x => !x.Key.ToReplacedPrefix(this.Project.TargetFolder, this.Project.SourceFolder).DoesFileExist());
					foreach (var notMapped in targetOnly)
					{
						if (notMapped.Key.Extension.EndsWith("map"))
						{
							this.Project.AddFile(this.Project.OriginalProject, notMapped.Key, notMapped.Value, null, this.Project.Languages[0]);
						}
						else
						{
							this.ExecContext.LogStandard(string.Format("Found {0} in Target side only. Please check the project.", notMapped.Key.Name));
						}
					}
				}

				// Corrupt files found while generating the target side join the repair list.
				this.MessedUpXliff.AddRange(tgtGenCtrl.PreviouslyCorruptFiles.Keys);

				if (this.MessedUpXliff.Count > 0)
				{
					// For each damaged target, the matching source URL is found. An item is kept
					// only when the source's XLIFF exists but the target's XLIFF does not.
					var missingXliffs = this.MessedUpXliff.Select(d => new { d, s = this.Project.GetSourceUrl(d) })
						.Select(a => new { a, sx = a.s.AddExtension(TELTATRO.XliffKit.XliffFile.Extension) })
						.Where(a => a.sx.DoesFileExist())
						.Select(a => new { a, dx = a.a.d.AddExtension(TELTATRO.XliffKit.XliffFile.Extension) })
						.Where(a => !a.dx.DoesFileExist());

					// ToList runs all the existence checks before the loop starts writing files,
					// so files saved inside the loop do not change which items are selected.
					var assembledXliff = missingXliffs.Select(a => new
					{
						Xliff = TELTATRO.XliffKit.XliffFile.GetXliff(a.a.sx, this.Project.Languages[0]),
						XliffTarget = a.dx,
						Original = a.a.a.s,
						Target = a.a.a.d
					})
						.ToList();

					foreach (var item in assembledXliff)
					{
						// The target XLIFF is rebuilt from the source XLIFF, and the original file
						// is copied over the target. The target is registered if it has no status
						// for the first language, and it is then always marked Untranslated.
						item.Xliff.SaveTo(item.XliffTarget, false);

						this.FileSystem.CopyFile(item.Original, item.Target,
							TELTATRO.CoreKit.DeleteOldAction.OverwriteOld,
							TELTATRO.CoreKit.ReadOnlyAction.None);

						if (null == this.Project.GetTranslationStatus(item.Target, this.Project.Languages[0]))
						{
							this.Project.AddFile(this.Project.OriginalProject, item.Target, item.Xliff.Count, null, this.Project.Languages[0]);
						}
						this.Project.SetTranslationStatus(item.Target, FileTranslationStatus.Untranslated, this.Project.Languages[0]);
					}

					// Maps a project file to the file whose generated XLIFF carries its count: an
					// image maps to its property file, an office document gets "xml" appended, and
					// anything else maps to itself.
					Func<TELTATRO.CoreKit.IUrl, TELTATRO.CoreKit.IUrl> possiblator = (u =>
					{
						if (u.HasExtensionIn(LingoProject.ImageExtensionList))
						{
							return this.FileSystem.GetFilePropertyFile(u);
						}
						else if (u.HasExtensionIn(LingoProject.OfficeDocumentExtensionList))
						{
							return u.AddExtension("xml");
						}

						return u;
					});

					// Damaged files not yet in the project are joined with the generated XLIFFs on
					// that mapped original to pick up their counts. Files with no match are
					// silently left out. CollectFiles is called again for every element.
					var existingProjectFiles = this.MessedUpXliff.Where(d => !this.Project.CollectFiles().Contains(d))
						.Select(d => new { d, possibleOriginal = possiblator(d) });
					var filesWithCounts = existingProjectFiles.Join(tgtGenCtrl.GeneratedXliffs
						, a => a.possibleOriginal, x => x.Original, (a, x) => new System.Collections.Generic.KeyValuePair<TELTATRO.CoreKit.IUrl, int>(a.d, x.Count));
					this.Project.AddFiles(this.Project.OriginalProject, filesWithCounts, null, this.Project.Languages[0]);

					// This time reset is true, so every qualifying file on MessedUpXliff is set to
					// Untranslated.
					this.UpdateLanguageAndStatus();

					if (null == this.TranslationMemory)
					{
						return;
					}

					this.ApplyTranslationsToPreviouslyCorruptedFiles(this.TranslationMemory, this.MessedUpXliff);
				}
			}
		}

		private void ChangeOldLanguageCodes()
		{
			// Only the first project language is checked. Any code starting with "tl", such as
			// "tl" or "tl-ph", becomes "fil-ph", and other entries are left unchanged.
			if (!this.Project.Languages[0].StartsWith("tl"))
			{
				return;
			}

			this.Project.Languages[0] = "fil-ph";
		}

		private void
		UpdateLanguageAndStatus()
		{
			this.UpdateLanguageAndStatus(this.MessedUpXliff, true);
		}
		
		private void
		UpdateLanguageAndStatus(System.Collections.Generic.IList<TELTATRO.CoreKit.IUrl> list, bool reset)
		{
			// Existing skeleton-extension files are split off. Every other existing entry is
			// turned into its XLIFF URL, adding the XLIFF extension unless it already has one, and
			// then stripped back to the original. Only originals that are images or XML files are
			// kept.
			var xliffs = list.Where(x => x.HasExtensionIn(TELTATRO.XliffKit.XliffFile.SkeletonExtension)).Where(x => x.DoesFileExist()).ToList();
			var ramLinkPseudoXliffs = (from x
									   in list.Except(xliffs).Where(x => x.DoesFileExist())
									   select new { d = x, xlf = x.HasExtensionIn(TELTATRO.XliffKit.XliffFile.ExtensionList) ? x : x.AddExtension(TELTATRO.XliffKit.XliffFile.Extension) }
										  into a
									   let orig = a.xlf.RemoveExtension()
									   where orig.HasExtensionIn(LingoProject.ImageExtensionList) || TELTATRO.XmlKit.XmlDocumentWrapper.IsXmlFile(orig)
									   select a.xlf.RemoveExtension());

			foreach (var u in ramLinkPseudoXliffs)
			{
				// The pattern is the bare name, then ".*.", then the skeleton extension, so a
				// skeleton with any language infix in the same folder matches.
				var spec = u.NameWithoutAnyExtensions() + ".*." + TELTATRO.XliffKit.XliffFile.SkeletonExtension;
				var f = this.FileSystem.FindFirstFile(u.ToFolder(), spec);

				if (null != f)
				{
					if (!this.FileSystem.TrySetReadOnly(f, false))
					{
						// If a found skeleton cannot be made writable, the whole upgrade aborts
						// with a message-less ApplicationException.
						throw new System.ApplicationException();
					}
				}
				else
				{
					// When no skeleton exists, the file is registered with a word count of zero.
					this.Project.AddFile(this.Project.OriginalProject, u, 0, null, this.Project.Languages[0]);
				}

				if (reset)
				{
					this.Project.SetTranslationStatus(u, FileTranslationStatus.Untranslated, this.Project.Languages[0]);
				}
			}
		}

		private void
		ResetKeywords()
		{
			var ctrl = new
				UpdateKeywordsConceptsController(this.Project, this.Project.Languages[0]);
			ctrl.ExecContext = this.ExecContext;
			ctrl.Reset();
		}

		private TELTATRO.CoreKit.IUrl
		Rebundle(System.Collections.Generic.IEnumerable<TELTATRO.CoreKit.IUrl> sentout)
		{
			BundleCreatorController bundleCtrl = new
				BundleCreatorController(this.Project, this.TranslationMemory, BundleType.XlfBundle, false, false, this.Project.Languages);

			bundleCtrl.ExecContext = this.ExecContext;
			bundleCtrl.GatheredFiles = sentout;
			bundleCtrl.Process();

			return bundleCtrl.GeneratedBundle;
		}

		private void
		CleanupFile(TELTATRO.CoreKit.IUrl u)
		{
			System.Xml.Linq.XDocument xdoc;

			try
			{
				// Parse failures and null results both mark the file as damaged and leave it
				// untouched on disk.
				xdoc = new System.Xml.Linq.XDocument().Load(u);
			}
			catch (System.Xml.XmlException)
			{
				// the file is empty or corrupt -> thus it becomes a 'corrupt' xliff
				this.MessedUpXliff.Add(u);
				return;
			}

			if (null == xdoc)
			{
				// the file is corrupt -> thus it becomes a 'corrupt' xliff
				this.MessedUpXliff.Add(u);
				return;
			}

			// The serialized tree is cleaned as a string (segment tags removed, whitespace-only
			// CDATA turned into text) and then parsed back with whitespace preserved.
			string newdata = xdoc.ToString();

			newdata = TELTATRO.XmlKit.XmlStringHelpers.RemoveSegmentTags(newdata);
			newdata = TELTATRO.XmlKit.XmlStringHelpers.ReplaceWhitespaceCDataWithText(newdata);

			// Only the root is replaced, so the document's XML declaration, which
			// XDocument.ToString omits, is kept when the file is saved.
			xdoc.Root.ReplaceWith(System.Xml.Linq.XElement.Parse(newdata, System.Xml.Linq.LoadOptions.PreserveWhitespace));

			var attrname = System.Xml.Linq.XNamespace.Xml + "space";
			xdoc.Root.SetAttributeValue(attrname, "preserve");

			if (this.FileSystem.TrySetReadOnly(u, false))
			{
				xdoc.Save(u);
			}
			else
			{
				// Failing to clear the read-only flag aborts the upgrade with an
				// AccessViolationException that names the file and its folder.
				throw new System.AccessViolationException(string.Format("Unable to make {0} writable for project upgrading: [{1}]", u.Name, u.ToFolder().ToFileSystemPath()));
			}
		}

		private void
		StripSegmentTags()
		{
			// The Users folder is added to this FileSystem's exclusions and stays excluded
			// afterwards.
			TELTATRO.CoreKit.IUrl user_folder = this.Project.TargetFolder.AddFolder("Project").AddFolder("Users");
			if (user_folder.DoesDirectoryExist())
			{
				this.FileSystem.ExcludeFolders.AddUnique(user_folder.ToUrl());
			}

			var filelist = this.FileSystem.CollectFiles(
				this.Project.TargetFolder,
				String.Join(";", new String[]{
						"*.xml",
						TELTATRO.CoreKit.Url.ExtensionListToPatternList(TELTATRO.CatapultProjectKit.CatapultTopicFile.DitaExtensionList),
						TELTATRO.CatapultProjectKit.CatapultTopicFile.FilePatterns,
						TELTATRO.CatapultProjectKit.CatapultMasterPageFile.FilePatterns,
						TELTATRO.CatapultProjectKit.CatapultSnippetFile.FilePatterns,
					}),
				TELTATRO.CoreKit.FileTreeOperation.OnlyTopFolder
				);

			// Files under Target/Output are skipped, as are files whose name minus its last
			// extension is an office document, such as "report.docx.xml".
			var targetToSource = filelist.Distinct().Cast<TELTATRO.CoreKit.IUrl>().Where(u => !this.Project.TargetFolder.AddFolder("Output").IsPrefixOf(u))
							.Where(u => !u.RemoveExtension().HasExtensionIn(LingoProject.OfficeDocumentExtensionList))
							.Select(u => new
							{
								Source = this.Project.GetSourceUrl(u),
								Target = u,
							});

			foreach (var st in targetToSource)
			{
				// If the source is missing, the target is removed from the project and is not
				// cleaned. Otherwise both the source and the target are cleaned.
				if (st.Source.DoesFileExist())
				{
					this.CleanupFile(st.Source);
				}
				else
				{
					this.Project.RemoveFile(st.Target, true);
					continue;
				}

				this.CleanupFile(st.Target);
			}

			{
				// Page layouts are handled separately: the target is always cleaned and never
				// removed, even when its source is missing.
				var layouts = this.FileSystem.CollectFiles(
					this.Project.TargetFolder,
					TELTATRO.CatapultProjectKit.CatapultPageLayoutFile.FilePatterns,
					TELTATRO.CoreKit.FileTreeOperation.OnlyTopFolder
					).Distinct().Cast<TELTATRO.CoreKit.IUrl>();
				var layouttoSource = layouts.Select(u => new
				{
					Source = this.Project.GetSourceUrl(u),
					Target = u,
				});

				foreach (var st in layouttoSource)
				{
					if (st.Source.DoesFileExist())
					{
						this.CleanupFile(st.Source);
					}
					this.CleanupFile(st.Target);
				}
			}
		}

		private System.Collections.Generic.IEnumerable<TELTATRO.CoreKit.IUrl>
		CleanupOldPropsWithRtf()
		{
			var projectSrc = this.Project.CollectSourceFiles().Cast<TELTATRO.CoreKit.IUrl>();

			// Picks existing image source files whose property file contains the text {\rtf,
			// together with the target-side counterparts of both the image and the property file.
			var rtfFuffing = (from u
								  in Enumerable.Where(projectSrc, u => u.HasExtensionIn(LingoProject.ImageExtensionList)
														 && u.DoesFileExist())
							  select new
							  {
								  u,
								  props = this.FileSystem.GetFilePropertyFile(u)
							  }
									into a
							  where a.props.DoesFileExist()
								 && TELTATRO.TextUtilitiesKit.GrepHelper.FileContainsString(a.props, @"{\rtf")
							  select new
							  {
								  a,
								  Target = this.Project.GetTargetUrl(a.u),
								  TargetProps = this.Project.GetTargetUrl(a.props)
							  }
				);

			foreach (var corrupted in rtfFuffing)
			{
				foreach (string code in this.Project.Languages)
				{
					var tgt = TELTATRO.XliffKit.XliffFile.GetXliff(corrupted.Target, code);
					if (null != tgt)
					{
						// For every language, the target's XLIFF and skeleton are deleted. The
						// original image and its property file are then copied over the target.
						this.FileSystem.TryDeleteFile(tgt.SourceUrl);
						this.FileSystem.TryDeleteFile(tgt.Skeleton);
					}
				}

				this.FileSystem.CopyFile(corrupted.a.u, corrupted.Target, TELTATRO.CoreKit.DeleteOldAction.OverwriteOld, TELTATRO.CoreKit.ReadOnlyAction.None);
				this.FileSystem.CopyFile(corrupted.a.props, corrupted.TargetProps, TELTATRO.CoreKit.DeleteOldAction.OverwriteOld, TELTATRO.CoreKit.ReadOnlyAction.None);

				// The status is reset only for targets the project already lists, and only for the
				// first language.
				if (this.Project.CollectFiles().Contains(corrupted.Target))
				{
					this.Project.SetTranslationStatus(corrupted.Target, FileTranslationStatus.Untranslated, this.Project.Languages[0]);
				}

				yield return corrupted.Target;
			}
		}

		private System.Collections.Generic.IEnumerable<TELTATRO.CoreKit.IUrl>
		CleanupCorruptionInTarget(System.Collections.Generic.IDictionary<TELTATRO.CoreKit.IUrl, System.Collections.Generic.IList<TELTATRO.CoreKit.IUrl>> sourceCorruption)
		{
			foreach (var sc in sourceCorruption)
			{
				// Each key's target is yielded before the related files' targets are deleted, so
				// those deletions for a key run only when enumeration continues past that yield.
				yield return this.Project.GetTargetUrl(sc.Key);

				foreach (var deletable in sc.Value.Select(deletable => this.Project.GetTargetUrl(deletable)))
				{
					this.FileSystem.TryDeleteFile(deletable);
				}
			}
		}

		private System.Collections.Generic.IEnumerable<TELTATRO.CoreKit.IUrl>
		CleanupOldWordFiles()
		{
			var projectSrc = this.Project.CollectSourceFiles().Cast<TELTATRO.CoreKit.IUrl>();

			var wordFiles = projectSrc.Where(u => u.HasExtensionIn(LingoProject.WordDocumentExtensionList) && u.DoesFileExist());

			foreach (var wordFile in wordFiles)
			{
				var targetOfficeFile = this.Project.GetTargetUrl(wordFile);

				// For each language, the source-side XLIFF and skeleton are deleted if present and
				// their target-side counterparts are chosen. Otherwise the target's own XLIFF is
				// used, and the language is skipped if neither exists.
				foreach (string code in this.Project.Languages)
				{
					var srcXliff = TELTATRO.XliffKit.XliffFile.GetXliff(wordFile, code);
					TELTATRO.CoreKit.IUrl target, skel;

					if (null != srcXliff)
					{
						this.FileSystem.TryDeleteFile(srcXliff.SourceUrl);
						this.FileSystem.TryDeleteFile(srcXliff.Skeleton);

						target = this.Project.GetTargetUrl(srcXliff.SourceUrl);
						skel = this.Project.GetTargetUrl(srcXliff.Skeleton);
					}
					else
					{
						var tgtXlf = TELTATRO.XliffKit.XliffFile.GetXliff(targetOfficeFile, code);
						if (null == tgtXlf)
						{
							continue;
						}

						target = tgtXlf.SourceUrl;
						skel = tgtXlf.Skeleton;
					}

					// The status is reset only where one already exists for that language.
					if (null != this.Project.GetTranslationStatus(targetOfficeFile, code))
					{
						this.Project.SetTranslationStatus(targetOfficeFile, FileTranslationStatus.Untranslated, code);
					}
					this.FileSystem.TryDeleteFile(target);
					this.FileSystem.TryDeleteFile(skel);
				}
				// The target office file is yielded even when no language had any XLIFF.
				yield return targetOfficeFile;
			}
		}

		private void ApplyTranslationsToPreviouslyCorruptedFiles(TELTATRO.AppKit.ITranslationMemoryController tm, System.Collections.Generic.IList<TELTATRO.CoreKit.IUrl> files)
		{
			// Runs the suggestion controller (third argument true) over the repaired files using
			// the given translation memory.
			var applyTMCtrl = new ProjectSuggestionController(this.Project, tm, true);

			applyTMCtrl.GatheredFiles = files;
			applyTMCtrl.ExecContext = this.ExecContext;

			applyTMCtrl.Process();
		}

		private void MergeXliff(TELTATRO.XliffKit.XliffFile sourceXliff, TELTATRO.XliffKit.XliffFile targetXliff)
		{
			// When the unit counts or the Count values differ, the units cannot be matched by
			// index. The target XLIFF is then overwritten with the source XLIFF and marked as
			// damaged.
			if ((sourceXliff.TranslationUnits.Count != targetXliff.TranslationUnits.Count) || (sourceXliff.Count != targetXliff.Count))
			{
				sourceXliff.SaveTo(targetXliff.SourceUrl, false);
				this.MessedUpXliff.Add(targetXliff.SourceUrl);
				return;
			}

			this.SetProgress2(0, sourceXliff.TranslationUnits.Count);

			for (int i = 0; i < sourceXliff.TranslationUnits.Count; i++)
			{
				ThrowOnAborted();

				var su = sourceXliff.TranslationUnits[i];
				var tu = targetXliff.TranslationUnits[i];

				// The state is captured before the segments change. The text extracted from the
				// target-side file (seg-source if present) becomes the unit's target, and the unit
				// then takes its source and seg-source from the regenerated source XLIFF.
				var tstate = tu.Target.State;
				tu.Target.Segments.Clear();
				tu.Target.Segments.AddRange((null == tu.SegSource) ? tu.Source.Segments : tu.SegSource.Segments);
				tu.Source = su.Source;
				tu.SegSource = su.SegSource;

				// Segments are marked MatchExcellent when the original state was MTApproved, or
				// when the unit is Translated, has a seg-source, and its Original differs from its
				// Translation.
				if ((tstate == TELTATRO.XliffKit.TargetState.MTApproved) || ((tu.Target.State == TELTATRO.XliffKit.TargetState.Translated) && (null != tu.SegSource) && (tu.Original != tu.Translation)))
				{
					foreach (var segment in tu.Target.SegmentEnumerable)
					{
						segment.Status = TELTATRO.XliffKit.SegmentStatus.MatchExcellent;
					}
				}

				this.IncProgress2(1);
			}

			// Only the target XLIFF is saved; the source XLIFF is just cleaned up.
			sourceXliff.Cleanup();
			targetXliff.Save();
		}
		
		private void
		AddXLIFFNamespace()
		{
			// Scans every .xlf file under the target folder recursively; this uses the shared
			// FileSystem, so the exclusions set on this controller do not apply.
			string[] files = System.IO.Directory.GetFiles(this.Project.TargetFolder.ToFileSystemPath(), "*.xlf", System.IO.SearchOption.AllDirectories);

			for (int i = 0; i < files.Count(); ++i)
			{
				string filename = files.ElementAt(i);
				var xliffUrl = new TELTATRO.CoreKit.Url(filename);
				string data = TELTATRO.CoreKit.FileSystem.Shared.ReadStringFromDisk(xliffUrl);
				int fileIndex = data.IndexOf(@"<file");
				if (fileIndex < 0)
				{
					continue;
				}
				if (false == data.Substring(0, fileIndex).Contains(@"xmlns="))
				{
					data = data.Replace("<xliff", "<xliff xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"");
					if (xliffUrl.DoesFileExist())
					{
						TELTATRO.CoreKit.FileSystem.Shared.SetReadOnly(xliffUrl, false);
					}
					TELTATRO.CoreKit.FileSystem.Shared.WriteToDisk(data, xliffUrl);
				}
			}
		}
	}
}
