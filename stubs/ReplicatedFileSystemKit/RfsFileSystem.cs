// A stand-in for the maker's kit TELTATRO.ReplicatedFileSystemKit: a file system rooted at a folder; here it is the
// local file system itself (no replica).
using System;
using TELTATRO.CoreKit;

namespace TELTATRO.ReplicatedFileSystemKit {
	public class RfsFileSystem {
		RfsFileSystem(IUrl root) {
			Root = root;
		}

		public IUrl Root { get; private set; }

		public static RfsFileSystem Create(IUrl root) {
			return new RfsFileSystem(root);
		}

		/// <summary>All files below the folder that the evaluator accepts.</summary>
		public UrlList CollectFilesDeepWithEvaluator(IUrl folder, FileSystem.CollectorDelegate evaluator) {
			return new FileSystem { Evaluator = evaluator }.CollectFiles(folder, FileTreeOperation.Recursive);
		}
	}
}
