/*
 * Runs the shell's test command against sample projects under Data and checks the progress marks,
 * summary lines and exit codes it reports. Each fact adds one flag (--verbose, --auto, --usefake,
 * --all or --html) to the same Run call and checks what that flag changes in the output. The last
 * fact builds a throwaway project one piece at a time to get each setup error code.
 */
using System.IO;
using Xunit;
using static ADXShell.Tests.Shell;

namespace ADXShell.Tests
{
    public class TestCommandTests
    {
        [Fact]
        public void TestRunsEveryUnitsFile()
        {
            // The adc project has six tests with one progress mark each: five dots for successes
            // and a trailing N for the one not run, which matches the 5/6 summary; exit code 0
            // goes with no failures.
            var (output, exitCode) = Run("test", Data + "adc");
            Assert.Equal(0, exitCode);
            Assert.StartsWith(".....N", output);
            Assert.Contains("Finished in", output);
            Assert.Contains("5/6 tests runs, 12 assertions, 5 success, 0 failures", output);
        }

        [Fact]
        public void TestVerboseShowsWhyATestFailed()
        {
            var (output, exitCode) = Run("test", "--verbose", Data + "adp");
            Assert.Equal(8, exitCode);
            // Carriage returns are stripped so that the newline after the marks matches whether
            // the output uses \r\n or \n line endings.
            Assert.StartsWith(".F\nProject path: ", output.Replace("\r", ""));
            Assert.Contains("Test: Shows the current question", output);
            // The failure message names the test and section, the expected text and the rendered
            // markup that was actually found.
            Assert.Contains("Test `colour`: the section `page` was expected to contain `red` but was `<html><body class=\"blue\">", output);
            Assert.Contains("2/2 tests runs, 2 assertions, 1 success, 1 failures", output);
        }

        [Fact]
        public void TestRunsATestOncePerCase()
        {
            // The same test name appears once for Small and once for Large, so each case produces
            // its own run.
            var (output, exitCode) = Run("test", "--verbose", Data + "adc");
            Assert.Equal(0, exitCode);
            Assert.Contains("Test: Small - Shows the size", output);
            Assert.Contains("Test: Large - Shows the size", output);
        }

        [Fact]
        public void TestAutoRendersEveryOutput()
        {
            var (output, exitCode) = Run("test", "--auto", Data + "adp");
            Assert.Equal(8, exitCode);
            Assert.StartsWith(".F", output);
            Assert.Contains("Test: missingFile with single.xml", output);
            Assert.Contains("found `missingFile`", output);
        }

        [Fact]
        public void TestUseFakeAssertsTheFakes()
        {
            var (output, exitCode) = Run("test", "--usefake", Data + "adc");
            Assert.Equal(0, exitCode);
            // With --usefake only two of the six adc tests run, so the N marks take the other four
            // places.
            Assert.StartsWith("N.NN.N", output);
            Assert.Contains("2/6 tests runs, 3 assertions, 2 success, 0 failures", output);
        }

        [Fact]
        public void TestAllSummarisesEveryProject()
        {
            var (output, exitCode) = Run("test", "--all", Data);
            Assert.Equal(8, exitCode);
            // adp's failure makes the overall exit code 8, and broken counts as NOT RUN, which
            // keeps the run count at 2/3.
            Assert.Contains("[SUCCESS] " + Data + "adc, 5 success, 0 failures, 1 no run", output);
            Assert.Contains("[FAILED] " + Data + "adp, 1 success, 1 failures, 0 no run", output);
            Assert.Contains("[NOT RUN] " + Data + "broken, 0 success, 0 failures, 0 no run", output);
            Assert.Contains("2/3 projects runs, 2 projects succeed, 1 projects failed", output);
        }

        [Fact]
        public void TestHtmlPrintsMarkup()
        {
            var (output, exitCode) = Run("test", "--html", "--verbose", Data + "adp");
            Assert.Equal(8, exitCode);
            Assert.StartsWith("<div class=\"progress-bar\">", output);
            Assert.Contains("<span class=\"success\">.</span><span class=\"error\">F</span></div>", output);
            Assert.Contains("<section class=\"error\">", output);
            Assert.Contains("<li>Test: Shows the colour red</li>", output);
            Assert.Contains("<pre class=\"error\">Test `colour`:", output);
        }

        [Fact]
        public void TestErrors()
        {
            // A random name under the temp path keeps this project apart from other runs; the
            // finally block deletes it recursively.
            var project = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(project);
            File.WriteAllText(Path.Combine(project, "config.xml"), "<control/>");
            try
            {
                // Each step adds one missing piece so the exit code changes: 4 with only
                // config.xml, 5 once Tests exists, 7 when units.xml can't be parsed and 6 when it
                // parses but is empty.
                Assert.Equal(4, Run("test", project).ExitCode);
                Directory.CreateDirectory(Path.Combine(project, "Tests"));
                Assert.Equal(5, Run("test", project).ExitCode);
                var units = Path.Combine(project, "Tests", "Units");
                Directory.CreateDirectory(units);
                File.WriteAllText(Path.Combine(units, "units.xml"), "<units>");
                var (notXml, notXmlCode) = Run("test", project);
                Assert.Equal(7, notXmlCode);
                Assert.Contains("units.xml`: ", notXml);
                File.WriteAllText(Path.Combine(units, "units.xml"), "<units/>");
                Assert.Equal(6, Run("test", project).ExitCode);
            }
            finally
            {
                Directory.Delete(project, true);
            }
        }
    }
}
