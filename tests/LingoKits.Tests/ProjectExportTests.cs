using System;
using System.IO;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LingoProjectKit;
using Xunit;

namespace LingoKits.Tests {
	/// <summary>Export of a translated project to its original format (ExportProjectController: built when issue 9's
	/// UpdateKeywordsConceptsController is in the build, see the test project).</summary>
	public class ProjectExportTests {
		readonly string mFolder = Path.Combine(Path.GetTempPath(), "lingo-tests", Guid.NewGuid().ToString());

		[Theory]
		[InlineData("Flare", "Demo.flprj", "Content/Topic.htm")]
		[InlineData("Folder", "*", "Docs/notes.htm")]
		[InlineData("Files", "readme.txt", "readme.txt")]
		public void ExportATranslatedProjectWarnsInTrialAndZips(string kind, string main, string file) {
			LingoProject project = ProjectModelTests.NewProject(mFolder, kind, main, "de-de");
			ProjectJobTests.Run(new XliffGeneratorController(project.TargetFolder, project.SourceLanguage, project.Languages, null));
			var mt = new TELTATRO.LingoMachineTranslationKit.LingoMTController(project.SourceLanguage);
			mt.AddWrapper(TELTATRO.LingoMachineTranslationKit.MTProviders.StandIn);
			ProjectJobTests.Run(new ProjectMTController(project, mt));
			UserAssistent.ClearReports();

			IUrl output = new Url(Path.Combine(mFolder, "Out") + "/");
			ProjectJobTests.Run(new ExportProjectController(project, output, true, "de-de"));
			Assert.True(GlobalVariables.InTrial);
			Assert.Contains(UserAssistent.Reports, r => r.Caption == "Trial Mode" && r.Message.Contains("trial mode"));
			string[] written = Directory.GetFiles(Path.Combine(mFolder, "Out"), "*", SearchOption.AllDirectories);
			string exported = written.Single(f => f.Replace('\\', '/').EndsWith(file));
			Assert.Contains("[de-de] ", File.ReadAllText(exported));
			Assert.Contains(written, f => f.EndsWith(".zip"));
		}
	}
}
