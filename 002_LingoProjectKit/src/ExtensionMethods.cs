/*
 * Classifies project files by extension and, for some formats, by their first line or by files
 * beside them, and copies files together with the files that belong to them. The predicates stand
 * alone and share no state. SafeCopyTo sends books (a "book" extension, or a mif whose first line
 * opens a Book element) to CopyBookTo. CopyBookTo puts a mif of the book at the destination, loads
 * it with LoadMifDocument and walks the source-to-destination link pairs from UpdateLinks to copy
 * chapters and xliff files. LoadMifDocument always parses with import-object extraction turned
 * off.
 */
using System;
using System.Linq;
using TELTATRO.FramePluginKit;
using TELTATRO.XmlKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.XliffKit;
using TELTATRO.CoreKit;
using TELTATRO.FilePackageKit;
using TELTATRO.MifKit;
using System.IO;

namespace TELTATRO.LingoProjectKit
{
	public static class ExtensionMethods
	{
		/// <summary>
		/// Anything XmlDocumentWrapper.IsXmlFile rejects is refused first, so the extension lists
		/// below only widen the choice among files that pass that test; each later check returns
		/// true on a match, so their order does not change the result.
		/// </summary>
		public static bool IsXmlDiffCandidate(this IUrl newer)
		{
			if (!XmlDocumentWrapper.IsXmlFile(newer))
                return false;
			if (CatapultProject.IsTranslationProspect(newer))
				return true;
			if (newer.HasExtensionIn(CatapultTopicFile.DitaExtensionList))
				return true;
			if (newer.HasExtensionIn("xml"))
				return true;	// accept translation candidate xml
			else
			if (newer.HasExtensionIn(CatapultSnippetFile.ExtensionList))
				return true;
			if (newer.HasExtensionIn(CatapultTopicFile.HtmlExtensionList))
				return true;
			if (newer.HasExtensionIn(CatapultPageLayoutFile.ExtensionList))
				return true;
			if (newer.HasExtensionIn(CatapultMasterPageFile.ExtensionList))
				return true;
			return false;
		}
		
		/// <summary>
		/// An existing file with an xliff extension counts as internal when a companion is found:
		/// the same path with the xliff extension removed, or a skeleton in the same folder
		/// matching "&lt;stripped name&gt;*.&lt;SkeletonExtension&gt;".
		/// </summary>
		public static bool IsInternalXliff(this IUrl u)
		{
			if (! u.HasExtensionIn(XliffFile.ExtensionList))
				return false;
			if (! u.DoesFileExist())
				return false;
			if (u.RemoveExtension().DoesFileExist())
				return true;
			string Mask = String.Format("{0}*.{1}", u.RemoveExtension().Name, XliffFile.SkeletonExtension);
			if (FileSystem.Shared.FindFirstFile(u.ToFolder(), Mask) != null)
				return true;
			// Fallback for names with an underscore: the part from the last underscore of the
			// GetFileName result is dropped, the extension of the stripped url is added back, and
			// the skeleton search runs again.
			if (u.RemoveExtension().Name.Contains("_"))
			{
				string Name = u.RemoveExtension().GetFileName();
				if (! Name.Contains("_"))
					return false;
				Name = Name.Substring(0, Name.LastIndexOf("_"));
				Mask = String.Format("{0}*.{1}", Name + "." + u.RemoveExtension().Extension, XliffFile.SkeletonExtension);
				if (FileSystem.Shared.FindFirstFile(u.ToFolder(), Mask) != null)
					return true;
			}
			return false;
		}
		
		public static bool CouldHaveKeywordsOrConcepts(this IUrl u)
		{
			// All lists are joined with ";" because HasExtensionIn takes several extensions in one
			// string, as in "fm;mif".
			string ExtList = String.Join(";", new string[] {
			                             	CatapultTopicFile.HtmlExtensionList,
			                             	CatapultSnippetFile.ExtensionList,
			                             	CatapultMasterPageFile.ExtensionList,
			                             	FrameLingoProject.TranslationCandidateExtensions, 
			                             });
			return u.HasExtensionIn(ExtList);
		}
		
		public static bool IsMaplikeProjectFile(this IUrl u)
		{
			string ExtList = String.Join(";", new string[] {
			                             	"book",
			                             	"ditamap",
			                             });
			// "book" and "ditamap" are matched by extension alone, but a mif only counts after
			// IsMifBook opens it and reads its first line.
			return u.HasExtensionIn(ExtList) || u.IsMifBook();
		}
		
		public static bool IsMifBook(this IUrl u)
		{
			if (!u.HasExtensionIn("mif")) return false;

			// Only the first line is read, so an empty file gives null and false. The match
			// ignores case, and the trailing space in "<Book " rejects longer tag names.
			using (StreamReader sr = new StreamReader(FileSystem.Shared.OpenFile(u)))
			{
				string firstLine = sr.ReadLine();
				return firstLine != null && firstLine.StartsWith("<Book ", StringComparison.InvariantCultureIgnoreCase);
			}
		}

		public static bool SafeCopyTo(this IUrl u, IUrl destination)
		{
			// Both the delete-old and the read-only choices default to Ask.
			return u.SafeCopyTo(destination, DeleteOldAction.Ask, ReadOnlyAction.Ask);
		}
		
