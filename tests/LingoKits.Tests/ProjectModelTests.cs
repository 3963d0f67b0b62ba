using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Ionic.Zip;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.LingoTermbaseKit;
using TELTATRO.LingoTranslationMemoryInterfaceKit;
using TELTATRO.XmlKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>Part 002's project model: make, save and reopen projects of each source type.</summary>
	public class ProjectModelTests {
		static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Projects");
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());

		/// <summary>
		/// Makes a project as the host does. Its copy step puts the source into Source/ and Target/ of the project folder
		/// (an archive is copied, and unpacked into Target/); LingoProject.Create on the source gives the project's type;
		/// the project file names the source and the languages; the project's TM and termbase are added; the target files
		/// are added with their segment counts; SaveAs writes the .liprj.
		/// </summary>
		internal static LingoProject NewProject(string folder, string kind, string main, params string[] languages) {
			string source = Path.Combine(folder, "Source"), target = Path.Combine(folder, "Target");
			if (main.EndsWith("zip") || main.EndsWith("idml")) {
				Copy(Path.Combine(DataFolder, kind), target);
				Directory.CreateDirectory(source);
				using (var zip = new ZipFile()) {
					zip.AddDirectory(target);
					zip.Save(Path.Combine(source, main));
				}
			} else {
				Copy(Path.Combine(DataFolder, kind), source);
				Copy(Path.Combine(DataFolder, kind), target);
			}
			IUrl sourceMain = new Url(Path.Combine(source, main)), targetMain = new Url(Path.Combine(target, main));
			IUrl liprj = new Url(Path.Combine(folder, kind + ".liprj"));

			LingoProject project = LingoProject.Create(sourceMain);
			project.SourceUrl = liprj;
			project.SetAttribute("FileFormatVersion", LingoProject.CurrentFileFormatVersion);
			project.SetAttribute("SourceLanguage", "en-us");
			project.SetAttribute("TargetLanguage", string.Join(";", languages));
			XmlNode file = project.Root.AddChild("ProjectFile");
			file.SetAttribute("Source", liprj.ToFolder(), sourceMain);
			file.SetAttribute("Target", liprj.ToFolder(), targetMain);
			XmlDocumentWrapper.Save(project.Document, liprj);
			project.Load(liprj);

			string tm = Path.Combine(folder, kind + ".db");
			LocalTmTests.CreateTm(tm).Dispose();
			project.ProjectTMController.TMConnections.Add(new LingoTranslationMemoryConnectionLite(new Url(tm), false));
			Termbase termbase = ((TermbaseManager)project.ProjectTermbaseController).AddTermbaseWithName(Path.Combine(folder, kind + ".tbx"));
			StringList termbases = Registry.SharedTorbeTra.GetProtectedStringList(GlobalVariables.TermbaseProvidersKey);
			termbases.Insert(0, termbase.SourceUrl.ToString());
			Registry.SharedTorbeTra.SetProtectedList(GlobalVariables.TermbaseProvidersKey, termbases);

			var files = Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => (IUrl)new Url(f)).Where(LingoProject.CanCreateFrom).ToList();
			foreach (string language in languages)
				project.AddFiles(new Url(source + "/"), files.Select(u => new KeyValuePair<IUrl, int>(u, 1)), null, language);
			Assert.Null(project.ExecContext.LastException);
			project.SetBasisInformation(new[] { sourceMain });
			project.SaveAs(liprj);
			return project;
		}

		static void Copy(string from, string to) {
			foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
				string copy = Path.Combine(to, file.Substring(from.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy, true);
			}
		}

		static string[] Names(IEnumerable<IUrl> urls) {
			return urls.Select(u => u.ToString()).OrderBy(s => s).ToArray();
		}

		[Theory]
		[InlineData("Flare", "Demo.flprj", typeof(CatapultLingoProject))]
		[InlineData("Flare", "Demo.flprjzip", typeof(PackageLingoProject))]
		[InlineData("DocToHelp", "Manual.d2h", typeof(DocToHelpLingoProject))]
		[InlineData("Frame", "Guide.mif", typeof(FrameLingoProject))]
		[InlineData("Dita", "guide.ditamap", typeof(DitaLingoProject))]
		[InlineData("InDesign", "Story.idml", typeof(InDesignLingoProject))]
		[InlineData("Mimic", "Demo.miprj", typeof(MimicLingoProject))]
		[InlineData("Mcapp", "App.mcapp", typeof(McappLingoProject))]
		[InlineData("Folder", "*", typeof(FolderLingoProject))]
		[InlineData("Files", "readme.txt", typeof(QuantizedLingoProject))]
		public void MakeSaveAndReopenEachSourceType(string kind, string main, Type type) {
			LingoProject made = NewProject(mFolder, kind, main, "de-de");
			Assert.IsType(type, made);
			Assert.NotEmpty(made.TranslatableFiles);

			LingoProject opened = LingoProject.Create(made.SourceUrl);
			Assert.IsType(type, opened);
			Assert.Equal(new[] { "de-de" }, opened.Languages.ToArray());
			Assert.Equal(Names(made.TranslatableFiles), Names(opened.TranslatableFiles));
			Assert.Equal(Names(made.TargetProjectFiles), Names(opened.TargetProjectFiles));
			Assert.Equal(Path.Combine(mFolder, kind + ".db"), ((TranslationMemoryConnection)opened.ProjectTMController.TMConnections.Single()).ConnectionUrl.ToFileSystemPath());
			Assert.Equal(Path.Combine(mFolder, kind + ".tbx"), opened.ProjectTermbaseController.Termbases.Single(t => t.IsActive).SourceUrl.ToFileSystemPath());
			Assert.Null(opened.SavedException);
		}
	}
}
