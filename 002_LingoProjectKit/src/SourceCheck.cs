/*
 * Flags target segments that copy too much of the source word for word, using a percentage
 * threshold given at construction. PerformQA runs per segment and scores how many source words
 * reappear unchanged in the target. When the score reaches the threshold, it appends an entry to
 * mSourceChecker. GenerateReport later renders that list as an HTML table in the shared QA report.
 * The right-to-left flags are overwritten on every PerformQA call, and the latest values govern
 * all rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.DitaKit;
using TELTATRO.FilePackageKit;
using TELTATRO.InDesignKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.LingoProjectUserInterfaceKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlEditorKit.XmlPane;
using System.Text.RegularExpressions;

namespace TELTATRO.LingoProjectKit
{
	public class SourceCheck : ILingoProjectQA
	{
		private static readonly char[] mDelimiterChars = { ' ', ':', ';', '\t' };
		private bool mSourceRTL;
		private bool mTargetRTL;
		private IUrl mProjectUrl;
		/// <summary>
		/// Threshold as a whole-number percentage, parsed in the constructor.
		/// </summary>
		private int mPercentUntranslated;
		private List<Tuple<string,string,string>> mSourceChecker;
		private bool mMultilingual;

		public bool Multilingual
		{
			get { return mMultilingual; }
		}
		public String Name
		{
			get { return "Untranslated source text in target segments"; }
		}

		public IUrl ReportUrl
		{
			get { return mProjectUrl.AddFileEscaped(mProjectUrl.NameWithoutExtension + "_Source").ToExtension("htm").ToUrl(); }
		}

		public SourceCheck(IUrl projectUrl, string percentUntranslated, bool multilingual)
		{
			mMultilingual = multilingual;
			mSourceChecker = new List<Tuple<String,String,String>>();
			mProjectUrl = projectUrl;
			// Takes the digits before the first '%', so "50%" gives 50. Without a '%', IndexOf
			// returns -1 and Substring throws ArgumentOutOfRangeException. Non-numeric text before
			// the '%' makes Int32.Parse throw FormatException.
			mPercentUntranslated = Int32.Parse(percentUntranslated.Substring(0, percentUntranslated.IndexOf("%")));
		}

		public bool PerformQA(XliffKit.TranslationUnit tu, ITokenizedString source, ITokenizedString target, int index,int tuID, IUrl sourceFile, string sourceLang, string targetLang)
		{
			mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
			mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;
			// Blank targets are skipped, but the language flags above are updated even for them.
			if (String.IsNullOrWhiteSpace(target.ComparisonString))
			{
				return true;
			}
			// Empty entries are removed here, so repeated delimiters do not inflate the word
			// count.
			List<String> sourceWords = source.DisplayString.Split(mDelimiterChars, StringSplitOptions.RemoveEmptyEntries).ToList();
			List<String> targetWords = target.DisplayString.Split(mDelimiterChars, StringSplitOptions.RemoveEmptyEntries).ToList();
			int score = 0;
			foreach (String sourceWord in sourceWords)
			{
				// Words containing a number are never scored, but they still count in the
				// denominator below.
				if (!Regex.IsMatch(sourceWord,@"[0-9]{1,}([A-z/]{1,2}|[0-9]+|[\.,][0-9]+)*"))
				{
					foreach (String targetWord in targetWords)
					{    
						// The comparison is exact and case-sensitive, and each source word scores
						// at most once.
						if (sourceWord == targetWord)
						{    
							score++;
							break;
						}
					}
				}
			}
			// Example: source "Open the file" against target "Open die file" scores 2 of 3 words,
			// about 66.7, which is flagged with a threshold of 50. If the source has no words, 0/0
			// gives NaN, which fails the comparison, so the segment is not flagged. A threshold of
			// 0 flags every checked segment whose source has at least one word.
			double percentTranslated = ((double)score / sourceWords.Count) * 100;
			if (percentTranslated >= mPercentUntranslated)
			{    
				IUrl file = sourceFile.NameWithoutExtension.Contains(".props")
					? sourceFile.RemoveExtension()
					: sourceFile;
				file = Multilingual ? file.RemoveExtension().GetUrlWithoutLanguage().AddExtension(file.Extension) : file;
				// The link target uses sourceFile minus its extension. The link text uses the name
				// adjusted for ".props" and for multilingual projects.
				String location = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(file.GetFileName()) + "</a>";

				if (Multilingual)
				{
					location += " - " + XmlLanguageManager.Shared[targetLang].Language;
				}
				mSourceChecker.Add(new Tuple<String, String, String>(source.DisplayString, target.DisplayString, location + " Segment #" + index));
			}
			return true;
		}

		public bool GenerateReport(XmlDocument report)
		{
			XmlNode root = XmlNodeWrapper.AcquireChild(report.DocumentElement, "body");
			XmlNode topLevelDiv = XmlNodeWrapper.AquireChildWithAttribute(root, "div", "id", "QAReport");
			XmlNode sourceCheckDiv = XmlNodeWrapper.AquireChildWithAttribute(topLevelDiv, "div", "id", "SourceCheck");

			XmlNode header2 = XmlNodeWrapper.AcquireChild(sourceCheckDiv, "h2");
			header2.InnerText = String.Format(Name + " for {0}", mProjectUrl.Name);
			// With nothing collected, writes a "No errors found" heading and returns false without
			// creating a table.
			if (mSourceChecker.Count == 0)
			{
				XmlNode header3 = XmlNodeWrapper.AcquireChild(sourceCheckDiv, "h3");
				header3.InnerText = String.Format("No errors found");
				return false;
			}
			else
			{
				XmlNode table = XmlNodeWrapper.AquireChildWithAttribute(sourceCheckDiv, "table", "border", "1");
				StringBuilder tableStr = new StringBuilder("<thead><tr><th>");
				tableStr.Append("Source Segment");
				tableStr.Append("</th><th>");
				tableStr.Append("Target Segment Variant");
				tableStr.Append("</th><th>");
				tableStr.Append("Location");
				tableStr.Append("</th></tr></thead><tbody>");
				bool hasError = false;
				foreach (Tuple<string,string,string> tup in mSourceChecker)
				{
				    String source = tup.Item1;
				    String target = tup.Item2;
				    String location = tup.Item3;
				    
				    // Newlines and tabs become spaces so each segment stays on one line.
				    tableStr.AppendLine(MakeRow(source.Replace("\n"," ").Replace("\t"," "), target.Replace("\n"," ").Replace("\t"," "),location));
					hasError = true;
				}

				tableStr.Append("</tbody>");
				// InnerXml parses the built string as XML, so all text parts were escaped
				// beforehand.
				table.InnerXml = tableStr.ToString();

				return hasError;
			}
		}

		/// <summary>
		/// Escapes source and target and wraps right-to-left ones in an rtl div. Location stays
		/// unescaped because it is anchor markup.
		/// </summary>
		private String MakeRow(String source, String target, String location)
		{
			String sourceString;
			String targetString;

			if (mSourceRTL)
			{
				sourceString = String.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(source));
			}
			else
			{
				sourceString = XmlNodeCreator.ToXmlText(source);
			}

			if (mTargetRTL)
			{
				targetString = String.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(target));
			}
			else
			{
				targetString = XmlNodeCreator.ToXmlText(target);
			}

			return String.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", sourceString, targetString, location);
		}
	}
}