		public static bool SafeCopyTo(this IUrl u, IUrl destination, DeleteOldAction delAction, ReadOnlyAction readAction)
		{
			// Returns false and copies nothing when there is no source or its file is missing.
			if (u == null)
				return false;
			if (!u.DoesFileExist())
				return false;
			
			if (u.HasExtensionIn("book") || u.IsMifBook())
				return u.CopyBookTo(destination, delAction, readAction, false, true, true);
			
			// if we're talking mif, check for the mif import directory and copy it too
			if (u.HasExtensionIn("fm;mif"))
			{
				// The imports folder is the file path with "mifimports" added as an extension, so
				// "a.fm" looks for "a.fm.mifimports". Read-only files cancel the folder copy
				// whatever readAction says.
				IUrl ImportsFolder = u.AddExtension("mifimports");
				if (ImportsFolder.DoesDirectoryExist())
				{
					IUrl NewImportsFolder = destination.ToFolder().AddFolder(ImportsFolder.Name);
					FileSystem.Shared.TryCreateDirectory(NewImportsFolder);
					FileSystem.Shared.TryCopyContents(FileCopy.FileCopyTime, ImportsFolder, NewImportsFolder, null, null, FileTreeOperation.DirectoriesWithFiles, FolderCopy.DoNotCopyFolder, ReadOnlyAction.CancelOperation, PostCopyAction.DoNothingSpecial);
				}
			}
			return FileSystem.Shared.CopyFile(u, destination, delAction, readAction);
		}
		
		public static bool CopyBookTo(this IUrl u, IUrl destination, DeleteOldAction delAction, ReadOnlyAction readAction, bool chaptersToo, bool derivedFilesToo, bool xliffToo)
		{
			// The book ends up at the destination as a mif: a mif source is copied, and any other
			// source is converted through the plugin, installing it first if the check fails. A
			// conversion that leaves no destination file returns false.
			FramePlugin fp = new FramePlugin();
			if (u.HasExtensionIn("mif"))
			{
				FileSystem.Shared.CopyFile(u, destination, delAction, readAction);
			}
			else
			{
				if (!fp.CheckFrameMakerPluginInstalled())
					fp.InstallFrameMakerPlugin();
				fp.ConvertToMif(u, destination, true, false);
				if (!destination.DoesFileExist())
				{
					return false;
				}
			}
			IUrl OriginalXliff;
			IUrl ChangedXliff;
			XliffFile xf;
			MifDocument MifSkeleton;
			if (xliffToo)
			{
				OriginalXliff = u;
				// When "<book>.xlf" does not exist, the first .xlf found in the book's folder is
				// used; otherwise GetXliff receives the book url itself.
				if (! u.AddExtension("xlf").DoesExist())	// check for the source document xliff
				{
					UrlList Us = FileSystem.Shared.CollectFiles(u.ToFolder(), "*.xlf", FileTreeOperation.FilesOnly);
					if (Us.Count > 0)
						OriginalXliff = Us[0];
				}
				xf = XliffFile.GetXliff(OriginalXliff, string.Empty);
				// No xliff for the source, so the same search is repeated around the destination.
				if (xf == null)
				{
					// no xliff for the source, try the destination
					
					ChangedXliff = destination;
					if (! ChangedXliff.AddExtension("xlf").DoesExist())	// check for the destination document xliff
					{
						UrlList Us = FileSystem.Shared.CollectFiles(ChangedXliff.ToFolder(), "*.xlf", FileTreeOperation.FilesOnly);
						if (Us.Count > 0)
							ChangedXliff = Us[0];
					}
					xf = XliffFile.GetXliff(ChangedXliff, string.Empty);
				}
				if (xf != null)
				{
					MifSkeleton = xf.Skeleton.LoadMifDocument();
					MifSkeleton.UpdateLinks(u.ToFolder());
				}
			}
			MifDocument Mif = destination.LoadMifDocument();
			// Each pair maps a linked source file to its destination after the links in the copied
			// book are rewritten against the source folder.
			foreach (var kvp in Mif.UpdateLinks(u.ToFolder(), derivedFilesToo))
			{
				IUrl sourceFile = kvp.Key;
				IUrl destFile = kvp.Value;
				if (chaptersToo)
				{
					if (sourceFile.DoesFileExist())
					{
						// Linked "fm" chapters are converted to mif like the book, and any other
						// linked file is copied as is. A failed conversion returns false at once,
						// and files copied before it stay in place.
						if (sourceFile.HasExtensionIn("fm"))
						{
							fp.ConvertToMif(sourceFile, destFile, true, false);
							if (!destFile.DoesFileExist())
							{
								return false;
							}
						}
						else
							FileSystem.Shared.CopyFile(sourceFile, destFile, delAction, readAction);

						if (xliffToo)
						{
							IUrl xlifFile = u.AddExtension("xlf");
							if (!xlifFile.DoesExist())	// check for the source document xliff
							{
								UrlList Us = FileSystem.Shared.CollectFiles(sourceFile.ToFolder(), "*.xlf", FileTreeOperation.FilesOnly);
								if (Us.Count > 0)
									xlifFile = Us[0];
							}
							xf = XliffFile.GetXliff(sourceFile, string.Empty);
							if (xf != null)
							{
								// The xliff copy goes into the destination chapter's folder under
								// the file name of the xliff's source url.
								xf.SaveCopyTo(destFile.ToFolder().AddFileEscaped(xf.SourceUrl.Name));
							}
						}
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// Extraction of import objects is always off; only unpacking can be chosen. SourceUrl is
		/// set after parsing.
		/// </summary>
		public static MifDocument LoadMifDocument(this IUrl u, bool unpackImportObjects)
		{
			var mif = new MifDocument();
			Parser p = new Parser();
			p.Settings.ExtractImportObjects = false;
			p.Settings.UnpackImportObjects = unpackImportObjects;
			p.Parse(u, mif);
			mif.SourceUrl = u;
			return mif;
		}
		
		public static MifDocument LoadMifDocument(this IUrl u)
		{
			// Loads without unpacking import objects.
			return u.LoadMifDocument(false);
		}
	}
}
