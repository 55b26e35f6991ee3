/*
 * Runs the import command on copies of the test projects and checks the fixture it writes. It then
 * feeds that fixture back to show or startInterview to see it rendered. Each test works on a fresh
 * temporary copy, so written fixtures and deleted folders never touch the shared data. The copy is
 * removed in a finally block even when an assert fails.
 */
using System.IO;
using System.Xml;
using Xunit;
using static ADXShell.Tests.Shell;

namespace ADXShell.Tests
{
    public class ImportTests
    {
        private static readonly string Survey = Data + "survey.xml";

        /// <summary>A copy of a test project in a new temporary folder.</summary>
        private static string CopyProject(string name)
        {
            // A random name under the temporary folder keeps runs from sharing a copy. The folder
            // itself is created only through the first file's CreateDirectory.
            var target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (var file in Directory.GetFiles(Data + name, "*", SearchOption.AllDirectories))
            {
                // GetFiles returns paths that start with the directory string as passed, so
                // cutting that prefix leaves the separator and relative path. For example, Data +
                // "adc" + "/config.xml" gives target + "/config.xml".
                var copy = target + file.Substring((Data + name).Length);
                // File.Copy does not create folders, so each file's folder is made first. Folders
                // that hold no file are not copied.
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        private static XmlElement ImportedSurvey(string project, string name)
        {
            var fixture = new XmlDocument();
            fixture.Load(Path.Combine(project, "Tests", "fixtures", name));
            return (XmlElement)fixture.GetElementsByTagName("Survey")[0];
        }

        [Fact]
        public void ImportWritesAnAdcFixture()
        {
            var project = CopyProject("adc");
            try
            {
                // The target name is given without ".xml", yet the file read back is imported.xml.
                // The next test passes "imported.xml" and reads the same name, so the extension is
                // not doubled.
                Assert.Equal(0, Run("import", "-sourcePath:" + Survey, "-targetName:imported", "-currentQuestion:age", project).ExitCode);
                var survey = ImportedSurvey(project, "imported.xml");
                Assert.Equal("default", survey.GetAttribute("ADPName"));
                Assert.Equal("Survey", survey.GetAttribute("Name"));
                Assert.Equal("age", survey.GetAttribute("CurrentQuestion"));
                Assert.Equal(2, survey.GetElementsByTagName("Modality").Count);
                Assert.Equal("What is your gender?", survey.GetElementsByTagName("LongCaption")[0].InnerText);
                Assert.Empty(survey.GetElementsByTagName("Author"));

                // Rendering prints the fixture's current question shortcut, so "age" here shows
                // that the imported CurrentQuestion is the one used.
                var (output, exitCode) = Run("show", "-output:default", "-fixture:imported.xml", project);
                Assert.Equal(0, exitCode);
                Assert.Contains("<div class=\"blue m\">age</div>", output);
            }
            finally
            {
                Directory.Delete(project, true);
            }
        }

        [Fact]
        public void ImportWritesAnAdpFixture()
        {
            var project = CopyProject("adp");
            try
            {
                // On this ADP project an unknown current question still succeeds and simply leaves
                // the attribute out. The same argument on the ADC project fails in ImportErrors.
                Assert.Equal(0, Run("import", "-sourcePath:" + Survey, "-targetName:imported.xml", "-currentQuestion:nothing", project).ExitCode);
                var survey = ImportedSurvey(project, "imported.xml");
                Assert.False(survey.HasAttribute("CurrentQuestion"));
                foreach (XmlElement question in survey.GetElementsByTagName("Question"))
                {
                    Assert.Equal("default", question.GetAttribute("ADCName"));
                }

                // The interview reads "show" then "quit" from the piped input. With no
                // CurrentQuestion, ADXEngine.LoadFixture takes Math.Max(0, -1) = 0, so the first
                // question, gender, is shown.
                var (output, exitCode) = RunWithInput("show\nquit\n", "startInterview", "-fixture:imported.xml", project);
                Assert.Equal(0, exitCode);
                Assert.Contains("<body class=\"blue\">gender", output);
            }
            finally
            {
                Directory.Delete(project, true);
            }
        }

        [Fact]
        public void ImportErrors()
        {
            var project = CopyProject("adc");
            try
            {
                // An unknown question on an ADC must fail before anything is written, hence the
                // check that no file exists.
                Assert.Equal(17, Run("import", "-sourcePath:" + Survey, "-targetName:imported", "-currentQuestion:nothing", project).ExitCode);
                Assert.False(File.Exists(Path.Combine(project, "Tests", "fixtures", "imported.xml")));

                Assert.Equal(16, Run("import", "-sourcePath:" + Data + "none.xml", "-targetName:imported", "-currentQuestion:age", project).ExitCode);

                // The fixtures folder is deleted only now, so the two earlier calls fail for their
                // own reasons and not for the missing folder.
                Directory.Delete(Path.Combine(project, "Tests", "fixtures"), true);
                var (output, exitCode) = Run("import", "-sourcePath:" + Survey, "-targetName:imported", "-currentQuestion:age", project);
                Assert.Equal(15, exitCode);
                Assert.Contains("Could not find the path `" + Path.Combine(project, "Tests", "fixtures") + "`", output);
            }
            finally
            {
                Directory.Delete(project, true);
            }
        }
    }
}
