/*
 * Replaces variable references in a project folder's top-level topic, snippet, master page and TOC
 * files with their values, then removes the variable definitions from the project.
 * ReplaceVariables loads the first project file found in the folder. When the variables location
 * exists, it also loads a target whose values take priority. For each file, the non-System
 * variables are looked up and written back: TOC files by text substitution, the other files by
 * replacing variable elements with text. Afterwards the variable set files are deleted and listed
 * in DeletedFiles, and Variables elements are stripped from every target. Dispose releases the
 * loaded target.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Specialized;

using TELTATRO.CoreKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{
	public class VariableReplacementController : Controller, IDisposable
	{
		protected IUrl RootFolder { get; set; }
		protected IUrl TargetFileLocation { get; set; }
		protected CatapultTargetFile TargetFile { get; set; }
		protected bool Disposed { get; set; }
		/// <summary>
		/// Holds the variable set files passed to deletion, exposed through DeletedFiles.
		/// </summary>
		protected IList<IUrl> mDeletedFiles;

		public IEnumerable<IUrl> DeletedFiles
		{
			get { return mDeletedFiles; }
		}

		public VariableReplacementController(IUrl variables, IUrl sourceFolder)
		{
			RootFolder = sourceFolder;
			TargetFileLocation = variables;
			mDeletedFiles = new List<IUrl>();
		}

		public override object DoThreadedJob(object argument)
		{
			// Without an existing variables file, the job does nothing.
			if (TargetFileLocation != null && TargetFileLocation.DoesFileExist())
				ReplaceVariables();
			return true;
		}

		public void ReplaceVariables()
		{
			const string system = "System";

			FileSystem fs = new FileSystem();

			IUrl projfile = fs.FindFirstFile(RootFolder, CatapultProject.AllFilePatterns);

			using (var proj = new CatapultProject())
			{
				proj.Load(projfile);

				if (TargetFileLocation != null && TargetFileLocation.DoesFileExist())
					TargetFile = proj.LoadTarget(TargetFileLocation);

				// Collect all variables in the topic, snippet, master page and toc files - just collect at top-level
				UrlList files = fs.CollectFiles(RootFolder, string.Join(";", CatapultTopicFile.FilePatterns, CatapultSnippetFile.FilePatterns, CatapultMasterPageFile.FilePatterns, CatapultTocFile.FilePatterns), FileTreeOperation.OnlyTopFolder);

				// The dictionary accumulates across all files, so values found in earlier files
				// also apply to later TOC files. StringDictionary keys are case-insensitive.
				StringDictionary relevantvars = new StringDictionary();

				foreach (Url u in files)
				{
					var cf = proj.TryLoadFile(u, false);
					try
					{
						if (cf == null)
							continue;
						cf.CacheLinkSet();
						if (cf.Variables.Count == 0)
							continue;

						// get the values - we just need the names, essentially
						foreach (string variable in cf.Variables)
						{
							string folder = null, varName = null;
							// Each variable reference is split into its set name and its variable
							// name.
							FileTagSetFile.SplitLongFileTag(variable, out folder, out varName);

							// system variables are not replaced
							if (folder.Equals(system))
								continue;

							// The stored value can be null when no lookup succeeds; such entries
							// are left untouched in the file.
							relevantvars[variable] = GetVariableValue(proj, folder, varName);
						}

						if (cf is CatapultTocFile)
						{
							// Do a text-based replacement - only deals with variables
							string data = File.ReadAllText(cf.SourceUrl.ToFileSystemPath());
							// The pattern matches [%=name%] without regard to case, with the key
							// regex-escaped. The value is XML-escaped because the TOC text is XML.
							foreach (string key in relevantvars.Keys)
								if (relevantvars[key] != null)
									data = Regex.Replace(data, string.Format(@"\[%={0}%\]", Regex.Escape(key)), m => System.Security.SecurityElement.Escape(relevantvars[key]), RegexOptions.IgnoreCase);
							File.WriteAllText(cf.SourceUrl.ToFileSystemPath(), data);
						}
						else
						{
							// Just rip the new values into the file.
							var doc = XDocument.Parse(cf.Document.OuterXml, LoadOptions.PreserveWhitespace);
							XNamespace mc = XmlDocumentWrapper.MadCapURI;
							XName variableName = mc + "variable";

							// Query for all variable instances where the name does not start with 'System'
							// ToList is required to detach from XDocument (each element return will vaporize on changes to document)
							List<XElement> deleteme = (from n in doc.Descendants(variableName)
													   where !(n.Attribute("name").Value.StartsWith("System."))
													   select n).ToList();
							foreach (XElement del in deleteme)
							{
								// Elements whose name is missing from the dictionary, or whose
								// value is null, stay in place. ReplaceWith with a string inserts
								// a text node.
								string value = relevantvars[del.Attribute("name").Value];
								if (value != null)
									del.ReplaceWith(value);
							}
							doc.Save(u);
						}
					}
					finally
					{
						// Runs on every path, including the continue statements, so each loaded
						// file is released.
						if (cf != null) cf.Dispose();
					}
				}

				// Remove the VariableSets file from everyone
				RemoveVariableSets(proj, fs);

				// Targets are cleaned last, after their values have been used for the replacements
				// above.
				CleanupTargets(proj);
			}
		}

		private void RemoveVariableSets(CatapultProject proj, FileSystem fs)
		{
			// Find the files
			UrlList files = proj.CollectVariableSets();

			foreach (Url f in files)
			{
				fs.TryDeleteFile(f);
				mDeletedFiles.Add(f);
			}
		}

		private void CleanupTargets(CatapultProject proj)
		{
			// The loaded target is taken out of the list and cleaned from its in-memory document
			// instead of being reloaded from disk.
			UrlList targets = proj.CollectTargets(true);
			if (TargetFile != null)
			{
				// Load and clean up this most recent version
				targets.Remove(TargetFile.SourceUrl.ToUrl());
				RemoveVariableClumps(XDocument.Parse(TargetFile.Document.OuterXml), TargetFile.SourceUrl);
			}

			foreach (Url t in targets)
			{
				try
				{
					XDocument xo = new XDocument().Load(t);
					RemoveVariableClumps(xo, t);

				}
				catch (System.Xml.XmlException) { } // doesn't matter, empty target files are okay
			}
		}

		private void RemoveVariableClumps(XDocument xd, IUrl u)
		{
			var variableClumps = from n in xd.Descendants("Variables")
								 select n;

			List<XElement> allNodes = variableClumps.ToList();

			// When there is no Variables element, the file is not rewritten.
			if (allNodes.Count == 0)
				return;

			foreach (var element in allNodes)
			{
				element.Remove();
			}

			xd.Save(u);
		}

		private string GetVariableValue(CatapultProject proj, string setName, string varName)
		{
			// A value in the loaded target takes priority; otherwise the project is asked, using
			// the set and variable name joined again.
			if (TargetFile != null)
				return TargetFile.LookupVariable(setName, varName, true);

			return proj.GetVariableValue(FileTagSetFile.FormatLongFileTag(setName, varName), true);
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The Disposed flag makes repeated calls do nothing; the target is released only when
		/// called with true.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (Disposed)
				return;

			Disposed = true;

			if (disposing)
				if (TargetFile != null)
				{
					((CatapultFile)TargetFile).Dispose();
					TargetFile = null;
				}
		}
		#endregion

	}
}
