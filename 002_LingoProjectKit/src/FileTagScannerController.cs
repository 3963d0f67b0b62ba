/*
 * Runs on a worker thread and collects the file tags of a given list of files into TaggedFiles,
 * keyed by file. Callers read TaggedFiles after the job has finished. A file gets an entry only if
 * it exists, loads, has a source URL and has at least one tag.
 */
using System.Collections.Generic;
using System.Linq;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LingoProjectKit
{
	public class FileTagScannerController : Controller
	{
		public IDictionary<IUrl, StringList> TaggedFiles { get; private set; }
		protected IList<IUrl> FilesToScan { get; set; }
		public FileTagScannerController(IEnumerable<IUrl> filesToScan)
		{
			FilesToScan = filesToScan.ToList();
			TaggedFiles = new Dictionary<IUrl, StringList>();
		}

		public override object DoThreadedJob(object argument)
		{
			Scan();
			return true;
		}

		public virtual void Scan()
		{
			ExecContext.SetProgress2(0, FilesToScan.Count);

			foreach(var fileToScan in FilesToScan)
			{
				// Progress advances before the existence check, so missing or untagged files still
				// count toward the total set above.
				ExecContext.IncProgress2(1);
				if (fileToScan.DoesFileExist())
				{
					using (var loadedFile = LingoProject.GetCatapultFile(fileToScan, null))
					{
						if (loadedFile != null && loadedFile.SourceUrl != null && loadedFile.FileTags != null && loadedFile.FileTags.Count > 0)
						{
							TaggedFiles[fileToScan] = loadedFile.FileTags;
						}
					}
				}
			}

		}
	}
}
