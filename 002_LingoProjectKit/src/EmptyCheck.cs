/*
 * Collects segments whose target has an empty comparison string and reports their source text and
 * location as an HTML table inside a shared QA report. PerformQA is called per segment and appends
 * one entry per empty target to mEmptyTargets; GenerateReport runs afterwards. Only the source
 * language's right-to-left flag matters, and it reflects the last PerformQA call.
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
    public class EmptyCheck : ILingoProjectQA
    {
        private Boolean mSourceRTL;

        /// <summary>
        /// Each item pairs tagged source text with ready-made location markup ending in the segment
        /// number. Duplicates are kept, one per occurrence.
        /// </summary>
        private List<Tuple<String, String>> mEmptyTargets;
        private IUrl mProjectUrl;
        private Boolean mMultilingual;

        public Boolean Multilingual { get { return mMultilingual; } }

        public string Name {  get { return ("Empty target segments"); } }
        public IUrl ReportUrl { get { return (mProjectUrl.AddFileEscaped (mProjectUrl.NameWithoutExtension + "_EmptyTargets").ToExtension ("htm").ToUrl()); } }

        public EmptyCheck(IUrl projectUrl, Boolean multilingual)
        {
            mMultilingual = multilingual;
            mProjectUrl = projectUrl;
            mEmptyTargets = new List<Tuple<String, String>>();
        }

        /// <summary>
        /// Creates or reuses body, the QAReport div and the EmptyCheck div. With no entries it adds
        /// a No errors found heading and returns false. Otherwise it writes one row per entry and
        /// returns true.
        /// </summary>
        public bool GenerateReport (XmlDocument report)
        {
            bool ret = false;

            XmlNode body = XmlNodeWrapper.AcquireChild (report.DocumentElement, "body");
            XmlNode div = XmlNodeWrapper.AquireChildWithAttribute (body, "div", "id", "QAReport");
            XmlNode emptyCheckDiv = XmlNodeWrapper.AquireChildWithAttribute (div, "div", "id", "EmptyCheck");
            XmlNode InfoHeader = XmlNodeWrapper.AcquireChild (emptyCheckDiv, "h2");
            InfoHeader.InnerText = String.Format (Name + " for {0}", mProjectUrl.Name);

            if (mEmptyTargets.Count == 0)
            {
                XmlNode NoErrorsHeader = XmlNodeWrapper.AcquireChild (emptyCheckDiv, "h3");
                NoErrorsHeader.InnerText = String.Format("No errors found");
                return (false);
            }

            XmlNode table = XmlNodeWrapper.AquireChildWithAttribute (emptyCheckDiv, "table", "border", "1");
            var sb = new StringBuilder ("<thead><tr><th>");
            sb.Append ("Source Segment");
            sb.Append ("</th><th>");
            sb.Append ("Location");
            sb.Append ("</th></tr></thead><tbody>");

            foreach (var result in mEmptyTargets)
            {
                var source = result.Item1;
                var location = result.Item2;
                // Newlines and tabs in the source become spaces so each row stays on one line. The
                // location is left as markup.
                sb.AppendLine (MakeRow (source.Replace ("\n", " ").Replace ("\t", " "), location));
                ret = true;
            }
            sb.Append ("</tbody>");

            table.InnerXml = sb.ToString();
            return (ret);
        }

        /// <summary>
        /// Escapes the source and wraps it in an rtl div for right-to-left source languages. The
        /// location is not escaped because it already contains the anchor.
        /// </summary>
        private String MakeRow(String source, String location)
        {
            var sourceRow = mSourceRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(source)) : XmlNodeCreator.ToXmlText(source);
            return (String.Format("<tr><td>{0}</td><td>{1}</td></tr>", sourceRow, location));
        }

        public Boolean PerformQA(TranslationUnit tu, ITokenizedString source, ITokenizedString target, Int32 index, Int32 tuID, IUrl sourceFile, String sourceLang, String targetLang)
        {
            mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;

            // Emptiness is judged on ComparisonString, while the report shows the source
            // TaggedString.
            if (String.IsNullOrEmpty (target.ComparisonString))
            {
                string source_seg = source.TaggedString;

                // The link text drops an extra extension for .props names and, in multilingual
                // projects, the language part. The href keeps the source path without extension.
                var url = ( sourceFile.NameWithoutExtension.Contains(".props") ) ? sourceFile.RemoveExtension() : sourceFile;
                url = (Multilingual) ? url.RemoveExtension().GetUrlWithoutLanguage().AddExtension(url.Extension) : url;

                String location = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(url.GetFileName()) + "</a>";
            
                if(Multilingual)
                {
                    location += " - " + XmlLanguageManager.Shared[targetLang].Language;
                }

                // Produces, for example, the anchor followed by Segment #12.
                var row_location = String.Format ("{0} Segment #{1}", location, index);

                mEmptyTargets.Add (new Tuple<string, string> (source_seg, row_location));
            }
            return (true);
        }
    }
}
