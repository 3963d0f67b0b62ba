// A stand-in for the maker's kit TELTATRO.AppKit: DialogPage, a page (tab) of a screen with pages.
using System.Windows.Forms;

namespace TELTATRO.AppKit {
	public class DialogPage : UserControl {
		/// <summary>The id of the page in the host's help.</summary>
		public string HelpSystemCSHID { get; set; }
	}
}
