/*
 * Pairs an upload status with a tokenized translation-memory segment and round-trips both through
 * an UploadInfo XML element. ToXml writes Status as an attribute and the segment's XLIFF form as
 * inner XML, which is omitted when the segment is null. The XmlNode constructor reads both values
 * back.
 */
using System;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using System.Xml.Serialization;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class UploadInfo : IUploadInfo
	{
		private UploadStatus mStatus;
		public UploadStatus Status
		{
			get { return mStatus; }
			set { mStatus = value; }
		}

		private ITokenizedString mTranslationMemorySegment;
		public ITokenizedString TranslationMemorySegment
		{
			get { return mTranslationMemorySegment; }
			set { mTranslationMemorySegment = value; }
		}
		
		/// <summary>
		/// Defaults to PendingUpload with no segment.
		/// </summary>
		public UploadInfo() : this (UploadStatus.PendingUpload, null) {}

		public UploadInfo(UploadStatus status, ITokenizedString tmSegment)
		{
			mTranslationMemorySegment = tmSegment;
			mStatus = status;
		}

		/// <summary>
		/// Copies both values from another IUploadInfo; the segment reference is shared, not
		/// cloned.
		/// </summary>
		public UploadInfo (IUploadInfo info)
		{
			mTranslationMemorySegment = info.TranslationMemorySegment;
			mStatus = info.Status;
		}

		public UploadInfo (XmlNode xml)
		{
			// A missing Status attribute means Success; parsing ignores case and throws on a name
			// that UploadStatus lacks.
			string statusStr = XmlNodeWrapper.GetAttributeString (xml, "Status", "Success");
			mStatus = (UploadStatus) Enum.Parse(typeof(UploadStatus), statusStr, true);
			mTranslationMemorySegment = TokenizedString.Create (xml.InnerXml);

		}
		#region |  ToString  |

		public override string ToString()
		{
			return string.Format ("Status: {0}, TM Content: [{1}]", Status, TranslationMemorySegment);
		}

		#endregion

		public XmlNode ToXml()
		{
			XmlNodeCreator c = new XmlNodeCreator ("UploadInfo");
			c.SetAttribute ("Status", Status.ToString());
			if (TranslationMemorySegment != null)
				c.AppendInnerXml (TranslationMemorySegment.XliffString);
			return c.Node;
		}
	}
}
