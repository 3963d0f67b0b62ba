/*
 * Lets translation tools read and write the current segment pair in a host view, step between
 * segments, and check whether editing is allowed.
 */
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using System.Xml.Serialization;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// Summary description for ILingoTranslationView.
	/// </summary>
	public interface ILingoTranslationView
	{
		/// <summary>
		/// Selections are opaque objects defined by the view; callers hand them back to the
		/// matching setter.
		/// </summary>
		object			GetSelectedSourceSelection();
		object			GetSelectedTranslatedSelection();
		TELTATRO.AppKit.ITokenizedString GetSelectedTranslatedText();
		TELTATRO.AppKit.ITokenizedString GetSelectedSourceText();
		void			SetSelectedTranslatedText(TELTATRO.AppKit.ITokenizedString translation, object selection, bool propagate);
		void			MoveNext();
		void			MovePrevious();
		bool ReadOnly {get;}
	}
}
