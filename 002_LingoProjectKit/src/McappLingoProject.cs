/*
 * Defines the project kind for files with the mcapp extension: the source language is fixed to
 * English, a folder is required on export, subfolders are supported and keywords are not. The
 * constructor installs CanTranslate as the file evaluator. Renaming the basis project rewrites the
 * first ProjectFiles entry and moves the source and translation files on disk to the new name. It
 * then updates the property cache, saves and recaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using System.ComponentModel;
using TELTATRO.XmlKit;
using TELTATRO.CatapultProjectKit;
using static TELTATRO.CoreKit.FileSystem;
using TELTATRO.LingoProjectUserInterfaceKit;
// using Category = TELTATRO.LingoProjectKit.LingoSetting.Category; (no kit holds LingoSetting; nothing uses Category)
using TELTATRO.XliffKit;

namespace TELTATRO.LingoProjectKit
{
	public class McappLingoProject : LingoProject
	{
		public override Boolean RequiresFolderOnExport
		{
			get { return true; }
		}

		public override Boolean HasSubfolders
		{
			get
			{
				return true;
			}
		}

		public override Boolean SupportsKeywords
		{
			get { return false; }
		}

		public static String TranslationCandidatePatterns =>
			Url.ExtensionListToPatternList(TranslationCandidateExtensions);

		public static String TranslationCandidateExtensions => "mcstrings;mcapp";

		public override void RenameBasisProject(String updatedName)
		{
			IUrl oldBasisFile = ProjectFiles.Keys.First();
			IUrl newBasisL10NUrl = SourceFolder.AddFileEscaped(updatedName).ToExtension(oldBasisFile.Extension);
			IUrl oldTransFile = ProjectFiles[oldBasisFile];
			// The new translation URL takes the basis file's extension, not the extension of the
			// old translation file.
			IUrl newTransL10NUrl = TargetFolder.AddFileEscaped(updatedName).ToExtension(oldBasisFile.Extension);
			// The new pair is stored before the old key is removed, so renaming to the same name
			// just overwrites the entry and the Remove is skipped.
			ProjectFiles[newBasisL10NUrl] = newTransL10NUrl;

			if (!oldBasisFile.Equals(newBasisL10NUrl))
			{
				ProjectFiles.Remove(oldBasisFile);
			}

			// A file already at the destination is deleted so the move cannot collide; when the
			// old file is missing, only the map changes.
			if (oldBasisFile.DoesFileExist())
			{
				if (newBasisL10NUrl.DoesFileExist())
				{
					FileSystem.Shared.DeleteFile(newBasisL10NUrl);
				}
				FileSystem.Shared.MoveFile(oldBasisFile, newBasisL10NUrl);
			}

			if (oldTransFile.DoesFileExist())
			{
				if (newTransL10NUrl.DoesFileExist())
				{
					FileSystem.Shared.DeleteFile(newTransL10NUrl);
				}
				FileSystem.Shared.MoveFile(oldTransFile, newTransL10NUrl);
			}

			FilePropertyCache.RenameBasisProject(oldBasisFile, newBasisL10NUrl);
			Save();
			Cache();
		}

		public override String SourceLanguage
		{
			get { return "en"; }
		}

		internal McappLingoProject()
			: base()
		{
			Evaluator = new CollectorDelegate(CanTranslate);
		}

		public override String ExportApplicationName
		{
			get { return "Localization Manager"; }
		}

		public override String ExportApplicationID
		{
			get { return null; }
		}
		public override string GetVariableValue(string longname)
		{
			return null;
		}

		public static Boolean CanCreateFrom(IUrl u)
		{
			return u.HasExtensionIn("mcapp");
		}
	}
}
