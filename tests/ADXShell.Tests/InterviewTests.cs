/*
 * Drives the startInterview and interactive modes by piping commands on standard input. Each test
 * splits the captured output at the "[ADXShell:End]" marker that ends every answer.
 */
using System;
using Xunit;
using static ADXShell.Tests.Shell;

namespace ADXShell.Tests
{
    public class InterviewTests
    {
        private static string[] Answers(string output)
        {
            // Carriage returns are dropped so the "\n" checks hold on either line ending. With
            // StringSplitOptions.None, n markers give n + 1 pieces, the last being whatever
            // follows the final marker.
            return output.Replace("\r", "").Split(new[] { "[ADXShell:End]" }, StringSplitOptions.None);
        }

        [Fact]
        public void StartInterviewRunsInterviewCommands()
        {
            var (output, exitCode) = RunWithInput(
                "show\nupdate -parameters:U1=2&U2=3\nshow -emulation:desktop.xml\nupdate -properties:color=green\nshow\n" +
                "update -properties:\nshow\nhelp\nrestart\nshow\nquit\nshow\n",
                "startInterview", "-fixture:single.xml", "-properties:color=red", Data + "adp");
            var answers = Answers(output);
            Assert.Equal(0, exitCode);
            // Piece 0 answers the startInterview call itself; each later piece answers one input
            // line in order.
            Assert.Equal("OK\n", answers[0]);
            Assert.Contains("<body class=\"red\">Q1 js:false", answers[1]);
            Assert.EndsWith("OK\n", answers[2]);
            Assert.Contains("<body class=\"red\">Q2 js:true", answers[3]);
            Assert.Contains("<body class=\"green\">Q2 js:true", answers[5]);
            // Sending "update -properties:" with nothing after it drops the green set earlier, and
            // the page goes back to blue.
            Assert.Contains("<body class=\"blue\">Q2 js:true", answers[7]);
            Assert.Contains("quit / q", answers[8]);
            Assert.EndsWith("OK\n", answers[9]);
            Assert.Contains("<body class=\"blue\">Q1", answers[10]);
            // The start and ten commands before quit give 11 markers and 12 pieces. The count
            // shows that quit writes no marker and the show after it is never read.
            Assert.Equal(12, answers.Length);
        }

        [Fact]
        public void InteractiveRunsEachLine()
        {
            var (output, exitCode) = RunWithInput(
                "show \"-output:default\" \"-fixture:single.xml\" " + Data + "adc\nshow -output:default -fixture:single.xml\nq\nshow\n",
                "interactive", Data + "adp");
            var answers = Answers(output);
            Assert.Equal(0, exitCode);
            Assert.StartsWith("Please enter the command:\n", answers[0]);
            // The project path on the input line overrides the adp argument. The next line has no
            // path and still gets ADC output, so the project from the previous line is kept.
            Assert.Contains("<div class=\"blue m\">Q1</div>", answers[0]);
            Assert.StartsWith("Please enter a new command:\n", answers[1]);
            Assert.Contains("<div class=\"blue m\">Q1</div>", answers[1]);
            Assert.Equal(3, answers.Length);
        }

        [Fact]
        public void StartInterviewErrors()
        {
            var (usage, usageCode) = Run("startInterview", Data + "adp");
            Assert.Equal(1, usageCode);
            Assert.Contains("The command `startInterview` expect:", usage);
            // Even a usage error ends with the marker, so a caller reading answers never waits
            // forever.
            Assert.EndsWith("[ADXShell:End]\n", usage.Replace("\r", ""));

            // A missing emulation file gives 9, the same code as a missing fixture in ShowTests.
            Assert.Equal(9, Run("startInterview", "-fixture:single.xml", "-emulation:none.xml", Data + "adp").ExitCode);

            var (noBrowser, noBrowserCode) = Run("startInterview", "-fixture:single.xml", "-emulation:nobrowser.xml", Data + "adp");
            Assert.Equal(13, noBrowserCode);
            Assert.Contains("`browser`", noBrowser);
        }
    }
}
