/*
 * Adapts the LingoProject base to Doc-To-Help projects, which are recognised by the d2h extension
 * and have subfolders. RenameBasisProject renames the project file in the source and target
 * folders, along with the target's XLIFF sidecar, then updates the file property cache and
 * persists the project. ProcessDocToHelpXml rewrites a topic file in place, using an HTML parser
 * to produce well-formed XML and stripping segment tags and CDATA sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using Ionic.Zip;

using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.CatapultD2HImportKit;
using TELTATRO.AppKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlEditorKit;
using TELTATRO.LingoProjectUserInterfaceKit;
using TELTATRO.DitaKit;
using TELTATRO.InDesignKit;
using TELTATRO.MifKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.HtmlKit;

namespace TELTATRO.LingoProjectKit
{
	public class DocToHelpLingoProject : LingoProject
	{
		#region Public Properties

		public override string ExportApplicationName { get { return "DocToHelp"; } }

		public override Boolean HasSubfolders { get { return true; } }

		/// <summary>
		/// Shared by CanCreateFrom and RenameBasisProject, so renamed project files keep an
		/// extension that CanCreateFrom accepts.
		/// </summary>
		public static string TranslationCandidateExtensions { get { return "d2h"; } }

		#endregion

		#region Public and Internal Methods

        public override string GetVariableValue(string longname)
        {
            // No Doc-To-Help variables are resolved, so every name yields an empty string.
            return String.Empty;
        }

        public override void RenameBasisProject(string updatedName)
        {
            IUrl projectFile = null;
            foreach (IUrl u in this.ProjectFiles.Keys)
            {
                projectFile = u;
            }

            // Both new paths are built from updatedName plus the d2h extension, one in the source
            // folder and one in the target folder.
            IUrl newSourceProjectFile = this.SourceFolder.AddFileEscaped(updatedName).ToExtension(TranslationCandidateExtensions);
            IUrl originalTargetProjectFile = this.ProjectFiles[projectFile];
            IUrl newTargetProjectFile = this.TargetFolder.AddFileEscaped(updatedName).ToExtension(TranslationCandidateExtensions);
            // The new mapping is added before the old key is removed. When the name is unchanged
            // the two keys are equal, so the entry is only overwritten.
            this.ProjectFiles[newSourceProjectFile] = newTargetProjectFile;

            if (!projectFile.Equals(newSourceProjectFile))
            {
                this.ProjectFiles.Remove(projectFile);
            }

            // Each move first deletes any file already at the destination, so an existing file
            // never blocks the rename.
            if (projectFile.DoesFileExist())
            {
                if (newSourceProjectFile.DoesFileExist())
                    FileSystem.Shared.DeleteFile(newSourceProjectFile);
                FileSystem.Shared.MoveFile(projectFile, newSourceProjectFile);
            }

            if (originalTargetProjectFile.DoesFileExist())
            {
                if (newTargetProjectFile.DoesFileExist())
                    FileSystem.Shared.DeleteFile(newTargetProjectFile);
                FileSystem.Shared.MoveFile(originalTargetProjectFile, newTargetProjectFile);
            }

            // The XLIFF file sits beside the target project file, named as that file with ".xlf"
            // appended.
            IUrl originalXlfFile = originalTargetProjectFile.AddExtension("xlf");
            IUrl newXlfFile = newTargetProjectFile.AddExtension("xlf");
            
            if (originalXlfFile.DoesFileExist())
            {
                if (newXlfFile.DoesFileExist())
                    FileSystem.Shared.DeleteFile(newXlfFile);
                FileSystem.Shared.MoveFile(originalXlfFile, newXlfFile);
            }

            // The cache is renamed only after the files are moved. Save and Cache then persist the
            // new mapping.
            this.FilePropertyCache.RenameBasisProject(projectFile, newSourceProjectFile);
                                     
            this.Save();
            this.Cache();
        }

        public static Boolean CanCreateFrom(IUrl u)
        {
            return u.HasExtensionIn(TranslationCandidateExtensions);
        }

		public override void LoadFileFilters(DialogItemList filters)
		{
            // This first entry combines the translation-candidate patterns with the image
            // patterns.
            DialogItem tcFilters = new DialogItem(LingoProject.TranslationCandidatePatterns + ";" + LingoProject.ImagePatternList, "Translation Candidates");
            filters.Add(tcFilters);
			
            DialogItem anyFile = new DialogItem("*.*", "All Files (*.*)");
			filters.Add(anyFile);

			DialogItem DocToHelpFiles = new DialogItem("*.d2h", "D2H Project Files (*.d2h)");
			filters.Add(DocToHelpFiles);

            DialogItem MicrosoftWordFiles = new DialogItem(Url.ExtensionListToPatternList(LingoProject.WordDocumentExtensionList), String.Format("Microsoft Word Documents ({0})", Url.ExtensionListToPatternList(LingoProject.WordDocumentExtensionList))); 
			filters.Add(MicrosoftWordFiles);
			
			DialogItem DocToHelpTopicFiles = new DialogItem("*.xml", "D2H HTML5 Topics (*.xml)");
			filters.Add(DocToHelpTopicFiles);

            DialogItem htmlDocuments = new DialogItem(Url.ExtensionListToPatternList(FileExtensions.HtmlFile), String.Format("HTML Topics ({0})", Url.ExtensionListToPatternList(FileExtensions.HtmlFile)));
			filters.Add(htmlDocuments);
			
			DialogItem imageFiles = new DialogItem(LingoProject.ImagePatternList, "Image Files");
			filters.Add(imageFiles);
		}

        public static void ProcessDocToHelpXml(IUrl u, String projectType = null)
        {
            try
            {

                XmlDocument xmlDocument = new XmlDocument();
                XDocument xdoc = null;

                // use a full-featured HTML parser to convert to Xml so there's a better 
                // chance the Xml is well formed and thus translatable
                HtmlDocument converter = new HtmlDocument();
                try
                {
                    converter.Load(u, System.Text.Encoding.UTF8);
                    xmlDocument = converter.ToXmlDocument();
                }
                catch (HtmlException)
                {
                }
                catch (NullReferenceException)
                {
                }

                if (xdoc == null)
                    xdoc = XDocument.Parse(xmlDocument.InnerXml, LoadOptions.PreserveWhitespace);

                XName xmlspace = XNamespace.Xml + "space";
                
                // A null projectType is treated as non-idml, so xml:space="preserve" is set on the
                // root.
                if (projectType != "idml")
                {
                    xdoc.Root.SetAttributeValue(xmlspace, "preserve");
                }

                // hack on our part:  TELTATRO can't handle the nested segments we see in Doc to Help...
                String xmlString = XmlStringHelpers.RemoveSegmentTags(xdoc.ToString());

                // this is really just a sanity check... I'm not sure we ever get back text cdata from the Xelement xdoc.ToString()
                // but let's leave it just in case
                xmlString = XmlStringHelpers.ReplaceWhitespaceCDataWithText(xmlString);
                xmlString = XmlStringHelpers.ReplaceTextCDataWithText(xmlString);

                // there's something weird with HtmlAgility's .ToXmlDocument so to be safe we'll just
                // reconstruct an Xml Document #shrug
                if (!xmlString.Equals(xdoc.ToString()))
                {
                    try
                    {
                        // If the cleaned string does not parse, the fallback repeats the cleanup
                        // without ReplaceTextCDataWithText and parses that text instead. An
                        // exception from this second parse reaches the outer catch.
                        xdoc.Root.ReplaceWith(XElement.Parse( xmlString, LoadOptions.PreserveWhitespace));
                    }
                    catch (Exception)
                    {
                        xmlString = XmlStringHelpers.RemoveSegmentTags(xdoc.ToString());
                        xmlString = XmlStringHelpers.ReplaceWhitespaceCDataWithText(xmlString);
                        xdoc.Root.ReplaceWith(XElement.Parse(xmlString, LoadOptions.PreserveWhitespace));
                    }
                }

                // Hidden and read-only attributes are cleared so that Save can overwrite the file.
                if (FileSystem.Shared.IsHidden(u))
                {
                    FileSystem.Shared.SetHidden(u, false);
                }

                FileSystem.Shared.TrySetReadOnly(u, false);

                // Any failure up to and including this save is swallowed by the outer catch, so
                // callers get no indication of whether the file was rewritten.
                xdoc.Save(u);
            }
            catch
            {
            }
        }
        #endregion
    }
}
