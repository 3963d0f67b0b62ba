/*
 * Lists three cleanup kinds, with duplicate removal explicitly numbered zero and the rest
 * following.
 */
using System.Data.Common;
using TELTATRO.CoreKit;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public enum CleanupType
	{   
		RemoveDuplicates = 0,
		FindReplace,
		Delete
	}
}
