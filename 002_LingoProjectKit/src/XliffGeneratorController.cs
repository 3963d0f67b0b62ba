/*
 * Collects the files under a source folder, filters them, and converts each remaining file into an
 * XLIFF file for every target language. The exclude patterns are built in the constructor.
 * Generate(bool) sets the static XliffFile.BilingualXliff flag around the real run and resets it
 * afterwards. Files that fail to parse or save go into PreviouslyCorruptFiles, which later
 * Generate calls on the same controller skip. Results land in XliffsWithCounts when releasing
 * files, otherwise in GeneratedXliffs.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Xml;
using System;

using TELTATRO.CatapultD2HImportKit;
using TELTATRO.XliffKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LingoProjectKit {
	public class XliffGeneratorController : Controller {
		/// <summary>
		/// Entries whose file name starts with "*" hold semicolon-separated extension patterns that
		/// apply under their folder. In DocToHelp mode the first entry is the project database, so
		/// this must not be null then.
		/// </summary>
		private IEnumerable<Url> mTargetFiles = null;
		private bool mIsDocToHelpProject = false;
		private List<string> mD2hLinksText = null;

		/// <summary>
		/// Recreated on every Generate and filled only when releaseFiles is true, mapping each
		/// output URL to the XLIFF's Count.
		/// </summary>
		public Dictionary<IUrl, int> XliffsWithCounts {
			get;
			private set;
		}

		private string SourceLanguage {
			get;
			set;
		}

		private StringList TargetLanguages {
			get;
			set;
		}

		private IUrl SourceFolder {
			get;
			set;
		}

		private string ExcludeFilter {
			get;
			set;
		}

		private UrlList ExcludedFolders {
			get;
			set;
		}

		public bool BilingualXliff {
			get;
			set;
		}

		public IList<XliffFile> GeneratedXliffs {
			get;
			private set;
		}

		#region Ungenerated files
		/// <summary>
		/// Maps a source URL to the output files deleted for it; the list is empty when parsing
		/// itself failed. Generate never clears it, so entries persist across runs.
		/// </summary>
		public IDictionary<IUrl, IList<IUrl>> PreviouslyCorruptFiles {
			get;
			set;
		}
		private Dictionary<IUrl, System.Xml.XmlDocument> Filters {
			get;
			set;
		}
		#endregion

		/// <summary>
		/// Uses an empty exclude filter, no excluded folders, no target files and no DocToHelp
		/// handling.
		/// </summary>
		public XliffGeneratorController(IUrl folder, string sourceLanguage, StringList targetLanguages, Dictionary<IUrl, XmlDocument> filters)
			: this(folder, sourceLanguage, targetLanguages, new StringList().ToString(';'), null, filters, null, false, null) {
		}

		public XliffGeneratorController(IUrl folder, string sourceLanguage, StringList targetLanguages, string excludeFilter, UrlList excludedFolders, Dictionary<IUrl, XmlDocument> filters, IEnumerable<Url> targetFiles, bool isDocToHelpProject, List<string> d2hLinksText) {
			SourceFolder = folder;
			SourceLanguage = sourceLanguage;
			TargetLanguages = targetLanguages;
			mTargetFiles = targetFiles;
			// The caller's patterns are merged with the base project filter and the fixed patterns
			// below; AddUnique keeps each pattern once.
			StringList excludeFilters = new StringList(excludeFilter);
			Filters = filters;
			mIsDocToHelpProject = isDocToHelpProject;
			mD2hLinksText = d2hLinksText;
			foreach (string exclude in LingoProject.BaseExcludeFilter.Split(';')) {
				excludeFilters.AddUnique(exclude);
			}
			excludeFilters.AddUnique(".folder.props"); // Support for Flare 2018
			excludeFilters.AddUnique("*.fllnks");
			excludeFilters.AddUnique("*.fluser");
			excludeFilters.AddUnique("*.catapultconceptset");
			excludeFilters.AddUnique("*.catapultindex");
			excludeFilters.AddUnique("*.db");
			excludeFilters.AddUnique("*.js");
			excludeFilters.AddUnique("*.flprj");
			excludeFilters.AddUnique("*.flimp*");
			ExcludeFilter = excludeFilters.ToString();
			ExcludedFolders = excludedFolders;
			GeneratedXliffs = new List<XliffFile>();
			PreviouslyCorruptFiles = new Dictionary<IUrl, IList<IUrl>>();
		}

		public override object DoThreadedJob(object argument) {
			Generate();
			return true;
		}

		public void Generate() {
			Generate(false);
		}

		public void Generate(bool releaseFiles) {
			// The flag is static, so the finally block resets it even when generation throws,
			// keeping later XliffFile users from inheriting bilingual output.
			XliffFile.BilingualXliff = BilingualXliff;
			try {
				Generate(releaseFiles, false);
			} finally {
				XliffFile.BilingualXliff = false;
			}
		}

		public void Generate(bool releaseFiles, bool usingHiddenTempFolders) {
			ExecContext.SetStatus2("Generating XLIFF files...");
			SetProgress2(0, 0);
			ExecContext.IndentStandardLog(5);
			XliffsWithCounts = new Dictionary<IUrl, int>();

			// Retrieve files in folder
			FileSystem fileSystem = new FileSystem();
			fileSystem.SetExcludeFilter(String.IsNullOrEmpty(ExcludeFilter) ? string.Empty : ExcludeFilter);
			// Special folders skip the source-control and caller folder exclusions.
			if (!SourceFolder.IsSpecialFolder) {
				// Exclude source control
				fileSystem.SetExcludeFilter2(null);
				fileSystem.ExcludeFolders.AppendUnique(fileSystem.CollectFolders(SourceFolder, LingoProject.SourceControlFolderFilter, FileTreeOperation.Recursive));
				if (ExcludedFolders != null) {
					fileSystem.ExcludeFolders.AddRange(ExcludedFolders);
				}
				fileSystem.SetExcludeFilter2(LingoProject.SourceControlFolderFilter);
			}
			fileSystem.Evaluator = u => true;
			UrlList fileNames = fileSystem.CollectFiles(SourceFolder, "*.*", FileTreeOperation.Recursive);
			if (!usingHiddenTempFolders) {
				fileNames.RemoveHiddenFiles();
			}
			fileNames.SortOnName();

			// Files that failed in an earlier run are not attempted again.
			fileNames.RemoveUrls(new UrlList(PreviouslyCorruptFiles.Keys));
			// Each zip path without its extension, e.g. "docs/a.zip" becomes "docs/a", so files
			// under that prefix later count as matching a "*.zip" pattern.
			var excludeZipFiles = fileNames.Where(zipFile => zipFile.HasExtensionIn("zip")).Select(zipFile => zipFile.RemoveExtension()).ToList();

			// The database is moved to the end of the list and stylesheets are dropped. Only the
			// database and files whose relative path equals a database entry (backslashes turned
			// into slashes) are kept.
			if (mIsDocToHelpProject) {
				Url firstUrl = mTargetFiles.FirstOrDefault();
				fileNames.Remove(firstUrl);
				fileNames.Add(firstUrl);
				fileNames.RemoveFileWithExtensions("css");

				DatabaseWrapper databaseWrapper = new DatabaseWrapper(firstUrl.ToFileSystemPath());
				List<AccessFile> projectFiles = databaseWrapper.GetProjectFiles();
				List<IUrl> matchingFiles = new List<IUrl>();
				IUrl folder = firstUrl.ToFolder();
				foreach (IUrl u in fileNames) {
					if (u.Equals(firstUrl)) {
						matchingFiles.Add(u);
					} else {
						IUrl relative = u.ToRelative(folder);
						bool matchFound = false;
						foreach (AccessFile accessFile in projectFiles) {
							if (accessFile.Name.Replace('\\', '/') == relative.ToString()) {
								matchFound = true;
								break;
							}
						}
						if (matchFound) {
							matchingFiles.Add(u);
						}
					}
				}
				fileNames = new UrlList(matchingFiles);

			}

			if (fileNames.Count > 0) {
				SetProgress2(0, fileNames.Count);

				foreach (string targetLanguage in TargetLanguages) {
					foreach (Url url in fileNames) {
						ThrowOnAborted();
						IncProgress2(1);

						System.Xml.XmlDocument filter = null;
						bool existsMatchingFilter = true;
						if (mTargetFiles != null) {
							foreach (Url targetFile in mTargetFiles) {
								if (targetFile.GetFileName().StartsWith("*") && targetFile.ToFolder().IsPrefixOf(url)) {
									existsMatchingFilter = false;
									foreach (var ext in targetFile.GetFileNameAndExtension().Split(';')) {
										if (!url.HasExtensionIn(ext.Replace("*.", string.Empty))) {
											if (!(ext == "*.zip" && excludeZipFiles.Where(zip => zip.IsPrefixOf(url)).Count() > 0)) {
												continue;
											}
										}
										// With no matching pair, FirstOrDefault yields a default
										// pair whose Value is null.
										filter = Filters.Where(pair => pair.Key.HasExtensionIn(url.Extension) && pair.Key.ToFolder().IsPrefixOf(url)).FirstOrDefault().Value;
										existsMatchingFilter = true;
										break;
									}
									if (existsMatchingFilter) {
										break;
									}
								}
							}

						}
						if (existsMatchingFilter) {

							// If no folder filter was found, fall back to a filter keyed to this
							// exact file, compared ignoring case.
							if (filter == null && Filters != null) {
								filter = Filters.Where(kvp => kvp.Key.EqualsPlainNoCase(url)).FirstOrDefault().Value;
							}

							// With several languages the language is passed at creation. With one,
							// it is set afterwards and the file is saved a second time.
							XliffFile xliff = GenerateXliff(url, (TargetLanguages.Count > 1) ? targetLanguage : null, filter);
							if (TargetLanguages.Count == 1 && xliff != null) {
								xliff.TargetLanguage = targetLanguage;
								xliff.Save();
							}
							if (xliff != null) {
								if (releaseFiles) {
									// Keyed by Original when that file exists on disk, otherwise
									// by the generated XLIFF's own URL.
									if (xliff.Original.DoesFileExist()) {
										XliffsWithCounts[xliff.Original] = xliff.Count;
									} else {
										XliffsWithCounts[xliff.SourceUrl] = xliff.Count;
									}
								} else {
									GeneratedXliffs.AddUnique(xliff);
								}
							}
						}
					}
				}
			}
			ExecContext.IndentStandardLog(-5);
		}

		/// <summary>
		/// Returns null on any failure after logging it. A parse failure is recorded with no
		/// deleted files. A save failure with output on disk deletes that output and recurses once;
		/// the second failure finds the URL already recorded and gives up.
		/// </summary>
		private XliffFile GenerateXliff(IUrl url, string targetLanguage, XmlDocument filter) {
			XliffFile xliff = null;

			try {
				xliff = XliffFile.GetXliff(url, SourceLanguage, targetLanguage, filter, mIsDocToHelpProject, mD2hLinksText);
			} catch (Exception e) {
				LogEntry logEntry = new LogEntry() {
					Subsystem = "Xliff Generator",
					Message = String.Format("Unable to parse {0} into Xliff. {1}", url.Name, e.Message),
					File = url.ToFileSystemPath(),
					LongMessage = e.Message
				};
				ExecContext.LogException(logEntry);
				RecordAsPreviouslyCorrupt(url, null);
				return null;
			}
			if (xliff == null) {
				return null;
			}
			try {
				xliff.Save();
			} catch (Exception e) {
				// tried once more after the partial output is deleted; a file that fails again is given up
				bool retried = PreviouslyCorruptFiles.ContainsKey(url);
				if (xliff.SourceUrl.DoesFileExist()) {
					RecordAsPreviouslyCorrupt(url, xliff);
					if (!retried)
						return GenerateXliff(url, targetLanguage, filter);
				}
				LogEntry logEntry = new LogEntry() {
					Subsystem = "Xliff Generator",
					Message = String.Format("Unable to parse {0} into Xliff.", url.Name),
					File = url.ToFileSystemPath(),
					LongMessage = e.Message
				};
				ExecContext.LogException(logEntry);
				return null;
			}
			return xliff;
		}

		/// <summary>
		/// Deletes the partial XLIFF and its skeleton when an XliffFile exists, then records the
		/// URL, overwriting any earlier entry.
		/// </summary>
		private void RecordAsPreviouslyCorrupt(IUrl url, XliffFile xlf) {
			// Don't leave any of those corrupt files laying around...
			List<IUrl> corruptFiles = new List<IUrl>();
			if (xlf != null) {
				corruptFiles.Add(xlf.SourceUrl);
				corruptFiles.Add(xlf.Skeleton);
				foreach (IUrl corruptFile in corruptFiles) {
					FileSystem.Shared.TryDeleteFile(corruptFile, true);
				}
			}
			PreviouslyCorruptFiles[url] = corruptFiles;
		}
	}
}
