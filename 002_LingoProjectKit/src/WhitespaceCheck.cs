/*
 * Flags segments whose target handles whitespace differently from the source. A finding is stored
 * when the two texts disagree on whether they start with whitespace or end with whitespace. When
 * both edges agree, a finding is stored if the texts contain a different number of runs of two or
 * more whitespace characters. Findings accumulate over PerformQA calls, and GenerateReport writes
 * them as a three-column HTML table in the report's QAReport div.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using System.Text.RegularExpressions;
using System.Text;

namespace TELTATRO.LingoProjectKit
{
	public class WhitespaceCheck : ILingoProjectQA
	{
		private bool mSourceRTL;
		private bool mTargetRTL;
		private IUrl mProjectUrl;
		/// <summary>
		/// Rows: source display text, target display text, and location markup with the segment
		/// number.
		/// </summary>
		private List<Tuple<string, string, string>> mWhitespaceChecker;
		private bool mMultilingual;

		public bool Multilingual
		{
			get{ return mMultilingual;}
		}

		public string Name
		{
			get{ return "Mismatching whitespace in source and target";}	
		}

		public IUrl ReportUrl
		{
			get{ return mProjectUrl.AddFileEscaped(mProjectUrl.NameWithoutExtension + "_Whitespace").ToExtension("htm").ToUrl();}
		}

		public WhitespaceCheck(IUrl projectUrl, bool multilingual)
		{
			mMultilingual = multilingual;
			mWhitespaceChecker = new List<Tuple<string, string, string>>();
			mProjectUrl = projectUrl;
		}

		public bool PerformQA(TranslationUnit tu, ITokenizedString source, ITokenizedString target, int segmentIndex, int tuID, IUrl sourceFile, string sourceLang, string targetLang)
		{
			mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
			mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;
			// Blank or whitespace-only targets are skipped, which also lets First() and Last()
			// below rely on a non-empty target.
			if (string.IsNullOrWhiteSpace(target.DisplayString))
			{
				return true;
			}
			var file = sourceFile.NameWithoutExtension.Contains(".props") ? sourceFile.RemoveExtension() : sourceFile;
			file = Multilingual ? file.RemoveExtension().GetUrlWithoutLanguage().AddExtension(file.Extension) : file;
			var sourceLocation = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(file.GetFileName()) + "</a>";
			if (Multilingual)
			{
				sourceLocation += " - " + XmlLanguageManager.Shared[targetLang].Language;
			}
			// A character counts as whitespace when string.IsNullOrWhiteSpace holds for its
			// one-character string. An empty source gives '\0' from FirstOrDefault, which is not
			// whitespace, so it agrees with a target that starts and ends with visible text.
			// Example: source "Hello " and target "Hallo" differ at the end and are recorded.
			if ((String.IsNullOrWhiteSpace(source.DisplayString.FirstOrDefault().ToString()) 
				== String.IsNullOrWhiteSpace(target.DisplayString.First().ToString())
				&& String.IsNullOrWhiteSpace(source.DisplayString.LastOrDefault().ToString()) 
				== String.IsNullOrWhiteSpace(target.DisplayString.Last().ToString())))
			{
				var spacePatternSource = ListMoreThanOneSpacesInSegment(source.DisplayString);
				var spacePatternTarget = ListMoreThanOneSpacesInSegment(target.DisplayString);
				// Only the number of runs is compared, not their lengths or positions. "a  b" and
				// "a   b" both have one run and pass, while "a  b" against "a b" is recorded.
				if (spacePatternSource.Count != spacePatternTarget.Count)
				{
					mWhitespaceChecker.Add(new Tuple<String, String, String>(source.DisplayString,
						target.DisplayString, sourceLocation + " Segment #" + segmentIndex));
				}
			}
			else
			{
				mWhitespaceChecker.Add(new Tuple<String, String, String>(source.DisplayString,
					target.DisplayString, sourceLocation + " Segment #" + segmentIndex));
			}
			return true;
		}

		/// <summary>
		/// Returns each run of two or more consecutive whitespace characters, tabs and newlines
		/// included, as a separate match.
		/// </summary>
		public List<string> ListMoreThanOneSpacesInSegment(string segment)
		{
			return Regex.Matches(segment, @"\s\s+").Cast<Match>().Select(m => m.Value).ToList();
		}

		/// <summary>
		/// Returns false under a "No errors found" heading when nothing was recorded, otherwise
		/// writes the table and returns true.
		/// </summary>
		public bool GenerateReport(XmlDocument report)
		{
			var body = XmlNodeWrapper.AcquireChild(report.DocumentElement, "body");
			var qaReportNode = XmlNodeWrapper.AquireChildWithAttribute(body, "div", "id", "QAReport");
			var whitespaceCheckNode = XmlNodeWrapper.AquireChildWithAttribute(qaReportNode, "div", "id", "WhitespaceCheck");
			var ruleTitleNode = XmlNodeWrapper.AcquireChild(whitespaceCheckNode, "h2");
			ruleTitleNode.InnerText = String.Format(Name + " for {0}", mProjectUrl.Name);
			if (mWhitespaceChecker.Count == 0)
			{
				var noErrorsNode = XmlNodeWrapper.AcquireChild(whitespaceCheckNode, "h3");
				noErrorsNode.InnerText = string.Format("No errors found");
				return false;
			}
			var whitespeaceTableNode = XmlNodeWrapper.AquireChildWithAttribute(whitespaceCheckNode, "table", "border", "1");

			var whitespaceTableSb = new StringBuilder("<thead><tr><th>");
			whitespaceTableSb.Append("Source Segment");
			whitespaceTableSb.Append("</th><th>");
			whitespaceTableSb.Append("Target Segment Variant");
			whitespaceTableSb.Append("</th><th>");
			whitespaceTableSb.Append("Location");
			whitespaceTableSb.Append("</th></tr></thead><tbody>");
			bool ret = false;
			foreach (var tuple in mWhitespaceChecker)
			{
				whitespaceTableSb.AppendLine(MakeRow(tuple.Item1.Replace("\n", " ").Replace("\t", " ")
						, tuple.Item2.Replace("\n", " ").Replace("\t", " "), tuple.Item3));
				ret = true;
			}
			whitespaceTableSb.Append("</tbody>");
			// Rows go in through InnerXml. Texts are escaped in MakeRow, and the location is
			// prebuilt markup.
			whitespeaceTableNode.InnerXml = whitespaceTableSb.ToString();

			return ret;
		}


		/// <summary>
		/// The rtl wrapping uses the language flags from the last PerformQA call.
		/// </summary>
		private string MakeRow(string source, string target, string location)
		{
			var sourceRow = mSourceRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(source)) : XmlNodeCreator.ToXmlText(source);
			var targetRow = mTargetRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(target)) : XmlNodeCreator.ToXmlText(target);
			return string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", sourceRow, targetRow, location);
		}
	}
}
