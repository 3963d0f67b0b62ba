/*
 * Finds source texts that received more than one distinct translation within the same target
 * language and writes them as an HTML table into a shared QA report. PerformQA runs per segment
 * and groups locations by target language and source text, then by target text. GenerateReport,
 * called afterwards, lists only groups with two or more target variants. The right-to-left flags
 * for source and target cells come from the most recent PerformQA call.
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
    public class DuplicateCheck : ILingoProjectQA
    {
        Boolean mSourceRTL;
        Boolean mTargetRTL;

        /// <summary>
        /// Keyed by target language and tagged source, so the same source translated into different
        /// languages in a multilingual project is never compared across languages. The inner map
        /// goes from target variant to tab-joined location markup.
        /// </summary>
        private Dictionary<Tuple<string, string>, Dictionary<string, string>> mDuplicateChecker;
        private Boolean mMultilingual;

        private IUrl mProjectUrl;

        public Boolean Multilingual { get { return mMultilingual; } }

        public string Name {  get { return ("Inconsistency in translation of repeated source segments"); } }
        /// <summary>
        /// The report file sits beside the project, named after it with _Duplicates and an htm
        /// extension.
        /// </summary>
        public IUrl ReportUrl { get { return (mProjectUrl.AddFileEscaped (mProjectUrl.NameWithoutExtension + "_Duplicates").ToExtension ("htm").ToUrl()); } }

        public DuplicateCheck(IUrl projectUrl, Boolean multilingual)
        {
            mMultilingual = multilingual;
            mProjectUrl = projectUrl;
            mDuplicateChecker = new Dictionary<Tuple<string, string>, Dictionary<string, string>>();
        }

        /// <summary>
        /// Creates or reuses body, the QAReport div and the DuplicateCheck div. Returns true when
        /// any group has at least two variants. Otherwise it writes a No errors found heading, adds
        /// no table and returns false.
        /// </summary>
        public bool GenerateReport (XmlDocument report)
        {
            bool ret = false;
            
            XmlNode body = XmlNodeWrapper.AcquireChild (report.DocumentElement, "body");
            XmlNode div = XmlNodeWrapper.AquireChildWithAttribute (body, "div", "id", "QAReport");
            XmlNode duplicateCheckDiv = XmlNodeWrapper.AquireChildWithAttribute (div, "div", "id", "DuplicateCheck");
            XmlNode InfoHeader = XmlNodeWrapper.AcquireChild (duplicateCheckDiv, "h2");
            InfoHeader.InnerText = String.Format (Name + " for {0}", mProjectUrl.Name);
            
            var sb = new StringBuilder ("<thead><tr><th>");
            sb.Append ("Source Segment");
            sb.Append ("</th><th>");
            sb.Append ("Target Segment Variant");
            sb.Append ("</th><th>");
            sb.Append ("Location");
            sb.Append ("</th></tr></thead><tbody>");

            // For source Save translated as Speichern in one segment and Sichern in another, two
            // rows result. The first shows the source text, taken from the key's second item; the
            // second leaves the source cell blank.
            foreach (var source in mDuplicateChecker.Keys)
            {
                if (mDuplicateChecker[source].Count > 1)
                {
                    for (int i = 0; i < mDuplicateChecker[source].Count; ++i)
                    {
                        if (i == 0)
                            sb.AppendLine (MakeRow (source.Item2.Replace ("\n", " ").Replace ("\t", " "), mDuplicateChecker[source].ElementAt (i).Key.Replace ("\n", " ").Replace ("\t", " "), mDuplicateChecker[source].ElementAt (i).Value));
                        else
                            sb.AppendLine (MakeRow ("", mDuplicateChecker[source].ElementAt (i).Key.Replace ("\n", " ").Replace ("\t", " "), mDuplicateChecker[source].ElementAt (i).Value));
                    }

                    ret = true;
                }
            }

            sb.Append ("</tbody>");

            if (!ret)
            {
                XmlNode NoErrorsHeader = XmlNodeWrapper.AcquireChild (duplicateCheckDiv, "h3");
                NoErrorsHeader.InnerText = String.Format ("No errors found");
                return (false);
            }

            XmlNode table = XmlNodeWrapper.AquireChildWithAttribute (duplicateCheckDiv, "table", "border", "1");
            // InnerXml parses the markup, so escaped segment text and well-formed location anchors
            // are required.
            table.InnerXml = sb.ToString();
            return (ret);
        }

        /// <summary>
        /// Escapes both texts and wraps each in an rtl div when its language reads right to left.
        /// The location is inserted as ready-made markup.
        /// </summary>
        private String MakeRow(String source, String target, String location)
        {
            var sourceRow = mSourceRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(source)) : XmlNodeCreator.ToXmlText(source);
            var targetRow = mTargetRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(target)) : XmlNodeCreator.ToXmlText(target);
            return (String.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", sourceRow, targetRow, location));
        }

        public Boolean PerformQA(TranslationUnit tu, ITokenizedString source, ITokenizedString target, Int32 index, Int32 tuID, IUrl sourceFile, String sourceLang, String targetLang)
        {
            mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
            mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;

            Tuple<string, string> lang_and_source = new Tuple<string, string>(targetLang, source.TaggedString);
            if (!mDuplicateChecker.ContainsKey(lang_and_source))
            {
                mDuplicateChecker.Add(lang_and_source, new Dictionary<string, string>());
            }

            // The link is built as in the other checks. An extra extension is stripped from .props
            // names, and the language part is dropped from the visible name in multilingual
            // projects. The href points to the source path without extension.
            var url = ( sourceFile.NameWithoutExtension.Contains(".props") ) ? sourceFile.RemoveExtension() : sourceFile;
            url = (Multilingual) ? url.RemoveExtension().GetUrlWithoutLanguage().AddExtension(url.Extension) : url;

            String location = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(url.GetFileName()) + "</a>";
            
            if(Multilingual)
            {
                // Appending the language name tells apart rows from different language files that
                // share one visible file name.
                location += " - " + XmlLanguageManager.Shared[targetLang].Language;
            }

            // An empty target is recorded as a variant like any other. A repeated variant appends
            // a tab and the new location rather than adding a row.
            if (!mDuplicateChecker[lang_and_source].ContainsKey(target.TaggedString))
                mDuplicateChecker[lang_and_source].Add(target.TaggedString, location + " Segment #" + index);
            else
                mDuplicateChecker[lang_and_source][target.TaggedString] = mDuplicateChecker[lang_and_source][target.TaggedString] + "\t" + location + " Segment #" + index;
                
            return(true);
        }
    }
}
