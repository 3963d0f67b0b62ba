/*
 * Runs on a worker thread and applies a prepared map of file to tag list. For each entry it makes
 * one SetFileTagsForFile call on the tag provider, reports status and advances progress by one
 * step. The provider does the writing; this class only walks the map in its enumeration order.
 */
using System.Collections.Generic;

using TELTATRO.CoreKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.AppKit;

namespace TELTATRO.LingoProjectKit
{
	public class FileTagUpdaterController : Controller
	{
		protected IDictionary<IUrl, StringList> NewTagSettings { get; set; }
		protected IFileTagProvider TagProvider { get;  set; }
		public FileTagUpdaterController(IFileTagProvider tagProvider, IDictionary<IUrl, StringList> newTagSettings)
		{
			TagProvider = tagProvider;
			NewTagSettings = newTagSettings;

		}

		public override object DoThreadedJob(object argument)
		{
			Update();
			return true;
		}

		public virtual void Update()
		{
			ExecContext.SetProgress(0, NewTagSettings.Count);
			ExecContext.SetStatus("Updating tags in {0} files...", NewTagSettings.Count);
			foreach(var kvp in NewTagSettings)
			{
				IUrl file = kvp.Key;
				StringList tags = kvp.Value;
				TagProvider.SetFileTagsForFile(file, tags);
				// The status line comes after the provider call, so it describes a file whose tags
				// have already been set.
				ExecContext.SetStatus2("Setting {0} tags to {1}...", file.Name, tags.ToString());
				ExecContext.IncProgress(1);
			}
			ExecContext.SetStatus("Done updating tags.");

		}


	}
}
