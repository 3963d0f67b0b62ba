/*
 * Reports tag problems in translation units. These are mismatching tags between a segment's source
 * and target, and tags that are not well formed across a unit's combined source or target.
 * PerformQA runs per segment and asks ReportTagProblems for a list of messages. If there are any,
 * it stores the tagged source, tagged target, joined messages and an HTML location link in
 * mTagErrorList. GenerateReport later writes those entries as a four-column HTML table into the
 * shared QA report, so it must follow all PerformQA calls. The right-to-left flags are set on
 * every call, and the latest values apply to all rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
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

namespace TELTATRO.LingoProjectKit
{
	public class TagCheck : ILingoProjectQA
	{
		private bool mSourceRTL;
		private bool mTargetRTL;
		private IUrl mProjectUrl;
		/// <summary>
		/// Items are tagged source, tagged target, ";"-joined messages and HTML location markup.
		/// </summary>
		List<Tuple<String,String,String,String>> mTagErrorList;
		private bool mMultilingual;

		public bool Multilingual
		{
			get { return mMultilingual; }
		}
		public String Name
		{
			get { return "Tag errors and warnings"; }
		}

		public IUrl ReportUrl
		{
			get
			{
				return mProjectUrl.AddFileEscaped(mProjectUrl.NameWithoutExtension + "_TagErrors").ToExtension("htm").ToUrl();
			}
		}

		public TagCheck(IUrl projectUrl,bool multilingual)
		{
			mMultilingual = multilingual;
			mProjectUrl = projectUrl;
			mTagErrorList = new List<Tuple<String,String,String,String>>();
		}

		public bool GenerateReport(XmlDocument report)
		{
		    bool hasError = false;
			XmlNode root = XmlNodeWrapper.AcquireChild(report.DocumentElement, "body");
			XmlNode topLevelDiv = XmlNodeWrapper.AquireChildWithAttribute(root, "div", "id", "QAReport");
			XmlNode tagCheckDiv = XmlNodeWrapper.AquireChildWithAttribute(topLevelDiv, "div", "id", "TagCheck");

			XmlNode header2 = XmlNodeWrapper.AcquireChild(tagCheckDiv, "h2");
			header2.InnerText = String.Format(Name + " for {0}", mProjectUrl.Name);
			// With no entries, writes a "No errors found" heading and returns false without a
			// table.
			if (mTagErrorList.Count == 0)
			{
				XmlNode header3 = XmlNodeWrapper.AcquireChild(tagCheckDiv, "h3");
				header3.InnerText = String.Format("No errors found");
				return false;
			}
			else
			{
				XmlNode table = XmlNodeWrapper.AquireChildWithAttribute(tagCheckDiv, "table", "border", "1");
				StringBuilder tableStr = new StringBuilder("<thead><tr><th>");
				tableStr.Append("Source Segment");                                                                        
				tableStr.Append("</th><th>");
				tableStr.Append("Target Segment Variant");                                                                    
				tableStr.Append("</th><th>");
				tableStr.Append("Errors");                       
				tableStr.Append("</th><th>");
				tableStr.Append("Location");
				tableStr.Append("</th></tr></thead><tbody>");
			    foreach (Tuple<string,string,string,string> tup in mTagErrorList)
			    {
				    String source = tup.Item1;
				    String target = tup.Item2;
				    String errors = tup.Item3;
				    String location = tup.Item4;
					// Newlines and tabs become spaces so each row stays on one line.
					tableStr.AppendLine(MakeRow(source.Replace("\n", " ").Replace("\t", " "), target.Replace("\n", " ").Replace("\t", " "),errors,location));
					hasError = true;
			    }
			    tableStr.Append("</tbody>");
				// InnerXml parses the string as XML, so source, target and errors are escaped in
				// MakeRow.
				table.InnerXml = tableStr.ToString();
			}
			return hasError;
		}

		/// <summary>
		/// Errors is escaped here like source and target, while location is inserted raw because it
		/// is anchor markup.
		/// </summary>
		private String MakeRow(String source, String target,String errors,String location)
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

			return String.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", sourceString, targetString, XmlNodeCreator.ToXmlText(errors), location);
		}

		public bool PerformQA(XliffKit.TranslationUnit tu,ITokenizedString source,ITokenizedString target,int segmentIndex,int tuID,IUrl sourceFile,string sourceLang,string targetLang)
		{
			mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
			mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;
			// The language flags are already updated before this, even when the segment turns out
			// clean.
			List<String> errors = ReportTagProblems(tu, source, target);

			if (errors.Count == 0)
			{
				return true;
			}

			StringBuilder errorString = new StringBuilder();

			// Messages are joined with ";" and no trailing separator, so two messages become
			// "A;B".
			for(int i = 0; i < errors.Count; i++)
			{
				errorString.Append(errors[i]);
				if(i < errors.Count - 1)
				{
					errorString.Append(";");
				}
			}

			String displaySource = source.TaggedString;
			String displayTarget = target.TaggedString;
			String errorsString = errorString.ToString();
			// A ".props" in the name drops one extension. Multilingual projects also strip the
			// language part. Only the link text uses this adjusted name; the href uses sourceFile
			// minus its extension.
			IUrl file =sourceFile.NameWithoutExtension.Contains(".props")
				? sourceFile.RemoveExtension()
				: sourceFile;
			file = Multilingual ? file.RemoveExtension().GetUrlWithoutLanguage().AddExtension(file.Extension) : file;
			String sourceLocation = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(file.GetFileName()) + "</a>";

			if (Multilingual)
			{
				sourceLocation += " - " + XmlLanguageManager.Shared[targetLang].Language;
			}
			String errorLocation = sourceLocation + " Segment #" + segmentIndex;
			// One entry per segment, however many messages it has.
			mTagErrorList.Add(new Tuple<string, string, string, string>(displaySource, displayTarget, errorsString, errorLocation));

			return true;
		}

		/// <summary>
		/// Compares the given segment's source and target tags. It also checks well-formedness on
		/// the whole unit, not just the segment.
		/// </summary>
		private List<String> ReportTagProblems(XliffKit.TranslationUnit tu,ITokenizedString segmentSource,ITokenizedString segmentTarget)
		{
			StringBuilder sourceBuilder = new StringBuilder();
			// Rebuilds the unit's full source by concatenating each segment's XLIFF form, so a tag
			// opened in one segment and closed in another is judged as a whole. A null unit yields
			// empty text.
			foreach (Segment item in tu?.SegSource.Segments ?? new List<Segment>())
			{
				sourceBuilder.Append(item.TokenizedString.XliffString);
			}
			ITokenizedString source = TokenizedString.Create(sourceBuilder.ToString());

			StringBuilder targetBuilder = new StringBuilder();
			foreach(Segment item in tu?.Target.Segments ?? new List<Segment>())
			{
				targetBuilder.Append(item.TokenizedString.XliffString);
			}
			ITokenizedString target = TokenizedString.Create(targetBuilder.ToString());

			List<String> errorList = new List<String>();

			// Only targets that are not TokenizedString.Empty and have display text are checked.
			// An empty target returns no errors.
			if ((segmentTarget != TokenizedString.Empty) && (segmentTarget.DisplayString != ""))
			{
				// When MatchesTagsWith fails, identical tagged strings mean the tags agree but
				// their ID numbers differ. Otherwise the tags themselves differ.
				if (!(segmentSource.MatchesTagsWith(segmentTarget)))
				{
					if (!(segmentSource.TaggedString.Equals(segmentTarget.TaggedString)))
					{
						errorList.Add("Source/Target tags do not match");
					}
					else
					{
						errorList.Add("Source/Target tag ID numbers do not match");
					}
				}
				// Both unit-wide checks can add a message for the same segment after the match
				// message, so the list holds at most three entries.
				if (!target.IsWellFormed)
				{
					errorList.Add("Error: tags in Target segments");
				}

				if (!source.IsWellFormed)
				{
					errorList.Add("Error: tags in Source segments");
				}
			}

			return errorList;
		}
	}
}
