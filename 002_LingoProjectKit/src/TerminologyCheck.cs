/*
 * Flags segments where a project termbase translation appears in the target fewer times than its
 * source term appears in the source. Each PerformQA call searches the termbases with the source
 * text and pairs each hit's source term with the entry's target-language terms. It then compares
 * occurrence counts and appends a row to mTerminologyChecker when the source count is larger.
 * GenerateReport later renders the accumulated rows as an HTML table in the report's QAReport div.
 * Every PerformQA call overwrites the RTL flags, so the report uses the text directions of the
 * last segment checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using System.Collections;
using System.Text.RegularExpressions;
using System.Text;

namespace TELTATRO.LingoProjectKit
{
	public class TerminologyCheck : ILingoProjectQA
	{
		private bool mSourceRTL;
		private bool mTargetRTL;
		private IUrl mProjectUrl;
		/// <summary>
		/// Collected findings: source text, target text, location markup (an HTML link plus segment
		/// number), and the target term reported as missing.
		/// </summary>
		private List<Tuple<string, string, string, string>> mTerminologyChecker;
		private bool mMultilingual;
		/// <summary>
		/// Recreated on each lookup after the previous worker is cancelled and disposed.
		/// </summary>
		private CustomBackgroundWorker mBackgroundWorker;
		private ITermbaseAdminController mTermbaseController;

		public bool Multilingual
		{
			get{ return mMultilingual;}
		}

		public string Name
		{
			get{ return "Incorrect use of project termbases";}	
		}

		/// <summary>
		/// Lazy (source term, target-language term) pairs for the current segment.
		/// </summary>
		private IEnumerable<KeyValuePair<ITermbaseTerm, ITermbaseTerm>> SourceTermsFoundInTermbase { get; set; }

		public IUrl ReportUrl
		{
			get{ return mProjectUrl.AddFileEscaped(mProjectUrl.NameWithoutExtension + "_Terminology").ToExtension("htm").ToUrl();}
		}

		public TerminologyCheck(IUrl projectUrl, ITermbaseAdminController termbaseController, bool multilingual)
		{
			mMultilingual = multilingual;
			mTerminologyChecker = new List<Tuple<string, string, string, string>>();
			mProjectUrl = projectUrl;
			mTermbaseController = termbaseController;
		}

		/// <summary>
		/// Blank targets are skipped. Every path returns true, and findings go to
		/// mTerminologyChecker.
		/// </summary>
		public bool PerformQA(TranslationUnit tu, ITokenizedString source, ITokenizedString target, int segmentIndex, int tuID, IUrl sourceFile, string sourceLang, string targetLang)
		{
			mSourceRTL = XmlLanguageManager.Shared[sourceLang].IsRightToLeft;
			mTargetRTL = XmlLanguageManager.Shared[targetLang].IsRightToLeft;
			if (target.IsEmpty)
			{
				return true;
			}
			// Reset first so that an empty source, which makes GetSourceSideTermsFromTermbase
			// return early, leaves no pairs from the previous segment.
			SourceTermsFoundInTermbase = Enumerable.Empty<KeyValuePair<ITermbaseTerm, ITermbaseTerm>>();
			GetSourceSideTermsFromTermbase(source, sourceLang, targetLang);
			if (SourceSideHasTermFromTermbase(SourceTermsFoundInTermbase))
			{
				CheckTargetSideDoesNotHaveTheTranslationOfSourceTerms(source, target, SourceTermsFoundInTermbase, segmentIndex, sourceFile, targetLang);
			}
			return true;
		}

		private void CancelBackgroundWorker()
		{
			if (mBackgroundWorker != null)
			{
				mBackgroundWorker.CancelThreadAsync();
				mBackgroundWorker.Dispose();
				mBackgroundWorker = null;
			}
		}

		private void GetSourceSideTermsFromTermbase(ITokenizedString source, string sourceLang, string targetLang)
		{
			CancelBackgroundWorker();
			mBackgroundWorker = new CustomBackgroundWorker(new ExecContext());
			if (String.IsNullOrEmpty(source.DisplayString))
			{
				return;
			}
			SourceTermsFoundInTermbase = ProcessResults(source.DisplayString, mTermbaseController.SearchInTermbases(source.DisplayString, sourceLang, targetLang), targetLang);
		}

		/// <summary>
		/// Each hit is a matched key and a termbase entry. The entry's term whose text equals the
		/// key becomes the source side, and it is yielded with every term in targetLang. If several
		/// terms are equal, the last one wins. If none is equal, sourceTerm keeps its value from an
		/// earlier hit, or stays null. Because this is an iterator, the result walks queryResults
		/// again on each enumeration.
		/// </summary>
		private IEnumerable<KeyValuePair<ITermbaseTerm, ITermbaseTerm>> ProcessResults(String source, IEnumerable<KeyValuePair<String, ITermbaseEntry>> queryResults, String targetLang)
		{
			ITermbaseTerm sourceTerm = null;
			foreach (KeyValuePair<String, ITermbaseEntry> res in queryResults)
			{
				foreach (ITermbaseTerm term in res.Value.Terms)
				{
					if (term.Text == res.Key)
					{
						sourceTerm = term;
					}
				}
				foreach (ITermbaseTerm targetTerm in res.Value.Terms)
				{
					if (targetTerm.Language == targetLang)
					{
						yield return new KeyValuePair<ITermbaseTerm, ITermbaseTerm>(sourceTerm, targetTerm);
					}
				}
			}
		}

		private bool SourceSideHasTermFromTermbase(IEnumerable<KeyValuePair<ITermbaseTerm, ITermbaseTerm>> sourceTermsFoundInTermbase)
		{
			return sourceTermsFoundInTermbase.Count() > 0;
		}

		/// <summary>
		/// Counts each distinct source term in the source text, then sums the target-text counts of
		/// all target terms paired with it, and stores a row when the source count is larger.
		/// Regex.Escape makes terms literal but unanchored, so "file" also matches inside "files".
		/// The registry flag QA/TermCase turns on case-sensitive matching. Example: the term file
		/// occurs twice in "Save file, close file" and its translation occurs once in the target,
		/// so 2 &gt; 1 records a row.
		/// </summary>
		private void CheckTargetSideDoesNotHaveTheTranslationOfSourceTerms(ITokenizedString source, ITokenizedString target, IEnumerable<KeyValuePair<ITermbaseTerm, ITermbaseTerm>> sourceTermsFoundInTermbase, int segmentIndex, IUrl sourceFile, string targetLang)
		{
			int countOfTermOccurancesInSourceSideStr;
			List<String> searchedSourceTermsUnique = new List<string>();
			List<Tuple<string, int>> sourceTermsCountInSourceSide = new List<Tuple<string, int>>();
			bool contains;
			foreach (KeyValuePair<ITermbaseTerm, ITermbaseTerm> searchedTermPair in sourceTermsFoundInTermbase)
			{
				contains = false;
				foreach (string term in searchedSourceTermsUnique)
				{
					if (searchedTermPair.Key.Text == term)
					{
						contains = true;
					}
				}
				if (!contains)
				{
					searchedSourceTermsUnique.Add(searchedTermPair.Key.Text);
				}
			}

			foreach (string searchedSourceTerm in searchedSourceTermsUnique)
			{
				if (Registry.Shared.GetBool("QA/TermCase", false))
				{
					countOfTermOccurancesInSourceSideStr = Regex.Matches(source.DisplayString, Regex.Escape(searchedSourceTerm)).Count;
				}
				else
				{
					countOfTermOccurancesInSourceSideStr = Regex.Matches(source.DisplayString, Regex.Escape(searchedSourceTerm), RegexOptions.IgnoreCase).Count;
				}
				sourceTermsCountInSourceSide.Add(new Tuple<string, int>(searchedSourceTerm, countOfTermOccurancesInSourceSideStr));
			}

			// A name containing ".props" loses one extension, and multilingual projects also drop
			// the language part but keep the extension. The link points at the source file without
			// its extension.
			var file = sourceFile.NameWithoutExtension.Contains(".props") ? sourceFile.RemoveExtension() : sourceFile;
			file = Multilingual ? file.RemoveExtension().GetUrlWithoutLanguage().AddExtension(file.Extension) : file;
			var sourceLocation = "<a href=\"" + XmlNodeCreator.ToXmlText(sourceFile.RemoveExtension().ToFileSystemPath()) + "\">" + XmlNodeCreator.ToXmlText(file.GetFileName()) + "</a>";
			if (Multilingual)
			{
				sourceLocation += " - " + XmlLanguageManager.Shared[targetLang].Language;
			}

			foreach (string searchedSourceTerm in searchedSourceTermsUnique)
			{
				int countOfTermOccurancesInTargetSideStr = 0;
				string searchedTargetTerm = string.Empty;
				foreach (KeyValuePair<ITermbaseTerm, ITermbaseTerm> pair in sourceTermsFoundInTermbase)
				{
					if (searchedSourceTerm == pair.Key.Text)
					{
						// When a source term has several target translations, all of them are
						// counted, but the reported term is the last one paired with it.
						searchedTargetTerm = pair.Value.Text;
						if (Registry.Shared.GetBool ("QA/TermCase", false))
						{
							countOfTermOccurancesInTargetSideStr += Regex.Matches (target.DisplayString, Regex.Escape(searchedTargetTerm)).Count;
						}
						else
						{
							countOfTermOccurancesInTargetSideStr += Regex.Matches (target.DisplayString, Regex.Escape(searchedTargetTerm), RegexOptions.IgnoreCase).Count;
						}
					}
				}
				// A target count equal to or above the source count produces no row.
				foreach (var sourceTermCount in sourceTermsCountInSourceSide)
				{
					if (sourceTermCount.Item1 == searchedSourceTerm && sourceTermCount.Item2 > countOfTermOccurancesInTargetSideStr)
					{
						mTerminologyChecker.Add(new Tuple<string, string, string, string>(source.DisplayString,
							target.DisplayString, sourceLocation + " Segment #" + segmentIndex, searchedTargetTerm));
					}
				}
			}
		}

		/// <summary>
		/// Creates or reuses body, div#QAReport and div#TerminologyCheck. Returns false under a "No
		/// errors found" heading when nothing was recorded, otherwise true.
		/// </summary>
		public bool GenerateReport(XmlDocument report)
		{
			var body = XmlNodeWrapper.AcquireChild(report.DocumentElement, "body");
			var qaReportNode = XmlNodeWrapper.AquireChildWithAttribute(body, "div", "id", "QAReport");
			var terminologyCheckNode = XmlNodeWrapper.AquireChildWithAttribute(qaReportNode, "div", "id", "TerminologyCheck");
			var ruleTitleNode = XmlNodeWrapper.AcquireChild(terminologyCheckNode, "h2");
			ruleTitleNode.InnerText = String.Format(Name + " for {0}", mProjectUrl.Name);
			if (mTerminologyChecker.Count == 0)
			{
				var noErrorsNode = XmlNodeWrapper.AcquireChild(terminologyCheckNode, "h3");
				noErrorsNode.InnerText = string.Format("No errors found");
				return false;
			}
			var terminologyTableNode = XmlNodeWrapper.AquireChildWithAttribute(terminologyCheckNode, "table", "border", "1");

			var terminologyTableSb = new StringBuilder("<thead><tr><th>");
			terminologyTableSb.Append("Source Segment");
			terminologyTableSb.Append("</th><th>");
			terminologyTableSb.Append("Target Segment Variant");
			terminologyTableSb.Append("</th><th>");
			terminologyTableSb.Append("Location");
			terminologyTableSb.Append("</th><th>");
			terminologyTableSb.Append("Missing Term");
			terminologyTableSb.Append("</th></tr></thead><tbody>");
			bool ret = false;
			foreach (var tuple in mTerminologyChecker)
			{
				terminologyTableSb.AppendLine(MakeRow(tuple.Item1.Replace("\n", " ").Replace("\t", " ")
						, tuple.Item2.Replace("\n", " ").Replace("\t", " "), tuple.Item3, tuple.Item4));
				ret = true;
			}
			terminologyTableSb.Append("</tbody>");
			// Assigned as InnerXml, so every row must be well-formed XML. Segment texts are
			// escaped in MakeRow, while the location is inserted as prebuilt markup.
			terminologyTableNode.InnerXml = terminologyTableSb.ToString();

			return ret;
		}


		/// <summary>
		/// Escapes all text cells and wraps source and target in an rtl div when the matching flag
		/// from the last PerformQA call is set.
		/// </summary>
		private string MakeRow(string source, string target, string location, string problemString)
		{
			var sourceRow = mSourceRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(source)) : XmlNodeCreator.ToXmlText(source);
			var targetRow = mTargetRTL ? string.Format("<div dir=\"rtl\">{0}</div>", XmlNodeCreator.ToXmlText(target)) : XmlNodeCreator.ToXmlText(target);
			return string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", sourceRow, targetRow, location, XmlNodeCreator.ToXmlText(problemString));
		}
	}
}
