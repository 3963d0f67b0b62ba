/*
 * Declares an empty public class whose only member is a parameterless constructor that does
 * nothing.
 */
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.LingoMachineTranslationKit;

using System.Drawing.Imaging;
using Ionic.Zip;

namespace TELTATRO.LingoProjectKit
{
	public class Resources
	{
		public Resources()
		{
		}		
		
	}
}
