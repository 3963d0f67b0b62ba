/*
 * Finds target texts that translate more than one distinct source text and writes them as an HTML
 * table into a shared QA report. PerformQA is called once per segment and fills mDuplicateChecker,
 * which maps each target text to its source texts and their locations. GenerateReport runs
 * afterwards and emits only targets with two or more sources. The right-to-left flags used for
 * cell layout are overwritten on every PerformQA call, so the report uses the languages of the
 * last segment seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
    public class BackwardDuplicateCheck : ILingoProjectQA
    {
        Boolean mSourceRTL;
        Boolean mTargetRTL;

        private Boolean mMultilingual;

        /// <summary>
        /// The outer key is the tagged target text. The inner key is the tagged source text, and
        /// the inner value is HTML location markup. Repeat hits on the same pair are joined by
        /// tabs.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> mDuplicateChecker;

        public Boolean Multilingual { get { return mMultilingual; } }

        public string Name { get { return ("Repeated target segments with varying source"); } }

        private IUrl mProjectUrl;
        /// <summary>
        /// The report file sits beside the project, named after it with _TargetDuplicates and an
        /// htm extension.
        /// </summary>
        public IUrl ReportUrl { get { return (mProjectUrl.AddFileEscaped (mProjectUrl.NameWithoutExtension + "_TargetDuplicates").ToExtension ("htm").ToUrl()); } }

        public BackwardDuplicateCheck (IUrl projectUrl, Boolean multilingual)
        {
            mMultilingual = multilingual;
            mProjectUrl = projectUrl;
            mDuplicateChecker = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Reuses or creates body, the QAReport div and this check's own div, so several checks can
        /// share one document. Returns true only when at least one target has two or more source
        /// variants. Otherwise it adds a No errors found heading, writes no table and returns
        /// false.
        /// </summary>
        public bool GenerateReport(XmlDocument report)
        {
            bool ret = false;

            XmlNode body = XmlNodeWrapper.AcquireChild(report.DocumentElement, "body");
            XmlNode div = XmlNodeWrapper.AquireChildWithAttribute(body, "div", "id", "QAReport");
            XmlNode targetDuplicateCheckDiv = XmlNodeWrapper.AquireChildWithAttribute(div, "div", "id", "TargetDuplicateCheck");
            XmlNode InfoHeader = XmlNodeWrapper.AcquireChild(targetDuplicateCheckDiv, "h2");
            InfoHeader.InnerText = String.Format(Name + " for {0}", mProjectUrl.Name);

            var sb = new StringBuilder("<thead><tr><th>");
            sb.Append("Target Segment Variant");
            sb.Append("</th><th>");
            sb.Append("Source Segment");
            sb.Append("</th><th>");
            sb.Append("Location");
            sb.Append("</th></tr></thead><tbody>");

            // For a target OK seen with sources Okay and Accept, two rows are written. The first
            // shows OK; the second leaves the target cell blank so the group reads as one block.
            // Rows follow the inner dictionary's enumeration order.
            foreach (var target in mDuplicateChecker.Keys)
            {
                if (mDuplicateChecker[target].Count > 1)
                {
                    for (int i = 0; i < mDuplicateChecker[target].Count; ++i)
                    {
                        // Newlines and tabs in segment text become spaces. The location value is
                        // passed as is because it already holds markup.
                        if (i == 0)
                            sb.AppendLine(MakeRow(target.Replace("\n", " ").Replace("\t", " "), mDuplicateChecker[target].ElementAt(i).Key.Replace("\n", " ").Replace("\t", " "), mDuplicateChecker[target].ElementAt(i).Value));
                        else
                            sb.AppendLine(MakeRow("", mDuplicateChecker[target].ElementAt(i).Key.Replace("\n", " ").Replace("\t", " "), mDuplicateChecker[target].ElementAt(i).Value));
                    }

                    ret = true;
                }
            }

            sb.Append("</tbody>");

            if (!ret)
            {
                XmlNode NoErrorsHeader = XmlNodeWrapper.AcquireChild(targetDuplicateCheckDiv, "h3");
                NoErrorsHeader.InnerText = String.Format("No errors found");
                return (false);
            }

            XmlNode table = XmlNodeWrapper.AquireChildWithAttribute(targetDuplicateCheckDiv, "table", "border", "1");
            // InnerXml parses the built string, so every cell must be well-formed; MakeRow escapes
            // segment text for that reason.
            table.InnerXml = sb.ToString();
            return (ret);
        }

        /// <summary>
        /// Segment text is escaped and, for right-to-left languages, wrapped in an rtl div. The
        /// location is inserted unescaped because it carries the anchor markup.
        /// </summary>
        private String MakeRow(String target, String source, String location)
        {
            var targetRow = mTargetRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(target)) : XmlNodeCreator.ToXmlText(target);
            var sourceRow = mSourceRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(source)) : XmlNodeCreator.ToXmlText(source);
            return (String.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", targetRow, sourceRow, location));
        }

        public Boolean PerformQA(TranslationUnit tu, ITokenizedString source, ITokenizedString target, Int32 index, Int32 tuID, IUrl sourceFile, String sourceLang, String targetLang)
        {
            mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
            mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;

            if(!mDuplicateChecker.ContainsKey(target.TaggedString))
                mDuplicateChecker.Add(target.TaggedString, new Dictionary<string, string>());

            // When the name without its last extension still contains .props, one more extension
            // is stripped. In multilingual projects the language part is then removed through
            // GetUrlWithoutLanguage and the extension put back, so the link text names the shared
            // file.
            var url = ( sourceFile.NameWithoutExtension.Contains(".props") ) ? sourceFile.RemoveExtension() : sourceFile;
            url = (Multilingual) ? url.RemoveExtension().GetUrlWithoutLanguage().AddExtension(url.Extension) : url;

            // The href uses the source file path minus its extension, while the visible text uses
            // the adjusted file name.
            String location = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(url.GetFileName()) + "</a>";
            
            if(Multilingual)
            {
                location += " - " + XmlLanguageManager.Shared[targetLang].Language;
            }

            // An empty target creates only an empty inner map and records nothing, so it never
            // reaches the report. A new source is added as an entry. A repeated source appends a
            // tab and the new location to the existing value.
            if (!mDuplicateChecker[target.TaggedString].ContainsKey(source.TaggedString) && !String.IsNullOrEmpty(target.TaggedString))
                mDuplicateChecker[target.TaggedString].Add(source.TaggedString, location + " Segment #" + index);
            else if(!String.IsNullOrEmpty (target.TaggedString))
                mDuplicateChecker[target.TaggedString][source.TaggedString] = mDuplicateChecker[target.TaggedString][source.TaggedString] + "\t" + location + " Segment #" + index;

                return (true);
        }
    }
}
