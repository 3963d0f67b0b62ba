/*
 * Extends the translation view with a writable source side: source text can be set like the
 * translation, and both languages are exposed.
 */
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using System.Xml.Serialization;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public interface ILingoDoubleTranslationView : ILingoTranslationView
	{
		void SetSelectedSourceText (TELTATRO.AppKit.ITokenizedString corrected, object selection, bool propagate);
		string SourceLanguage {get; set;}
		string TargetLanguage {get; set;}
	}
}
