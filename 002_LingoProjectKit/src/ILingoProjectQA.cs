/*
 * Contract for one QA rule: PerformQA takes a single source/target segment pair with its location
 * and languages, and GenerateReport adds the rule's results to an XML report document.
 */
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.AppKit;
using System.Xml;

namespace TELTATRO.LingoProjectKit
{
	public interface ILingoProjectQA
	{
		IUrl ReportUrl
		{get;}

		bool Multilingual{ get; }

		string Name
		{get;}

		bool PerformQA(TranslationUnit tu, ITokenizedString source, ITokenizedString target, int segmentIndex, int tuID, IUrl sourceFile, string sourceLang, string targetLang);

		bool GenerateReport(XmlDocument report);
	}
}
