/*
 * Machine-translates a text by posting it to the Systranet web form and scraping the translated
 * text out of the returned HTML into Result. The two language codes are joined unchanged into one
 * lp pair. Translate catches nothing, so network and HTTP failures propagate to the caller.
 * TryTranslate records them in ExecContext.LastException, and TryThreadedTranslate runs the same
 * work through DoThreadedJob under a progress dialog after storing the text in mSource.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using TELTATRO.CoreKit;
using System.Windows.Forms;
using TELTATRO.AppKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class SystranTranslator : TELTATRO.CoreKit.Controller
	{
		private string mResult;
		private string mSource;
		private string mSourceLanguage;
		private string mTargetLanguage;
		public string Result { get { return mResult; } }

		#region Constructors
		
		public SystranTranslator(string lang)
		{
			// The single-language constructor fixes the source to en and does no code
			// normalization.
			mSourceLanguage = "en";
			mTargetLanguage = lang;
		}

		public SystranTranslator(string src, string lang)
		{
			mSourceLanguage = src;
			mTargetLanguage = lang;
		}
		
		#endregion

		#region ThreadedOperation

		public override object	DoThreadedJob(object arg)
		{
			Translate(mSource);
			
			return mResult;
		}
		#endregion

		public void Translate(string src)
		{
			// For source en and target de this yields en_de; the codes are used exactly as given.
			string lp = mSourceLanguage + "_" + mTargetLanguage;

			// Create UTF-8 encoding object
            UTF8Encoding enc = new UTF8Encoding();

            StringBuilder sb = new StringBuilder(96);
            sb.Append("lp=" + lp);
            // The text is URL-encoded so that characters such as & cannot break the form fields.
            sb.Append("&text=" + WebUtility.UrlEncode(src));
            sb.Append("&s=TrResult");
            sb.Append("&email=translator@mail.example");
            sb.Append("&code=YOUR_SYSTRAN_CODE");

            // Add UTF-8 charset to use non-ascii characters
            sb.Append("&systran_charset=utf-8");

			// Convert POST data to byte array
			byte[] data = enc.GetBytes(sb.ToString());

			// Create HttpRequest and set http headers
			HttpWebRequest httpWRequest = (HttpWebRequest) HttpWebRequest.Create("http://www.systranet.com/systran/net");
			httpWRequest.Method = "POST";
			httpWRequest.ContentType = "application/x-www-form-urlencoded";
			httpWRequest.ContentLength = data.Length;
			
			// Post data
			Stream RequestStream = httpWRequest.GetRequestStream();                
			RequestStream.Write(data, 0, data.Length);
			RequestStream.Close();
     
			// Get response
			WebResponse hwResponse = httpWRequest.GetResponse();
			string result = "";

			// Convert output stream to string
			using(StreamReader sr = new StreamReader(hwResponse.GetResponseStream(), Encoding.UTF8))
			{
				string resultHTML = sr.ReadToEnd();
				string srcResult = resultHTML;
				const string findStart = "<span class=\"form_field\">Translated text</span><br>";
				const string textareaStart = "<textarea cols=\"60\" rows=\"8\" wrap=\"virtual\">";
				const string textareaEnd = "</textarea>";
				// Locates the output textarea after the Translated text label, ignoring case; each
				// position is moved past its marker so that the next search starts inside the
				// content.
				int findStartPos = resultHTML.IndexOf(findStart, StringComparison.InvariantCultureIgnoreCase);
				// a missing marker leaves nothing to search after it
				findStartPos = findStartPos < 0 ? resultHTML.Length : findStartPos + findStart.Length;
				int textareaStartPos = resultHTML.IndexOf(textareaStart, findStartPos, StringComparison.InvariantCultureIgnoreCase);
				textareaStartPos = textareaStartPos < 0 ? resultHTML.Length : textareaStartPos + textareaStart.Length;
				// If either marker is missing, this search starts at the end of the page and
				// returns -1, so the check below fails and the result stays empty.
				int textareaEndPos = srcResult.IndexOf(textareaEnd, textareaStartPos, StringComparison.InvariantCultureIgnoreCase);

				// Example: with the content starting at 500 and </textarea> at 520, characters 500
				// to 519 are taken and trimmed.
				if ((textareaStartPos > 0) && (textareaEndPos > 0))
				{
					resultHTML = resultHTML.Substring(textareaStartPos, textareaEndPos - textareaStartPos);
					result = resultHTML.Trim();
					// Output longer than 100 characters is discarded, and an empty string is
					// returned instead.
					if (result.Length > 100)
					{
						result = "";
					}
				}
			}
			hwResponse.Close();
			mResult = result;
		}

		public bool TryThreadedTranslate(string src, Control refw)
		{
			// Set first because DoThreadedJob ignores its argument and translates mSource.
			mSource = src;

			using (ThreadProgressDialog dlog = new ThreadProgressDialog())
			{
				dlog.Controller = this;
				DialogResult result = dlog.Run(refw);
				if (result == DialogResult.Cancel)
					return false;
			}
			return true;
		}

		public bool TryTranslate(string src)
		{
			// Cleared so that the caller sees only an exception raised by this call.
			ExecContext.LastException = null;
			try { Translate(src); }
			catch (Exception x)
			{
				ExecContext.LastException = x;
				return false;
			}
			return true;
		}
	}
}
