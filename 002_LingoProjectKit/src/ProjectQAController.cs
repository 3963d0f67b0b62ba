/*
 * Runs the enabled QA checks over every gathered project file, once for each requested target
 * language, and writes one HTML report next to the project. Process walks files and languages. It
 * sends XLIFF files to ProcessXliff and the index or concept string maps to ProcessStringMap,
 * where every segment or entry is passed to each check's PerformQA. After the walk, the report
 * gets its head, style and summary nodes, and each check appends its own findings through
 * GenerateReport. The document is then saved as UTF-8. The check list is built lazily from
 * registry switches and reused for the controller's lifetime.
 */
using System.Collections.Generic;
using System.Linq;

using System.Text;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
	public class ProjectQAController : LingoFileProcessController
	{
		/// <summary>
		/// Built on first use only. Each check gets the project base URL and a flag that is true
		/// when the project has more than one language; for example, two languages gives 1 &lt; 2,
		/// which is true. Numbers, Duplicate and Tag are on by default; the other checks are off
		/// unless enabled in the registry.
		/// </summary>
		private List<ILingoProjectQA> QAChecks
		{
			get
			{
				if (mQAChecks == null)
				{
					mQAChecks = new List<ILingoProjectQA>();

					if (Registry.Shared.GetBool("QA/Numbers", true))
						mQAChecks.Add(new NumberCheck(Project.BaseUrl, 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/Duplicate", true))
						mQAChecks.Add(new DuplicateCheck(Project.BaseUrl, 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/Punctuation", false))
						mQAChecks.Add(new PunctuationCheck(Project.BaseUrl, 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/Terminology", false))
						mQAChecks.Add(new TerminologyCheck(Project.BaseUrl, Project.ProjectTermbaseController, 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/Whitespace", false))
						mQAChecks.Add(new WhitespaceCheck(Project.BaseUrl, 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/BackwardDuplicate", false))
						mQAChecks.Add(new BackwardDuplicateCheck(Project.BaseUrl, 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/Empty", false))
						mQAChecks.Add(new EmptyCheck(Project.BaseUrl, 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/Source", false))
						mQAChecks.Add(new SourceCheck(Project.BaseUrl, Registry.Shared.GetString("QA/UntranslatedPercent", "100%"), 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/Tag", true))
						mQAChecks.Add(new TagCheck(Project.BaseUrl, 1 < Project.Languages.Count));

					if (Registry.Shared.GetBool("QA/TranslationLength", false))
					{
						// The length tolerance is passed to the check unparsed, with "+/- 20%" as
						// the default.
						string option = Registry.Shared.GetString("QA/TranslationLengthOption", "+/- 20%");

						mQAChecks.Add(new TranslationSizeCheck(Project.BaseUrl, option, 1 < Project.Languages.Count));
					}
				}
				return mQAChecks;
			}
		}

		/// <summary>
		/// Holds the language of the current loop pass so that ProcessStringMap, which receives
		/// only the map, can still report a target language.
		/// </summary>
		private string mTargetCached;
		private List<ILingoProjectQA> mQAChecks = null;

		public ProjectQAController(LingoProject project, StringList languages)
		{
			Project = project;
			Report = new System.Xml.XmlDocument();
			TargetLanguages = languages;
		}

		public override IUrl ReportUrl
		{
			get
			{
				// The report name is derived from the project source name; for example, a source
				// named Help.flprj gives Help_QAReport.htm in the project base folder.
				IUrl report = Project.BaseUrl.AddFileEscaped(Project.SourceUrl.NameWithoutExtension + "_QAReport").ToExtension("htm").ToUrl();
				report.OpenAs = "qa-html";
				return report;
			}
		}

		public override string ReportTitle
		{
			get
			{
				return "Project QA Reports";
			}
		}

		public override string LogDescription
		{
			get
			{
				return "Performed QA on the current project";
			}
		}

		public override void Process()
		{
			List<IUrl> files = GatherFiles().ToList();

			ExecContext.SetProgress(0, files.Count);
			ExecContext.SetStatus("Performing QA...");

			// Go through every file individually and do every xliff file associated with it
			foreach (IUrl file in files)
				foreach (string language in TargetLanguages)
				{
					// Checked once per file and language pair, so a cancel takes effect before the
					// next file is opened.
					ThrowOnAborted();

					mTargetCached = language;

					ExecContext.LogStandard("Scanning {0}...", file.Name);

					// Progress advances once per file and language pair.
					IncProgress();

					// XLIFF files are used as they are; any other file is mapped to its target
					// XLIFF before loading for the current language.
					IUrl targetUrl = file.HasExtensionIn(XliffFile.ExtensionList) ? file : Project.GetTargetUrl(file);
					XliffFile xlf = XliffFile.GetXliff(targetUrl, language);

					// When no XLIFF loads, only the index and concept map files are still checked;
					// any other file is skipped without a message.
					if (xlf != null)
						ProcessXliff(xlf);
					else if (file.Equals(Project.IndexMapUrl))
						ProcessStringMap(Project.IndexMap);
					else if (file.Equals(Project.ConceptMapUrl))
						ProcessStringMap(Project.ConceptMap);
				}

			// A report with no content gets an html root first, so DocumentElement is not null for
			// the node building below.
			if (string.IsNullOrEmpty(Report.InnerXml))
				Report.InnerXml = "<html/>";

			XmlNode head = Report.DocumentElement.AcquireChild("head");
			XmlNode meta = head.AcquireChild("meta");
			meta.SetAttributeString("http-equiv", "Content-Type");
			meta.SetAttributeString("content", "text/xml;charset=utf-8;doctype='http://www.w3.org/xhtml.dtd'");

			XmlNode style = head.AcquireChild("style");
			style.SetAttributeString("type", "text/css");
			style.InnerText = "body { font-family: \"Helvetica\"; }";

			XmlNode body = Report.DocumentElement.AcquireChild("body");

			XmlNode root = body.AcquireChild("Project");
			string projectName = Project.SourceUrl.Name ?? "";
			root.SetAttributeString("Name", projectName);

			XmlNode qaReports = body.AquireChildWithAttribute("div", "id", "QAsummary");

			XmlNode h1 = qaReports.AcquireChild("h1");
			h1.InnerText = string.Format("QA Reports for {0}", Project.SourceUrl.Name);

			// The checks store their findings during the walk, and those findings reach the report
			// only through this call, after the summary heading.
			foreach (ILingoProjectQA check in QAChecks)
				check.GenerateReport(Report);

			byte[] bytes = Encoding.UTF8.GetBytes(Report.OuterXml);

			FileSystem.Shared.WriteToDisk(bytes, ReportUrl);
		}

		protected override Dictionary<string, int> ProcessXliff(XliffFile xlf)
		{
			// The index is 1-based and runs across the whole file. For example, a unit with two
			// segments followed by a unit with one gives 1, 2, 3. Excluded units do not advance
			// it.
			int index = 1;

			foreach (TranslationUnit unit in xlf.TranslationUnits)
			{
				if (!unit.IsExcluded)
				{
					int segmentIndex = 0;

					foreach (Segment sourceSegment in unit.SegSource.Segments)
					{
						// The target segment is taken at the same position as the source segment.
						// The unit ID goes through int.Parse, so a non-numeric ID throws
						// FormatException.
						foreach (ILingoProjectQA check in QAChecks)
							check.PerformQA(unit, sourceSegment.TokenizedString, unit.Target[segmentIndex].TokenizedString, index, int.Parse(unit.ID), xlf.SourceUrl, xlf.SourceLanguage, xlf.TargetLanguage);

						++segmentIndex;
						++index;
					}
				}
			}

			// No counts are produced for QA, so the base class receives null.
			return null;
		}

		protected override Dictionary<string, int> ProcessStringMap(LingoStringMap lingoStringMap)
		{
			// String map entries have no translation unit, so null is passed for the unit and the
			// running index serves as both index and ID.
			int index = 1;

			foreach (LingoStringMapEntry entry in lingoStringMap.Entries)
			{
				foreach (ILingoProjectQA check in QAChecks)
					check.PerformQA(null, entry.SourceTokenizedString, entry.TargetTokenizedString, index, index, lingoStringMap.SourceUrl, lingoStringMap.SourceLanguage, mTargetCached);

				++index;
			}

			return null;
		}
	}
}
