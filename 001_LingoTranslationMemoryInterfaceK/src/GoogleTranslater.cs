/*
 * Machine-translates a text through Google's web translation form and keeps the decoded text in
 * Result. The constructor normalizes both language codes once, and Translate posts them with the
 * text, then extracts the first hidden gtrans field from the returned HTML. Connection failures
 * and unsupported language pairs are reported to the user and leave the source text as the result,
 * while other web errors propagate. TryThreadedTranslate stores the text in mSource so that
 * DoThreadedJob, run by a progress dialog, can translate it; TryTranslate runs synchronously and
 * records any exception in ExecContext.LastException.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using TELTATRO.AppKit;
using System.Threading;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class GoogleTranslater : TELTATRO.CoreKit.Controller
	{
		/// <summary>
		/// Output of the last Translate call: the source text itself after a reported failure, and
		/// empty when the page held no translation.
		/// </summary>
		private string mResult;
		/// <summary>
		/// Text for DoThreadedJob, which ignores its argument and reads this field instead.
		/// </summary>
		private string mSource;
		private string mSourceLanguage;
		private string mTargetLanguage;
		public string Result { get { return mResult; } }

		#region Constructors

		/// <summary>
		/// Defaults the source language to English.
		/// </summary>
		public GoogleTranslater(string lang) : this("en", lang) { }

		public GoogleTranslater(string src, string lang)
		{
			string sourceTag;
			// A null or empty source falls back to en, and a null or empty target below falls back
			// to ja; otherwise the shortened code is used.
			if (string.IsNullOrEmpty(src)) sourceTag = "en";
			else
			{
				sourceTag =  src.ToShortLangCode();
				// special cases with Google
				if (sourceTag == "he") sourceTag = "iw";
				else if (sourceTag == "fil") sourceTag = "tl";
			}

			string targetTag;
			if (string.IsNullOrEmpty(lang))	targetTag = "ja";
			else
			{
				targetTag = lang.ToShortLangCode();
				// special cases with Google
				if (targetTag == "he") targetTag = "iw";
				else if (targetTag == "fil") targetTag = "tl";
			}
	
			mSourceLanguage = sourceTag;
			mTargetLanguage = targetTag;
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
            // Create UTF-8 encoding object
            UTF8Encoding enc = new UTF8Encoding();

			// Create POST data and convert it to a byte array
			string strPost = "";
			// Form fields: sl and tl carry the normalized codes and q the URL-encoded text, so
			// characters such as & in the text cannot split the form.
			strPost = strPost + "sl=" + mSourceLanguage;
			strPost = strPost + "&tl=" + mTargetLanguage;
			strPost = strPost + "&q=" + HttpUtility.UrlEncode(src);
			strPost += "&hl=en";
			strPost += "&eotf=0";
			strPost += "&ie=utf-8&oe=utf-8";
			byte[] data = enc.GetBytes(strPost);


			// Create HttpRequest and set http headers
			HttpWebRequest httpWRequest = (HttpWebRequest) WebRequest.Create("http://www.google.com/translate_t");
			httpWRequest.Method = "POST";
			httpWRequest.ContentType = "application/x-www-form-urlencoded";
			// ContentLength must match exactly the bytes written to the request stream below.
			httpWRequest.ContentLength = data.Length;
			
			// Post data
			Stream RequestStream;
			// Failing to open the request stream is treated as being offline: the user is told,
			// and the untranslated source becomes the result instead of an exception.
			try
			{
				RequestStream = httpWRequest.GetRequestStream();                
			}
			catch (WebException tex)
			{
				Exception userException = new ApplicationException("To use Google's translation service, you must be connected to the internet.", tex);
				new UserAssistent () { ThrowExceptions = false, Message = userException.Message }.ReportException();
				mResult = src;
				return;
			}
			RequestStream.Write(data, 0, data.Length);
			RequestStream.Close();

			// Get response
			WebResponse hwResponse; 
			try
			{
				hwResponse = httpWRequest.GetResponse();
			}
			catch (WebException wex)
			{
				// A dropped keep-alive connection is retried after a 40 ms pause by calling
				// Translate again, which sets mResult itself.
				if (wex.Status == WebExceptionStatus.KeepAliveFailure)
				{
					Thread.Sleep(40);
					Translate(src);
					return;
				}
				else if (wex.Status == WebExceptionStatus.ProtocolError)
				{
					// An HTTP error status is reported as an unsupported language pair naming both
					// languages, and the source is returned unchanged.
					Exception userException = new ApplicationException (string.Format ("Google does not currently support translating from {0} to {1}.  Sorry!",XmlLanguageManager.Shared.GetFullName(mSourceLanguage), XmlLanguageManager.Shared.GetFullName(mTargetLanguage)), wex);
					new UserAssistent () { ThrowExceptions = false, Message = userException.Message }.ReportException();
					mResult = src;
					return;
				}
				// Any other web failure propagates to the caller, where TryTranslate records it.
				throw;
			}

        	// Convert output stream to string
            string result = "";
			using(StreamReader sr = new StreamReader(hwResponse.GetResponseStream(), Encoding.UTF8))
			{
				string resultHTML = sr.ReadToEnd();
				// Lazy match up to the first quote-bracket: a page containing <input type=hidden
				// name=gtrans value="Bonjour"> yields Bonjour; only the first match is used, and
				// no match leaves the result empty.
				Regex r = new Regex("<input type=hidden name=gtrans value=\"(?<translation>[^>]+?)\">");
				MatchCollection mc = r.Matches(resultHTML);
				if (mc.Count > 0)
				{
					result = mc[0].Groups["translation"].Value;
				}
			}
		
			hwResponse.Close();
			// The field value is HTML-escaped in the page, so for example &#39; becomes an
			// apostrophe here.
			mResult = HttpUtility.HtmlDecode(result);
		}

		public bool TryThreadedTranslate(string src, Control refw)
		{
			// Must be set before the dialog runs the job, because DoThreadedJob translates
			// mSource.
			mSource = src;

			using (ThreadProgressDialog dlog = new ThreadProgressDialog())
			{
				dlog.Controller = this;
				DialogResult result = dlog.Run(refw);
				// Cancel returns false; otherwise the translation is read from Result afterwards.
				if (result == DialogResult.Cancel)
					return false;
			}
			return true;
		}

		public bool TryTranslate(string src)
		{
			// Cleared first so that a stale exception from an earlier call is not mistaken for one
			// from this call.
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
