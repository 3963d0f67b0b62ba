/*
 * Flags segments whose punctuation differs between source and target, comparing the punctuation
 * characters in order. PerformQA runs per segment and adds an entry to mPuncMismatches for each
 * failing segment. GenerateReport later turns the whole list into an HTML table in the shared QA
 * report, so it must run after all PerformQA calls. Stored entries hold the tagged forms of source
 * and target plus an HTML location link. The right-to-left flags are overwritten for each checked
 * segment, and the latest values apply to all rows.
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
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlEditorKit.XmlPane;

namespace TELTATRO.LingoProjectKit
{
	public class PunctuationCheck : ILingoProjectQA
	{
		private bool mSourceRTL;
		private bool mTargetRTL;
		private IUrl mProjectUrl;
		/// <summary>
		/// Each entry holds the tagged source, the tagged target and the HTML location markup built
		/// in PerformQA.
		/// </summary>
		private List<Tuple<string,string,string>> mPuncMismatches;
		private bool mMultilingual;

		public bool Multilingual
		{
			get { return mMultilingual; }
		}

		public String Name
		{
			get { return "Mismatching punctuation in source and target"; }
		}

		public IUrl ReportUrl
		{
			get
			{
				return mProjectUrl.AddFileEscaped(mProjectUrl.NameWithoutExtension + "_PunctuationTargets").ToExtension("htm").ToUrl();
			}
		}

		public PunctuationCheck(IUrl projectUrl,bool multilingual)
		{
			mMultilingual = multilingual;
			mProjectUrl = projectUrl;
			mPuncMismatches = new List<Tuple<String,String,String>>();
		}

		public bool GenerateReport(XmlDocument report)
		{
		    bool hasError = false;
			XmlNode root = XmlNodeWrapper.AcquireChild(report.DocumentElement, "body");
			XmlNode topLevelDiv = XmlNodeWrapper.AquireChildWithAttribute(root, "div", "id", "QAReport");
			XmlNode punctuationCheckDiv = XmlNodeWrapper.AquireChildWithAttribute(topLevelDiv, "div", "id", "PunctuationCheck");

			XmlNode header2 = XmlNodeWrapper.AcquireChild(punctuationCheckDiv, "h2");
			header2.InnerText = String.Format(Name + " for {0}", mProjectUrl.Name);

			// With nothing collected, writes a "No errors found" heading and returns false without
			// creating a table.
			if (mPuncMismatches.Count == 0)
			{
				XmlNode header3 = XmlNodeWrapper.AcquireChild(punctuationCheckDiv, "h3");
				header3.InnerText = String.Format("No errors found");
				return false;
			}
			else
			{
				XmlNode table = XmlNodeWrapper.AquireChildWithAttribute(punctuationCheckDiv, "table", "border", "1");
				StringBuilder tableStr = new StringBuilder("<thead><tr><th>");
				tableStr.Append("Source Segment");
				tableStr.Append("</th><th>");
				tableStr.Append("Target Segment Variant");
				tableStr.Append("</th><th>");
				tableStr.Append("Location");
				tableStr.Append("</th></tr></thead><tbody>");

				foreach (Tuple<string,string,string> tup in mPuncMismatches)
				{
				    String source = tup.Item1;
				    String target = tup.Item2;
				    String location = tup.Item3;
				  
				    // Newlines and tabs become spaces so each segment stays on one line in its
				    // cell.
				    tableStr.AppendLine(MakeRow(source.Replace("\n"," ").Replace("\t"," "),target.Replace("\n"," ").Replace("\t"," "),location));
					hasError = true;
				}

				tableStr.Append("</tbody>");
				// Setting InnerXml parses the string as XML, so every text part must already be
				// escaped.
				table.InnerXml = tableStr.ToString();
			}
			// True exactly when at least one row was written.
			return hasError;
		}

		/// <summary>
		/// Escapes source and target and wraps each in an rtl div when its language is
		/// right-to-left. Location goes in unescaped because it is anchor markup.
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

		public bool PerformQA(XliffKit.TranslationUnit tu,ITokenizedString source,ITokenizedString target,int segmentIndex,int tuID,IUrl sourceFile,string sourceLang,string targetLang)
		{
			// Segments with an empty target are skipped before the language flags are updated, so
			// they never affect row direction.
			if (String.IsNullOrEmpty(target.ComparisonString))
			{
				return true;
			}
			mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
			mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;
			// Collects every punctuation character of the displayed source in order. Letters,
			// digits, spaces and symbols such as '+' are ignored.
			List<char> sourcePuncList = new List<char>();
			char[] sourceChars = source.DisplayString.ToCharArray();
			foreach (char c in sourceChars)
			{
				if (Char.IsPunctuation(c))
				{
				    if(!Char.IsWhiteSpace(c))
				    {
					   sourcePuncList.Add(c);
				    }
				}
			}
			List<char> targetPuncList = new List<char>();
			char[] targetChars = target.DisplayString.ToCharArray();
			foreach (char c in targetChars)
			{
				if (Char.IsPunctuation(c))
				{
				    if(!Char.IsWhiteSpace(c))
				    {
					    targetPuncList.Add(c);
				    }
				}
			}
			bool match = true;
			// Counts are compared first, then position by position. Example: source "Hello,
			// world." gives [',', '.'] and target "Hallo Welt." gives ['.'], so the counts differ.
			// "Yes." against "Oui!" has equal counts, but '.' differs from '!'. An equivalent mark
			// from another script, such as an ideographic full stop, also counts as a mismatch.
			if (sourcePuncList.Count != targetPuncList.Count)
			{
				match = false;
			}
			else
			{
				for (int i = 0; i < sourcePuncList.Count; i++)
				{
					if(!sourcePuncList[i].Equals(targetPuncList[i]))
					{
					    match = false;
					    break;
					}
				}
			}
            if (!match)
            {
				// The report shows the tagged strings, although the comparison used the display
				// strings.
				String displaySource = source.TaggedString;
				String displayTarget = target.TaggedString;
				// A ".props" in the name drops one extension. Multilingual projects also strip the
				// language part before the extension is restored. Only the link text uses this
				// name.
				IUrl file = sourceFile.NameWithoutExtension.Contains(".props")
					? sourceFile.RemoveExtension()
					: sourceFile;
				file = Multilingual ? file.RemoveExtension().GetUrlWithoutLanguage().AddExtension(file.Extension) : file;
				String sourceLocation = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(file.GetFileName()) + "</a>";

				if (Multilingual)
				{
					sourceLocation += " - " + XmlLanguageManager.Shared[targetLang].Language;
				}
				string mismatchLocation = sourceLocation + " Segment #" + segmentIndex; 
				// One entry per mismatching segment.
				mPuncMismatches.Add(new Tuple<string, string, string>(displaySource, displayTarget, mismatchLocation));
			}
			// Always true; findings surface only through GenerateReport.
			return true;
		}
	}
}
