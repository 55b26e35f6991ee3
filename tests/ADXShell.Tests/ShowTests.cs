/*
 * Runs help and the show command against the adc, adp and broken data projects and checks the
 * printed output and exit codes. ADC output goes into a built-in master page with HEAD,
 * PLACEHOLDER and FOOT markers and a timing line, or into a given master page. ADP output is
 * printed as one page.
 */
using System.IO;
using Xunit;
using static ADXShell.Tests.Shell;

namespace ADXShell.Tests
{
    public class ShowTests
    {
        [Fact]
        public void HelpIsPrintedAndNoArgumentIsAnError()
        {
            foreach (var help in new[] { "help", "--help" })
            {
                var (output, exitCode) = Run(help);
                Assert.Equal(0, exitCode);
                Assert.Contains("startInterview", output);
                Assert.DoesNotContain("Invalid command line arguments", output);
            }
            // No arguments at all is an error with code 1, unlike help and --help, which give 0.
            var (error, errorCode) = Run();
            Assert.Equal(1, errorCode);
            Assert.Contains("Invalid command line arguments.", error);
        }

        [Fact]
        public void ShowAdcFillsTheBuiltInMasterPage()
        {
            var (output, exitCode) = Run("show", "-output:default", "-fixture:single.xml", Data + "adc");
            Assert.Equal(0, exitCode);
            // [\s\S]* lets each match cross lines. The background is empty because no theme is
            // set, and ADXEngine gives "" for an unknown theme.
            Assert.Matches(@"HEAD SECTION[\s\S]*<style>\.adc\{background:\}</style>[\s\S]*PLACEHOLDER SECTION[\s\S]*<div class=""blue m"">Q1</div>[\s\S]*FOOT SECTION[\s\S]*<script>var adc = true;</script>", output);
            Assert.Contains("Finished in", output);
        }

        [Fact]
        public void ShowAdcUsesPropertiesAndThemes()
        {
            // Properties are separated by "&", and "%23" is decoded to "#", giving
            // background:#fff.
            var (output, exitCode) = Run("show", "-output:default", "-fixture:single.xml", "-properties:color=red&size=l", "-themes:bg=%23fff", Data + "adc");
            Assert.Equal(0, exitCode);
            Assert.Contains("<div class=\"red l\">Q1</div>", output);
            Assert.Contains("background:#fff", output);
        }

        [Fact]
        public void ShowAdcFillsTheGivenMasterPage()
        {
            var masterPage = Path.GetTempFileName();
            // The three tags differ in case and in the space before "/>", so the replacement must
            // accept all of these forms.
            File.WriteAllText(masterPage, "[<askia-head />][<askia-placeholder/>][<ASKIA-FOOT>]");
            var (output, exitCode) = Run("show", "-output:default", "-fixture:single.xml", "-masterPage:" + masterPage, Data + "adc");
            File.Delete(masterPage);
            Assert.Equal(0, exitCode);
            // Each section is followed by a newline. With a given master page there is no
            // "Finished in" line.
            Assert.StartsWith("[<style>.adc{background:}</style>\n][<div class=\"blue m\">Q1</div>\n][<script>var adc = true;</script>\n]", output.Replace("\r", ""));
            Assert.DoesNotContain("Finished in", output);
        }

        [Fact]
        public void ShowAdpPrintsThePage()
        {
            var (output, exitCode) = Run("show", "-output:default", "-fixture:single.xml", Data + "adp");
            Assert.Equal(0, exitCode);
            // "{% unknown %}" fits none of the forms in ADXEngine.TagRegex, so it is printed as it
            // stands.
            Assert.Contains("<html><body class=\"blue\">Q1 js:false {% unknown %}</body></html>", output);
        }

        [Fact]
        public void ShowErrors()
        {
            Assert.Equal(2, Run("show", "-output:default", "-fixture:single.xml", Data + "nowhere").ExitCode);

            var (usage, usageCode) = Run("show", "-fixture:single.xml", Data + "adc");
            Assert.Equal(1, usageCode);
            Assert.Contains("The command `show` expect:", usage);

            Assert.Equal(9, Run("show", "-output:default", "-fixture:none.xml", Data + "adp").ExitCode);

            var (noOutput, noOutputCode) = Run("show", "-output:nothing", "-fixture:single.xml", Data + "adc");
            Assert.Equal(10, noOutputCode);
            // The error type is named with a lower-case first letter, so NoOutput appears as
            // "noOutput".
            Assert.Contains("LAST ERROR (Error `noOutput`)", noOutput);

            var (missingProperty, missingPropertyCode) = Run("show", "-output:unknownProperty", "-fixture:single.xml", Data + "adc");
            Assert.Equal(10, missingPropertyCode);
            Assert.Contains("LAST ERROR (Error `missingProperty`)", missingProperty);
            // The message names the property that could not be found, here weight, used by the
            // unknownProperty output.
            Assert.Contains("`weight`", missingProperty);

            var (broken, brokenCode) = Run("show", "-output:default", "-fixture:single.xml", Data + "broken");
            Assert.Equal(3, brokenCode);
            // The message comes from ADXMeta.Load, which accepts only the control or page root
            // element in config.xml.
            Assert.Contains("config.xml`: the root element `widget` is neither `control` nor `page`", broken);
        }
    }
}
