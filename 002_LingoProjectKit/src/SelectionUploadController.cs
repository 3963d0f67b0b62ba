/*
 * Collects source and target segment pairs from the chosen files and uploads them to a translation
 * memory as suggestions in one batch. Process resolves each file to its XLIFF for the target
 * language, or to the index or concept string map. The Process methods then add one suggestion per
 * segment or entry to TranslationsToUpload, with the previous and next source text as context. If
 * anything was collected, a BatchUploadController receives the list and the shared execution
 * context and uploads it using the registry's overwrite mode. UploadedTranslations reports the
 * size of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.AppKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.XliffKit;

namespace TELTATRO.LingoProjectKit
{
	public class SelectionUploadController : LingoFileProcessController
	{
		protected List<ITranslationSuggestion> TranslationsToUpload { get; set; }
		private string mTargetLanguage;

		public override string ReportTitle
		{
			get { return String.Empty; }
		}

		public override IUrl ReportUrl
		{
			get { return null; }
		}

		public override string LogDescription
		{
			get { return "Applied project translation memories"; }
		}

		public int UploadedTranslations
		{
			get { return TranslationsToUpload.Count; }
		}

		/// <summary>
		/// Only the four-argument constructor below sets the project, memory, file list, language
		/// and suggestion list.
		/// </summary>
		public SelectionUploadController(LingoProject proj, ITranslationMemoryController tm)
		{
		}

		public SelectionUploadController(LingoProject proj, ITranslationMemoryController tm, IEnumerable<IUrl> files, string targetLanguage)
		{
			GatheredFiles = files;
			Project = proj;
			TranslationMemory = tm;
			TranslationsToUpload = new List<ITranslationSuggestion>();
			mTargetLanguage = targetLanguage;
		}
		protected override Dictionary<string, int> ProcessXliff(XliffFile xlf)
		{
			int transUnitIndex = 0;
			// prevSrcSegment carries over between units, so the first segment of a unit gets the
			// last segment of the previous unit as its context.
			Segment prevSrcSegment = null;
			Segment nextSrcSegment = null;

			foreach (XliffKit.TranslationUnit transUnit in xlf.TranslationUnits)
			{
				ThrowOnAborted();

				int srcSegmentIndex = -1;
				// The segmented source is preferred; the plain source is used when the unit has no
				// segmentation.
				TranslatableContent sourceContent = transUnit.SegSource ?? transUnit.Source;
				foreach (Segment srcSegment in sourceContent)
				{
					ThrowOnAborted();

					++srcSegmentIndex;
					// The next context is the following segment in the same unit, otherwise the
					// first segment of the next unit, otherwise none. For example, at index 1 of a
					// two-segment unit, 2 < 2 is false, so the next unit is consulted.
					if ((srcSegmentIndex + 1) < sourceContent.Count)
					{
						nextSrcSegment = sourceContent[srcSegmentIndex + 1];
					}
					else if ((transUnitIndex + 1) < xlf.TranslationUnits.Count)
					{
						XliffKit.TranslationUnit nextUnit = xlf.TranslationUnits[transUnitIndex + 1];
						var nextSourceContent = nextUnit.SegSource ?? nextUnit.Source;
						nextSrcSegment = (nextSourceContent != null && nextSourceContent.Count > 0) ? nextSourceContent[0] : null;
					}
					else
					{
						nextSrcSegment = null;
					}

					ITokenizedString sourceTokenized = srcSegment.TokenizedString;
					// The target segment is taken by the same index as the source segment.
					ITokenizedString targetTokenized =
						transUnit.Target[srcSegmentIndex].TokenizedString;

					// A missing neighbour becomes an empty context string. The time stamps use the
					// current time and the current user name, and the project file name, domain,
					// client and the XLIFF's original file path are attached.
					TranslationsToUpload.Add(new TranslationSuggestion(
						sourceTokenized,
						targetTokenized,
						(prevSrcSegment == null) ? "" : prevSrcSegment.TokenizedString.DisplayString,
						(nextSrcSegment == null) ? "" : nextSrcSegment.TokenizedString.DisplayString,
						0,
						100,
						null, DateTime.Now,
						Environment.UserName,
						DateTime.Now,
						DateTime.Now,
						Project.SourceUrl.GetFileName(),
						Project.Domain,
						Project.Client,
						xlf.Original.ToFileSystemPath(),
						Environment.UserName,
						Environment.UserName
						));

					prevSrcSegment = srcSegment;
				}
				++transUnitIndex;
			}
			return null;
		}

		public override void Process()
		{
			List<IUrl> files = GatherFiles().ToList();

			ExecContext.SetProgress(0, files.Count);
			ExecContext.SetStatus("Harvesting segments...");

			// Go through every file individually and do every xliff file associated with it
			foreach (IUrl file in files)
			{
				ThrowOnAborted();

				ExecContext.LogStandard("Scanning {0}...", file.Name);

				IncProgress();

				// A file is also treated as its own XLIFF when a sibling file with .xlf appended
				// exists.
				IUrl targetUrl = (file.HasExtensionIn(XliffFile.ExtensionList) ||
								  file.AddExtension("xlf").DoesExist()) ? file : Project.GetTargetUrl(file);
				XliffFile xliff = XliffFile.GetXliff(targetUrl, mTargetLanguage);

				// Image files and XML exports of ppt, doc or docx files are skipped without being
				// processed.
				if (xliff != null)
					ProcessXliff(xliff);
				else if (file.HasExtensionIn(LingoProject.ImageExtensionList))
					continue;
				else if (file.HasExtensionIn("xml") && file.RemoveExtension().HasExtensionIn("ppt;doc;docx"))
					continue;
				else if (file.Equals(Project.IndexMapUrl))
					ProcessStringMap(Project.IndexMap);
				else if (file.Equals(Project.ConceptMapUrl))
					ProcessStringMap(Project.ConceptMap);
			}


			// Nothing is uploaded when no segments were collected.
			if (TranslationsToUpload.Count > 0)
			{
				// The overwrite mode comes from the registry and defaults to OverwriteRight. The
				// shared ExecContext lets the upload report progress through the same channel.
				BatchUploadController upload = new BatchUploadController(Project.SourceLanguage, mTargetLanguage,
					TranslationMemory, Registry.Shared.GetEnumValue<OverwriteMode>("TM/OverwriteMode", OverwriteMode.OverwriteRight))
				{
					TranslationsToUpload = TranslationsToUpload, ExecContext = ExecContext
				};

				upload.Upload();
			}
		}

		protected override Dictionary<string, int> ProcessStringMap(LingoStringMap lingoStringMap)
		{
			// Context comes from the neighbouring entries' source values. For example, for entries
			// A, B and C, entry B gets A as previous and C as next. The target text is the entry's
			// new target value.
			string prevSourceValue = "";
			string nextSourceValue = "";
			int index = 0;

			foreach (LingoStringMapEntry entry in lingoStringMap.Entries)
			{
				if ((index + 1) < lingoStringMap.Entries.Count)
				{
					nextSourceValue = lingoStringMap.Entries[index + 1].SourceValue;
				}
				else
				{
					nextSourceValue = "";
				}

				TranslationsToUpload.Add(new TranslationSuggestion(
				new TokenizedString(entry.SourceValue),
				new TokenizedString(entry.NewTargetValue),
				prevSourceValue,
				nextSourceValue,
				100,
				null));

				prevSourceValue = entry.SourceValue;
				index++;
			}

			return null;
		}
	}
}
