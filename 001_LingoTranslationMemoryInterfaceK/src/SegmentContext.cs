/*
 * Keeps a list of context keys for a segment, each built from the hash codes of the text before
 * and after it, and converts that list to and from a slash-separated string for storage.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

#endregion

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	public class SegmentContext
	{
		private List<string> contexts;

		public bool IsSource { get; set; }

		public SegmentContext()
		{
			this.contexts = new List<string>();
		}

		public SegmentContext(string preContext, string postContext)
		{
			contexts = new List<string>();
			this.AddContext(preContext, postContext);
		}

		public SegmentContext(string dbContext)
		{
			contexts = new List<string>();
            this.contexts.AddRange(
				dbContext.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList());
		}

		public void AddContext(string preContext, string postContext)
		{
			// Builds a key such as "123,-456" from the pre hash, a comma and the post hash, and
			// ContainsContext(pre, post) rebuilds the same form to look it up.
			this.contexts.Add(preContext.GetHashCode() + "," + postContext.GetHashCode());
		}

		public void AddContexts(string dbContext)
		{
			this.contexts.AddRange(dbContext.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList());			
		}

		public bool ContainsContext(string preContext, string postContext)
		{
			return this.contexts.Contains(preContext.GetHashCode() + "," + postContext.GetHashCode());
		}

		public bool ContainsSegmentContext(SegmentContext context)
		{
			// Checks only the other context's first key, and an empty other context gives false.
			return (context.contexts.Count > 0 && this.contexts.Contains(context.contexts[0]));
		}

		public bool ContainsContext(string context)
		{
			return this.contexts.Contains(context);
		}

		/// <summary>
		/// Puts a slash after every key, as in "1,2/3,4/", and parsing drops the empty piece after
		/// the last slash.
		/// </summary>
		public string GetDbString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (string c in this.contexts)
			{
				sb.Append(c + "/");
			}

			return sb.ToString();
		}
	}
}
