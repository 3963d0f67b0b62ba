/*
 * Flags translation segments whose target lacks a number that appears in the source. PerformQA is
 * called once per segment and adds at most one entry per segment to mNumberMismatches.
 * GenerateReport then writes that list into the report document as an HTML table, so every
 * PerformQA call must come before it. The right-to-left flags are also shared state: each
 * PerformQA call overwrites them, and MakeRow applies the latest values to every row.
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
	public class NumberCheck : ILingoProjectQA
	{
		/// <summary>
		/// No RemoveEmptyEntries is used, so runs of delimiters produce empty words. These never
		/// match the number pattern and are treated as matched.
		/// </summary>
		private static readonly char[] mDelimiterChars = { ' ', ':', ';', '\t' };
		private bool mSourceRTL;
		private bool mTargetRTL;
		private IUrl mProjectUrl;
		/// <summary>
		/// Each entry holds the source display text, the target display text and ready-made HTML
		/// location markup.
		/// </summary>
		private List<Tuple<String,String,String>> mNumberMismatches;
		private bool mMultilingual;

		public bool Multilingual
		{
			get { return mMultilingual; }
		}

		public String Name
		{
			get { return "Mismatching numbers in source and target"; }
		}

		public IUrl ReportUrl
		{
			get
			{
				return mProjectUrl.AddFileEscaped(mProjectUrl.NameWithoutExtension + "_NumberMismatches").ToExtension("htm").ToUrl();
			}
		}

		public NumberCheck(IUrl projectUrl,bool multiLingual)
		{
			mMultilingual = multiLingual;
			mProjectUrl = projectUrl;
			mNumberMismatches = new List<Tuple<string,string,string>>();
		}

		public bool PerformQA(XliffKit.TranslationUnit tu,ITokenizedString source,ITokenizedString target,int segmentIndex,int tuID,IUrl sourceFile,string sourceLang,string targetLang)
		{
			mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
			mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;
			List<String> sourcewords = source.DisplayString.Split(mDelimiterChars).ToList();
			List<String> targetWords = target.DisplayString.Split(mDelimiterChars).ToList();
			bool match = false;
			foreach (String wordSource in sourcewords)
			{
				match = false;
				// IsMatch finds the pattern anywhere in the word, so a word such as "(10mm)"
				// counts as numeric. Words without a digit are treated as matched.
				if (Regex.IsMatch(wordSource,@"[0-9]{1,}([A-z/]{1,2}|[0-9]+|[\.,][0-9]+)*"))
				{
					foreach (String wordTarget in targetWords)
					{
						// Only the first number-like run in each word is compared, as exact text.
						// Example: source "1,5" yields "1,5" and target "1.5" yields "1.5", so
						// they differ. Source "10mm" against target words "10" and "mm" also
						// fails, since "10" is not "10mm" and "mm" yields an empty string.
						if (Regex.Match(wordSource, @"[0-9]{1,}([A-z/]{1,2}|[0-9]+|[\.,][0-9]+)*").Value == Regex.Match(wordTarget, @"[0-9]{1,}([A-z/]{1,2}|[0-9]+|[\.,][0-9]+)*").Value)
						{
							match = true;
							break;
						}
					}
				}
				else
				{
					match = true;
				}
				
				if (!match)
				{    
					// A ".props" in the name drops one extension from the displayed name. For
					// multilingual projects the language part is also stripped before the last
					// extension is put back.
					IUrl file = sourceFile.NameWithoutExtension.Contains(".props")
						? sourceFile.RemoveExtension()
						: sourceFile;
					file = Multilingual ? file.RemoveExtension().GetUrlWithoutLanguage().AddExtension(file.Extension) : file;
					// The link target always uses sourceFile minus its extension, while only the
					// link text uses the adjusted name. Both parts pass through ToXmlText so the
					// markup parses later.
					String location = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(file.GetFileName()) + "</a>";

					if (Multilingual)
					{
						location += " - " + XmlLanguageManager.Shared[targetLang].Language;
					}
					mNumberMismatches.Add(new Tuple<string,string,string>(source.DisplayString, target.DisplayString, location + " Segment #" + segmentIndex));
					// Stops at the first unmatched number, so a segment is listed at most once.
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Builds one table row. Source and target are escaped, but location is inserted as-is
		/// because it already holds anchor markup.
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

		public bool GenerateReport(XmlDocument report)
		{
			bool hasError = false;
			XmlNode root = XmlNodeWrapper.AcquireChild(report.DocumentElement, "body");
			XmlNode topLevelDiv = XmlNodeWrapper.AquireChildWithAttribute(root, "div", "id", "QAReport");
			XmlNode numberCheckDiv = XmlNodeWrapper.AquireChildWithAttribute(topLevelDiv, "div", "id", "NumberCheck");

			XmlNode header2 = XmlNodeWrapper.AcquireChild(numberCheckDiv, "h2");
			header2.InnerText = String.Format(Name + " for {0}", mProjectUrl.Name);

			// With nothing collected, writes a "No errors found" heading and returns false without
			// creating a table.
			if (mNumberMismatches.Count == 0)
			{
				XmlNode header3 = XmlNodeWrapper.AcquireChild(numberCheckDiv, "h3");
				header3.InnerText = String.Format("No errors found");
				return false;
			}
			else
			{
				XmlNode table = XmlNodeWrapper.AquireChildWithAttribute(numberCheckDiv, "table", "border", "1");
				StringBuilder tableStr = new StringBuilder("<thead><tr><th>");
				tableStr.Append("Source Segment");
				tableStr.Append("</th><th>");
				tableStr.Append("Target Segment Variant");
				tableStr.Append("</th><th>");
				tableStr.Append("Location");
				tableStr.Append("</th></tr></thead><tbody>");

				foreach (Tuple<String,String,String> tup in mNumberMismatches)
				{
				    String source = tup.Item1;
				    String target = tup.Item2;
				    String location = tup.Item3;
				  
				    // Newlines and tabs become spaces so each segment shows on one line in its
				    // cell.
				    tableStr.AppendLine(MakeRow(source.Replace("\n"," ").Replace("\t"," "),target.Replace("\n"," ").Replace("\t"," "),location));
					hasError = true;
				}

				tableStr.Append("</tbody>");
				// Setting InnerXml parses the built string as XML, which is why every text part
				// was escaped first.
				table.InnerXml = tableStr.ToString();
			}
			// True exactly when at least one row was written.
			return hasError;
		}
	}
}
