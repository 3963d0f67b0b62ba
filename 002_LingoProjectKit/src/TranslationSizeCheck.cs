/*
 * Flags segments whose source and target lengths differ by more than a chosen percentage. The
 * constructor turns a "+/- N%" option string into the threshold. Each PerformQA call expresses the
 * larger length as a percentage above the smaller one. Past the threshold, it stores the tagged
 * texts, a signed difference and a location link. GenerateReport renders the stored rows as an
 * HTML table in the report's QAReport div and returns false when none were found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using System.Text;

namespace TELTATRO.LingoProjectKit
{
	public class TranslationSizeCheck : ILingoProjectQA
	{
		private bool mSourceRTL;
		private bool mTargetRTL;
		private IUrl mProjectUrl;
		private int mParameter;
		/// <summary>
		/// Rows: tagged source, tagged target, signed difference such as "+150%", and location
		/// markup.
		/// </summary>
		private List<Tuple<string, string, string, string>> mDiffSizeSegments;
		private bool mMultilingual;

		public bool Multilingual
		{
			get{ return mMultilingual;}
		}

		public string Name
		{
			get{ return "Large variation in size of source and target segments";}	
		}

		public IUrl ReportUrl
		{
			get{ return mProjectUrl.AddFileEscaped(mProjectUrl.NameWithoutExtension + "_TranslationSizeTargets").ToExtension("htm").ToUrl();}
		}

		public TranslationSizeCheck(IUrl projectUrl, String parameter, bool multilingual)
		{
			mMultilingual = multilingual;
			mParameter = ProcessParameter(parameter);
			mProjectUrl = projectUrl;
			mDiffSizeSegments = new List<Tuple<string, string, string, string>>();
		}

		/// <summary>
		/// Creates or reuses the QAReport and TranslationSizeCheck divs. The title shows the
		/// threshold, for example "(+/-20%)".
		/// </summary>
		public bool GenerateReport(XmlDocument report)
		{
			bool ret = false;
			var body = XmlNodeWrapper.AcquireChild(report.DocumentElement, "body");
			var qaReportNode = XmlNodeWrapper.AquireChildWithAttribute(body, "div", "id", "QAReport");
			var translationSizeCheckNode = XmlNodeWrapper.AquireChildWithAttribute(qaReportNode, "div", "id", "TranslationSizeCheck");
			var ruleTitleNode = XmlNodeWrapper.AcquireChild(translationSizeCheckNode, "h2");
			ruleTitleNode.InnerText = String.Format(Name + " for {0} (+/-{1}%)", mProjectUrl.Name, mParameter.ToString());
			if (mDiffSizeSegments.Count == 0)
			{
				var noErrorsNode = XmlNodeWrapper.AcquireChild(translationSizeCheckNode, "h3");
				noErrorsNode.InnerText = string.Format("No errors found");
				return false;
			}
			var tranlationSizeTableNode = XmlNodeWrapper.AquireChildWithAttribute(translationSizeCheckNode, "table", "border", "1");
			var tableSb = new StringBuilder("<thead><tr><th>");
			tableSb.Append("Source Segment");
			tableSb.Append("</th><th>");
			tableSb.Append("Target Segment Variant");
			tableSb.Append("</th><th>");
			tableSb.Append("Size Difference");
			tableSb.Append("</th><th>");
			tableSb.Append("Location");
			tableSb.Append("</th></tr></thead><tbody>");
			foreach (var tuple in mDiffSizeSegments)
			{
				var source = tuple.Item1;
				var target = tuple.Item2;
				var difference = tuple.Item3;
				var location = tuple.Item4;
				tableSb.AppendLine(MakeRow(source.Replace("\n", " ").Replace("\t", " ")
					, target.Replace("\n", " ").Replace("\t", " "), difference, location));
				ret = true;
			}
			tableSb.Append("</tbody>");
			// InnerXml requires well-formed rows. Segment and difference texts are escaped in
			// MakeRow, and the location is prebuilt markup.
			tranlationSizeTableNode.InnerXml = tableSb.ToString();

			return ret;
		}

		/// <summary>
		/// Escapes source, target and difference. The rtl wrapping follows the language flags left
		/// by the last PerformQA call.
		/// </summary>
		private string MakeRow(string source, string target, string difference, string location)
		{
			var sourceRow = mSourceRTL ? String.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(source)) : XmlNodeCreator.ToXmlText(source);
			var targetRow = mTargetRTL ? String.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(target)) : XmlNodeCreator.ToXmlText(target);
			return String.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", sourceRow, targetRow, XmlNodeCreator.ToXmlText(difference), location);
		}

		public bool PerformQA(TranslationUnit tu, ITokenizedString source, ITokenizedString target, int segmentIndex, int tuID, IUrl sourceFile, string sourceLang, string targetLang)
		{
			mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
			mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;
			// A segment whose target has an empty comparison string produces no finding. Every
			// path returns true.
			if (String.IsNullOrEmpty(target.ComparisonString))
			{
				return true;
			}
		
			double sourceLength = source.Length;
			double targetLength = target.Length;
			// Computes the larger length divided by the smaller, times 100, minus 100, truncated
			// to int. Math.Max avoids division by zero. Examples: source 10 and target 25 give
			// 150; source 30 and target 12 also give 150; source 0 and target 5 give 400; equal
			// lengths give 0.
			var percent = sourceLength > targetLength ? (int)((sourceLength / Math.Max(targetLength, 1) * 100) - 100) : (int)((targetLength / Math.Max(sourceLength, 1) * 100) - 100);
			if (percent > mParameter)
			{
				var sourceString = source.TaggedString;
				var targetString = target.TaggedString;
				// The sign shows direction: "-" when the target is shorter, otherwise "+".
				var plusMinus = sourceLength > targetLength ? "-" + percent.ToString() + "%" : "+" + percent.ToString() + "%";
				// A name containing ".props" loses one extension, and multilingual projects also
				// drop the language part. The link points at the source file without its
				// extension.
				var file = sourceFile.NameWithoutExtension.Contains(".props") ? sourceFile.RemoveExtension() : sourceFile;
				file = Multilingual ? file.RemoveExtension().GetUrlWithoutLanguage().AddExtension(file.Extension) : file;
				var sourceLocation = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(file.GetFileName()) + "</a>";
				if (Multilingual)
				{
					sourceLocation += " - " + XmlLanguageManager.Shared[targetLang].Language;
				}
				var locationString = sourceLocation + " Segment #" + segmentIndex;
				mDiffSizeSegments.Add(new Tuple<String, String, String, String>(sourceString, targetString, plusMinus, locationString));
			}	
			return true;
		}

		/// <summary>
		/// Maps the fixed option strings to their percentages. Any other string, including null,
		/// yields 0, so every segment with a nonzero difference is flagged.
		/// </summary>
		private int ProcessParameter(String parameter)
		{
			int parameterInt = 0;
			switch (parameter)
			{
				case "+/- 10%":
				{
					parameterInt = 10;
					break;
				}
				case "+/- 20%":
				{
					parameterInt = 20;
					break;
				}
				case "+/- 40%":
				{
					parameterInt = 40;
					break;
				}
				case "+/- 80%":
				{
					parameterInt = 80;
					break;
				}
				case "+/- 160%":
				{
					parameterInt = 160;
					break;
				}
				case "+/- 320%":
				{
					parameterInt = 320;
					break;
				}
				case "+/- 640%":
				{
					parameterInt = 640;
					break;
				}
				case "+/- 1280%":
				{
					parameterInt = 1280;
					break;
				}
			}
			return parameterInt;
		}
	}
}
