/*
 * Parses console arguments into settings held on one ADXCommandLine instance, then dispatches to a
 * handler that runs unit tests, renders an output, imports a survey XML into a fixture, or drives
 * an interactive or interview session. InitArgs resets and refills the shared fields (command,
 * options, flags and the loaded project meta), and every handler reads them, so Run always calls
 * InitArgs first, including for each line typed in interactive mode. Test runs gather TestData
 * items, run them one by one and add their counts into ProjectData records, which RunAllTests sums
 * across sub-folders. Interview mode keeps one engine alive across commands read from standard
 * input until `quit`, `q` or end of input. Every handler returns an ExitCode, which ConsoleMain
 * stores as the process exit status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using ADXAPI;

namespace ADXShell
{
	public static class CommandLine
    {
        /// <summary>
        /// The result of Run goes into Environment.ExitCode instead of being returned, so the
        /// process exit status is whatever the chosen handler reported.
        /// </summary>
        public static void ConsoleMain(IList<string> args)
        {
            var engine = new ADXCommandLine();
            Environment.ExitCode = engine.Run(args);
        }

		/// <summary>
		/// Each value is cast to int and used directly as a process exit status. Success must stay
		/// 0, because InitTestsCollection compares against default(ExitCode) to detect that no file
		/// failed.
		/// </summary>
		[Flags]
        private enum ExitCode
        {
			Success = 0,
			InvalidArgs = 1,
			ADXDirNotFound = 2,
			CannotLoadADXMeta = 3,
			TestsDirNotFound = 4,
			UnitsDirNotFound = 5,
			NoTests = 6,
			CannotLoadTestFile = 7,
			TestFailed = 8,
			CannotLoadFixtureFile = 9,
			ShowWithError = 10,
			MasterPageNotFound = 12,
			CannotLoadBrowserInfo = 13,
			CannotUpdateBrowserInfo = 14,
			CannotLoadFixture = 15,
			CannotLoadXml = 16,
			CannotFindQuestion = 17
        }

		/// <summary>
		/// Test is the default when no command word is given; if several command words appear, the
		/// last one wins because each assignment overwrites the previous one.
		/// </summary>
		private enum CommandType
        {
            Help,
            Test,
            Show,
            Interactive,
			StartInterview,
			ImportXML
        }

		/// <summary>
		/// Only used inside an interview session. Help is both the default and the fallback for
		/// unknown input.
		/// </summary>
		private enum InterviewCommandType
        {
			Help,
			Update,
			Show,
			Restart
        }

        /// <summary>
        /// One runnable test plus the labels that the report messages print. Test may be null, in
        /// which case RunTests counts it as not run.
        /// </summary>
        private class TestData
        {
            public ITest Test { get; set; }
            public string Name { get; set; }
			public string FileName { get; set; }
			public string ProjectPath { get; set; }
        }

        /// <summary>
        /// Per-project counters filled by RunTests. HasRun is false when the meta or the test files
        /// could not be loaded, or when every collected test ended up not run.
        /// </summary>
        private class ProjectData
        {
            public ProjectData(string path)
            {
                Path = path;
            }

            public string Path { get; private set; }

            public bool HasRun { get; set; }

            public int TestCount { get; set; }

            public int SuccessCount { get; set; }

            public int FailureCount { get; set; }

			public int NoRunCount { get; set; }

			public double Duration { get; set; }

			public int AssertCount { get; set; }
        }

        /// <summary>
        /// Aggregates over several projects for the RunAllTests summary. The Get*Count methods that
        /// take no project prefix sum test-level counters, while the GetProject* methods count
        /// projects.
        /// </summary>
        private class ProjectDataCollection : List<ProjectData>
        {
            public ProjectDataCollection(List<ProjectData> list)
            {
                AddRange(list);
            }

            public int GetProjectNoRunCount()
            {
                return this.Count(data => !data.HasRun);
            }

            public int GetProjectSuccessCount()
            {
                return this.Count(data => data.FailureCount == 0);
            }

            public int GetProjectFailureCount()
            {
                return this.Count(data => data.FailureCount != 0);
            }

            public int GetTestCount()
            {
                return this.Sum(data => data.TestCount);
            }

            public int GetSuccessCount()
            {
                return this.Sum(data => data.SuccessCount);
            }

            public int GetFailureCount()
            {
                return this.Sum(data => data.FailureCount);
            }

            public int GetNoRunCount()
            {
                return this.Sum(data => data.NoRunCount);
            }

            public double GetDuration()
            {
                return this.Sum(data => data.Duration);
            }

			public int GetAssertCount()
            {
                return this.Sum(data => data.AssertCount);
            }
		}

		/// <summary>
		/// Flags are compared whole against the lower-cased argument, so `--VERBOSE` also matches.
		/// </summary>
		private const string FlagVerbose = "--verbose";
		private const string FlagAutoTests = "--auto";
		private const string FlagAll = "--all";
		private const string FlagAgainstFake = "--usefake";
		private const string FlagHtml = "--html";

		private const string CommandTest = "test";
		private const string CommandShow = "show";
		private const string CommandHelp = "help";
		private const string CommandAltHelp = "--help";
		private const string CommandImport = "import";
		private const string CommandInteractive = "interactive";
		private const string CommandInteractiveAlt = "--i";
		private const string CommandStartInterview = "startinterview";
		private const string CommandInterviewUpdate = "update";
		private const string CommandInterviewShow = "show";
		private const string CommandInterviewRestart = "restart";

		/// <summary>
		/// Options are prefixes: the prefix is matched case-insensitively and everything after the
		/// colon is kept with its original casing as the value.
		/// </summary>
		private const string OptionOutput = "-output:";
		private const string OptionFixture = "-fixture:";
		private const string OptionSourcePath = "-sourcePath:";
		private const string OptiontargetName = "-targetName:";
		private const string OptionCurrentQuestion = "-currentQuestion:";
		private const string OptionEmulation = "-emulation:";
		private const string OptionMasterPage = "-masterPage:";
		private const string OptionProperties = "-properties:";
		private const string OptionParameters = "-parameters:";
		private const string OptionThemes = "-themes:";

		/// <summary>
		/// Sub-folder of `&lt;project&gt;\Tests` that UpdateInterviewBrowserInfo reads emulation
		/// fixtures from.
		/// </summary>
		private const string EmulationsDirectoryName = "emulations";

        /// <summary>
        /// Holds all parsed state between calls. In interactive mode the same instance serves
        /// several Run calls: InitArgs resets most fields, but _adxMeta, _isInteractiveMode and
        /// _testAllRootDirPath keep their values from earlier commands.
        /// </summary>
        private class ADXCommandLine
		{
			private CommandType _command = CommandType.Test;
			private string _output = "";
			private string _fixture = "";
			private string _sourcePath = "";
			private string _targetName = "";
			private string _currentQuestion = "";
			private string _emulation = "";
			private string _masterPage = "";
			private string _properties = "";
			private string _themes = "";
			/// <summary>
			/// Stays null until a project directory has been loaded; Show, ImportXML and
			/// InitTestsCollection report CannotLoadADXMeta when it is still null.
			/// </summary>
			private ADXAPI.IADXMeta _adxMeta = null;
			/// <summary>
			/// Set once by Interact. From then on, a missing or empty project path is no longer an
			/// error in InitArgs.
			/// </summary>
			private bool _isInteractiveMode = false;
            private bool _verbose = false;
			private bool _useFake = false;
			/// <summary>
			/// Records that the option was present even when its value is empty, so the interview
			/// code can clear existing properties with `-properties:` alone. _hasThemesArg works
			/// the same way for themes.
			/// </summary>
			private bool _hasPropertiesArg = false;
			private bool _hasThemesArg = false;
			private bool _autoTests = false;
			private bool _testAll = false;
			private string _testAllRootDirPath = "";
			private readonly Printer _printer = new Printer();

			/// <summary>
			/// Lower-case element names that WriteRecursively keeps when copying a survey XML. Both
			/// lists hold the same names, so the project type only decides which list is consulted.
			/// </summary>
			private List<string> ADPElements = new List<string>() 
			{"survey", "languages", "language", "questions", "question", "modalities", "modality", "shortcaption", "longcaption", "resources", "resource", "incontrol",
            "params", "mime", "path", "errormessages", "screengroups", "buttons", "internetoptions", "errors", "table", "javascript", "livepath", "exit"};
			private List<string> ADCElements = new List<string>() 
			{"survey", "languages", "language", "questions", "question", "modalities", "modality", "shortcaption", "longcaption", "resources", "resource", "incontrol",
			"params", "mime", "path", "errormessages", "screengroups", "buttons", "internetoptions", "errors", "table", "javascript", "livepath", "exit"};

			/// <summary>
			/// Namespace and schema location values that createSqueleton writes on the root
			/// `fixture` element of an imported fixture.
			/// </summary>
			private string _xmlns = "http://schemas.example/2.1.0/ADXUnitTestSchema";
			private string _xsi = "http://www.w3.org/2001/XMLSchema-instance";
			private string _schemaLocation = "http://schemas.example/2.1.0/ADXUnitTestSchema https://schemas.example/ADXSchema/2.1.0/ADXUnitTests.xsd";

			/// <summary>
			/// Resets every per-command field, reads flags, commands and options from all
			/// arguments, then treats the last argument as the project path and loads its meta. It
			/// returns Success when the caller may continue.
			/// </summary>
			private ExitCode InitArgs(ICollection<string> args)
            {
                // An empty argument list prints usage on the error output and stops before any
                // field is reset.
                if (args.Count == 0)
                {
                    PrintHelp(true);
                    return ExitCode.InvalidArgs;
                }

                _command = CommandType.Test;
				_printer.Mode = Printer.PrintMode.Default;
				_verbose = false;
				_useFake = false;
				_autoTests = false;
				_testAll = false;
				_output = "";
				_fixture = "";
				_sourcePath = "";
				_targetName = "";
				_currentQuestion = "";
				_emulation = "";
                _masterPage = "";
				_properties = "";
				_themes = "";
				_hasPropertiesArg = false;
				_hasThemesArg = false;

				// Strips one pair of surrounding double quotes, so an argument written as "C:\My
				// ADX" becomes C:\My ADX before it is matched.
				Regex quoteRegex = new Regex("^\"(.*)\"$");
                foreach (var arg in args)
                {
                    var content = arg.Trim();
                    if (quoteRegex.IsMatch(content))
                    {
                        content = quoteRegex.Match(content).Groups[1].Value;
                    }
                    // Command words and flags are matched after lower-casing. The continue skips
                    // the option checks, because a recognised word cannot also be an option.
                    switch (content.ToLowerInvariant())
                    {
                        case CommandHelp:
						case CommandAltHelp:
							_command = CommandType.Help;
                            continue;
						case CommandTest:
							_command = CommandType.Test;
							continue;
						case CommandShow:
							_command = CommandType.Show;
							continue;
						case CommandInteractive:
						case CommandInteractiveAlt:
							_command = CommandType.Interactive;
							continue;
						case CommandStartInterview:
							_command = CommandType.StartInterview;
							continue;
						case CommandImport:
							_command = CommandType.ImportXML;
							continue;
						case FlagVerbose:
                            _verbose = true;
                            continue;
						case FlagAutoTests:
							_autoTests = true;
							continue;
						case FlagAll:
							_testAll = true;
							continue;
						case FlagAgainstFake:
							_useFake = true;
							continue;
						case FlagHtml:
							_printer.Mode = Printer.PrintMode.Html;
							continue;
					}

                    // Only the first matching prefix applies. A repeated option overwrites the
                    // earlier value, so `-output:a -output:b` leaves `b`.
                    if (content.StartsWith(OptionOutput, true, CultureInfo.InvariantCulture))
                    {
						_output = content.Substring(OptionOutput.Length);
                    }
					else if (content.StartsWith(OptionFixture, true, CultureInfo.InvariantCulture))
					{
						_fixture = content.Substring(OptionFixture.Length);
                    }
					else if (content.StartsWith(OptionSourcePath, true, CultureInfo.InvariantCulture))
					{
						_sourcePath = content.Substring(OptionSourcePath.Length);
					}
					else if (content.StartsWith(OptiontargetName, true, CultureInfo.InvariantCulture))
					{
						_targetName = content.Substring(OptiontargetName.Length);
					}
					else if (content.StartsWith(OptionCurrentQuestion, true, CultureInfo.InvariantCulture))
					{
						_currentQuestion = content.Substring(OptionCurrentQuestion.Length);
					}
					else if (content.StartsWith(OptionEmulation, true, CultureInfo.InvariantCulture))
					{
						_emulation = content.Substring(OptionEmulation.Length);
					}
                    else if (content.StartsWith(OptionMasterPage, true, CultureInfo.InvariantCulture))
                    {
                        _masterPage = content.Substring(OptionMasterPage.Length);
                    }
					else if (content.StartsWith(OptionProperties, true, CultureInfo.InvariantCulture))
					{
						_hasPropertiesArg = true;
						_properties = content.Substring(OptionProperties.Length);
					}
					else if (content.StartsWith(OptionThemes, true, CultureInfo.InvariantCulture))
					{
						_hasThemesArg = true;
						_themes = content.Substring(OptionThemes.Length);
					}
				}

                // Help needs no project, so the path is neither read nor checked.
                if (_command == CommandType.Help)
                {
                    // Nothing more to load
                    return ExitCode.Success;
                }

                // Load the project path
                var projectPath = args.Last().Trim();
                // The last argument is always taken as the path, even though the loop above has
                // already matched it against commands, flags and options.
                if (quoteRegex.IsMatch(projectPath))
                {
                    projectPath = quoteRegex.Match(projectPath).Groups[1].Value;
                }
                var projectPathLower = projectPath.ToLowerInvariant();
                // An empty or whitespace-only path counts as not found. The directory check uses
                // the lower-cased string, while the original casing is kept for loading and for
                // the error message.
                var exist = !string.IsNullOrWhiteSpace(projectPathLower);
                if (exist)
                {
                    exist = Directory.Exists(projectPathLower);
                }
                // In interactive mode a missing path is tolerated, and _adxMeta keeps the project
                // loaded by an earlier command.
                if (!exist && !_isInteractiveMode)
                {
                    _printer.PrintErrorLine("Could not find the path `" + projectPath + "`");
                    return ExitCode.ADXDirNotFound;
                }

				// With `--all` only the root folder is recorded here. RunAllTests later finds and
				// loads each project under it.
				if (exist && _testAll)
				{
					_testAllRootDirPath = projectPath;
				}
	
				// Returns before loading meta when there is no path (interactive mode) or when
				// `--all` defers loading to RunAllTests.
				if (!exist || _testAll)
                {
                    return ExitCode.Success;
                }
				
                // A fresh meta object is created for each load. On failure its LastException
                // message is printed and CannotLoadADXMeta is returned.
                _adxMeta = new ADXMeta();
                if (_adxMeta.Load(projectPath))
                {
                    return ExitCode.Success;
                }

                _printer.PrintErrorLine(_adxMeta.LastException.Message);
                return ExitCode.CannotLoadADXMeta;
			}
			

			/// <summary>
			/// Entry point for both the initial arguments and each interactive line. Any failure
			/// from InitArgs is returned unchanged before a handler runs.
			/// </summary>
			public int Run(ICollection<string> args)
            {
                var initArgsResult = InitArgs(args);
                if (initArgsResult != ExitCode.Success)
                {
                    return (int)initArgsResult;
                }

                switch (_command)
                {
                    case CommandType.Help:
                        PrintHelp();
                        return (int)ExitCode.Success;
					
					case CommandType.Test:
						// Plain `test` runs the tests of the single loaded project, and `test
						// --all` runs every project found under the path.
						if (!_testAll)
						{
							return (int)RunTests();							
						}
						else
						{
							return (int)RunAllTests();
						}
					case CommandType.Show:
                        return (int)Show();

					case CommandType.Interactive:
						return (int)Interact();
                    case CommandType.StartInterview:
                        return (int)StartInterview();
                    case CommandType.ImportXML:
                        return (int)ImportXML();
                    default:
                        return (int)ExitCode.InvalidArgs;
                }
            }

			/// <summary>
			/// Prints the usage text. With isError set, every line goes through PrintErrorLine,
			/// preceded by the invalid-arguments heading.
			/// </summary>
			private void PrintHelp(bool isError = false)
            {
                if (isError)
                {
                    PrintText("Invalid command line arguments.\nExpected:\n", true);
                }
                PrintText("ADXShell.exe [Command][Options][Flags] <path>", isError);
                PrintText("\n  [Command]", isError);
                PrintText("    help                         Display the current help", isError);
                PrintText("    test                         Run the unit tests", isError);
                PrintText("    show                         Show the source code of the ADX", isError);
                PrintText("    startInterview               Start a new interview (switch to interview mode)", isError);
				PrintText("    interactive, --i             Turn interactive mode", isError);
				PrintText("    import                       Create xml file compatible with adx fixute from an askia xml", isError);

                PrintText("\n  [Options]", isError);
                PrintText("    -output:<output_name>        Output to use", isError);
				PrintText("    -fixture:<filename>          Name of the fixture file to use", isError);
				PrintText("    -masterPage:<path>           Path of the master page file to use", isError);
				PrintText("    -properties:<properties>     List of key/value pairs in URL parameters format (prop1=value1&prop2=value2)", isError);
				PrintText("    -themes:<themes>             List of key/value pairs in URL parameters format (themekey1=value1&themekey2=value2)", isError);
				PrintText("    -emulation:<filename>        Name of the fixture file to emulate the browser", isError);
				PrintText("    -sourcePath:<path>              Path of the askia xml", isError);
				PrintText("    -targetName:<targetName>         Name of the xml file to create", isError);
				PrintText("    -currentQuestion:<question>  Name of the question to use", isError);

                PrintText("\n  [Flags]", isError);
                PrintText("    --verbose   Verbose output (for `test` command)", isError);
				PrintText("    --auto      Auto-generated tests which validate all ADX outputs", isError);
				PrintText("    --all       Run the unit test of all sub-folders", isError);
				PrintText("    --html      Print result in HTML format", isError);

                PrintText("\n  <path> Path of the ADX directory\n", isError);
			}

			private void PrintText(string text, bool isError = false)
			{
				if (!isError)
				{
					_printer.PrintLine(text);
				}
				else 
				{
					_printer.PrintErrorLine(text);
				}
			}

			/// <summary>
			/// Splits a typed line on spaces outside double quotes and drops the quote characters.
			/// For example `show -fixture:"a b.xml" C:\p` gives `show`, `-fixture:a b.xml` and
			/// `C:\p`.
			/// </summary>
			private static string[] ParseArguments(string commandLine)
			{
				char[] parmChars = commandLine.ToCharArray();
				string arg = "";
				bool inQuote = false;

				for (int index = 0; index < parmChars.Length; index++)
				{
					if (parmChars[index] == '"')
						inQuote = !inQuote;
					else if (!inQuote && parmChars[index] == ' ')
						arg += "\n";
					else
						arg += parmChars[index];
				}

				// Split always yields at least one element, so an empty line gives one empty
				// argument. Consecutive spaces produce empty arguments in between.
				return arg.Split('\n');
			}

            /// <summary>
            /// Reads command lines from standard input and feeds each one to Run until `quit`, `q`
            /// or end of input. Each line must be a full command, project path included.
            /// </summary>
            private ExitCode Interact()
            {
                // A nested `interactive` command typed during the session lands here and returns
                // at once, so the read loop is never started twice.
                if (_isInteractiveMode)
                {
                    return ExitCode.Success;
                }

                _isInteractiveMode = true;
                Console.WriteLine("Please enter the command:");
                string commandLine;
                while ((commandLine = Console.ReadLine()) != null)
                {
                    if (commandLine.ToLowerInvariant().Trim() == "quit" || commandLine.ToLowerInvariant().Trim() == "q")
                    {
						return ExitCode.Success;
                    }

					var args = ParseArguments(commandLine);
					// The exit code of each inner command is discarded; the session itself always
					// ends with Success.
					Run(args);
					Console.WriteLine("[ADXShell:End]Please enter a new command:");
                }
                return ExitCode.Success;
            }

			/// <summary>
			/// Finds every project folder under the root, loads and tests each one, prints a
			/// per-project and overall summary, and returns TestFailed if any project had a failing
			/// test.
			/// </summary>
			private ExitCode RunAllTests()
			{
				var projectDataCollection = new ProjectDataCollection(GetAllProjects(_testAllRootDirPath));
				if (projectDataCollection.Count == 0)
				{
					_printer.PrintErrorLine("No ADX project found");
					return ExitCode.NoTests;
				}

				foreach(var projectData in projectDataCollection)
				{
					_printer.PrintLine("");
					_printer.PrintLine("Loading the project `" + projectData.Path + "`...");
					_printer.PrintLine("");
					// The shared _adxMeta is replaced for each project because RunTests and the
					// tester read it. After the loop it holds the last project that was loaded.
					_adxMeta = new ADXMeta();
					if (!_adxMeta.Load(projectData.Path))
					{
						// A project whose meta fails to load keeps all counters at zero and is
						// reported as NOT RUN.
						projectData.HasRun = false;
						_printer.PrintErrorLine(_adxMeta.LastException.Message);
						continue;
					}

					// RunTests updates this ProjectData in place; its return value is not needed
					// because the summary reads the counters.
					RunTests(projectData);
				}


                _printer.PrintLine("");
                _printer.PrintLine("------------------------ SUMMARY -----------------------------");
				_printer.PrintLine("");
				foreach(var projectData in projectDataCollection)
				{
					var resumeText = String.Format("{0}, {1} success, {2} failures, {3} no run", 
												   projectData.Path, projectData.SuccessCount, projectData.FailureCount, projectData.NoRunCount);
					if (!projectData.HasRun)
                    {
                        _printer.PrintWarningLine("[NOT RUN] " + resumeText);
                    }
					else if (projectData.FailureCount > 0)
					{
						_printer.PrintErrorLine("[FAILED] " + resumeText);
					}
					else 
					{
						_printer.PrintSuccessLine("[SUCCESS] " + resumeText);
					}
				}
				_printer.PrintLine("");
				// The duration is the sum of the test durations reported by each test result, not
				// wall-clock time, and tests that were not run add nothing.
				_printer.PrintLine(String.Format("Finished in {0} milliseconds", projectDataCollection.GetDuration()));
				// For example, 3 projects with one that failed to load give "2/3 projects runs".
				// The test line subtracts not-run tests the same way, so 10 tests with 2 not run
				// give "8/10 tests runs".
				var text = String.Format("{0}/{1} projects runs, {2} projects succeed, {3} projects failed", 
								   projectDataCollection.Count - projectDataCollection.GetProjectNoRunCount(), projectDataCollection.Count, projectDataCollection.GetProjectSuccessCount(), projectDataCollection.GetProjectFailureCount());
				text += String.Format("\r\n{0}/{1} tests runs, {2} assertions, {3} success, {4} failures", 
								   projectDataCollection.GetTestCount() - projectDataCollection.GetNoRunCount(), projectDataCollection.GetTestCount(), projectDataCollection.GetAssertCount(), projectDataCollection.GetSuccessCount(), projectDataCollection.GetFailureCount());

				// Failures take precedence over not-run items in the colour of the summary.
				// Not-run items alone only produce a warning, and the exit code stays Success.
				if (projectDataCollection.GetProjectFailureCount() > 0)
				{
					_printer.PrintErrorLine(text);
				}
				else if (projectDataCollection.GetProjectNoRunCount() > 0 || projectDataCollection.GetNoRunCount() > 0)
				{
					_printer.PrintWarningLine(text);
				}
				else
				{
					_printer.PrintSuccessLine(text);
				}
				
				if (projectDataCollection.GetProjectFailureCount() > 0)
				{
					return ExitCode.TestFailed;
				}
				return ExitCode.Success;
			}

			/// <summary>
			/// Walks the sub-folders of root depth-first. A folder containing `config.xml` is taken
			/// as a project and its own sub-folders are not searched. Folders without it are
			/// searched further. The root folder itself is never checked.
			/// </summary>
			private static List<ProjectData> GetAllProjects(string root)
			{
				var list = new List<ProjectData>();
				foreach (var folder in Directory.GetDirectories(root))
				{
					if (File.Exists(System.IO.Path.Combine(folder, "config.xml")))
					{
						list.Add(new ProjectData(folder));
					}
					else 
					{
						list.AddRange(GetAllProjects(folder));
					}
				}

				return list;
			}

            /// <summary>
            /// Collects the tests of the current _adxMeta project, runs them, prints one progress
            /// character per test and a summary, and records the counts on project. Without an
            /// argument, a ProjectData for the loaded project is created and then dropped after
            /// printing.
            /// </summary>
            private ExitCode RunTests(ProjectData project = null)
			{
				// The fixture cache is cleared first so that a project never sees fixtures cached
				// while another project was being run.
				FixtureHelper.ClearCache();

				if (project == null)
				{
					project = new ProjectData(_adxMeta.ProjectPath);
				}

				var collection = new List<TestData>();
                var result = InitTestsCollection(collection);
                if (result != ExitCode.Success)
                {
                    project.HasRun = false;
                    return result;
                }
				// HasRun is set only after collection succeeded. It may be reset below if every
				// test turns out not run.
				project.HasRun = true;
				
				var messages = new PrinterMessageBuilder(_printer);
				project.TestCount = collection.Count;
				if (_printer.Mode == Printer.PrintMode.Html)
				{
					_printer.PrintLine("<div class=\"progress-bar\">", true);
				}

				// Progress characters: `N` for not run, `.` for success, `F` for failure. In HTML
				// mode they are wrapped in a progress-bar div.
				foreach (var testData in collection)
                {
                    ITestResult testResult = null;
                    var run = false;
					if (testData.Test != null)
                    {
						testResult = testData.Test.Run();
                        run = true;
					}
                    // A missing test, a null result and a result with WasRun false are all counted
                    // as not run. Their duration and assertions are ignored.
                    if (!run || testResult == null || !testResult.WasRun)
                    {
                        _printer.PrintWarning("N");
						project.NoRunCount++;
						AddNoRunMessage(messages, testData);	
					}
					else
					{
						if (testResult.Success)
						{
							_printer.PrintSuccess(".");
							project.SuccessCount++;
							AddSuccessMessage(messages, testData);
						}
						else
						{
							_printer.PrintError("F");
							project.FailureCount++;
							AddFailMessage(messages, testData, testResult);
						}
						project.Duration += testResult.Duration;
						project.AssertCount += testResult.AssertCount;
					}
				}
				if (_printer.Mode == Printer.PrintMode.Html)
				{
					_printer.PrintLine("</div>", true);
				}
				else 
				{
					_printer.PrintLine("");
				}
				// Per-test detail sections were buffered in messages while the progress line
				// printed. They are written now, with the verbose flag passed on to the printer.
				messages.Print(_verbose);

				// When every collected test was not run, the project is reported as not run. With
				// 4 tests and NoRunCount 4, HasRun becomes false.
				if (project.NoRunCount == project.TestCount)
				{
					project.HasRun = false;
				}

                _printer.PrintLine(String.Format("Finished in {0} milliseconds", project.Duration));
				// For example, 3 tests with one success, one failure and one not run print "2/3
				// tests runs, …, 1 success, 1 failures" as an error line, and the method returns
				// TestFailed.
				var text = String.Format("{0}/{1} tests runs, {2} assertions, {3} success, {4} failures", 
								   project.TestCount - project.NoRunCount, project.TestCount, project.AssertCount, project.SuccessCount, project.FailureCount);

                if (project.FailureCount > 0)
				{
					_printer.PrintErrorLine(text);
				}
				else if (project.NoRunCount > 0)
				{
					_printer.PrintWarningLine(text);
				}
				else
				{
					_printer.PrintSuccessLine(text);
				}
				
				if (project.FailureCount > 0)
				{
					return ExitCode.TestFailed;
				}
				return ExitCode.Success;
            }

            private ExitCode InitTestsCollection(List<TestData> collection)
            {
                if (_adxMeta == null)
                {
                    _printer.PrintErrorLine("Cannot load the ADX meta`");
                    return ExitCode.CannotLoadADXMeta;
                }

				if (!_autoTests)
				{
					var testsDir = System.IO.Path.Combine(_adxMeta.ProjectPath, "Tests");
					if (!Directory.Exists(testsDir))
					{
						_printer.PrintErrorLine(string.Format("No such directory `{0}`", testsDir));
						return ExitCode.TestsDirNotFound;
					}

					var unitsDir = System.IO.Path.Combine(testsDir, "Units");
					if (!Directory.Exists(unitsDir))
					{
						_printer.PrintErrorLine(string.Format("No such directory `{0}`", unitsDir));
						return ExitCode.UnitsDirNotFound;
					}

					// Initiate the cases
					var casesDir = System.IO.Path.Combine(testsDir, "Cases");
					// The Cases folder is optional. When present, it is loaded as the default
					// cases instance before any test file is read.
					if (Directory.Exists(casesDir))
					{
						CasesManager.LoadDefaultInstance(casesDir);
					}

					// Select is lazy and FirstOrDefault stops at the first non-Success code, so
					// files after a failing one are never loaded. When all files succeed, the
					// result is default(ExitCode), which equals Success.
					var result = Directory.GetFiles(unitsDir, "*.xml").Select(file => AddTestInCollection(collection, file)).FirstOrDefault(code => code != ExitCode.Success);
					if (result != default(ExitCode))
					{
						return result;
					}
				}
				else 
				{
					// Auto mode loads the tester with an empty file name, which
					// AddTestInCollection labels `auto`.
					var result = AddTestInCollection(collection);
					if (result != ExitCode.Success)
					{
						return result;
					}
				}

				if (collection.Count == 0)
				{
					_printer.PrintErrorLine("No test to run");
					return ExitCode.NoTests;
				}

				return ExitCode.Success;
            }

            private ExitCode AddTestInCollection(List<TestData> collection, string file = "")
            {
                ITester tester = new Tester(_adxMeta);
				tester.TestAgainstFake = _useFake;
				if (!tester.Load(file))
                {
					// Falls back to a generic message naming the file when the tester recorded no
					// exception.
					var message = tester.LastException != null ? tester.LastException.Message : "Cannot load test file `" + file + "`";
					_printer.PrintErrorLine(message);
					return ExitCode.CannotLoadTestFile;
				}

				var fileName = "auto";
				if (file != "") 
				{
					var fileInfo = new FileInfo(file);
					fileName = fileInfo.Name;
				}
				// The display name is the test description, or its Id when the description is
				// empty. The bare file name, without folders, is used in reports.
				foreach (var test in tester.Tests.Select(test => new TestData { Name = (test.Description == "") ? test.Id : test.Description, Test = test, FileName = fileName, ProjectPath = _adxMeta.ProjectPath }))
				{
					collection.Add(test);
				}
				return ExitCode.Success;
			}
			/// <summary>
			/// The three message helpers write the same project, file and test list inside a
			/// section whose kind sets the colour. Only failures add the error text from the
			/// result, and only not-run tests add the fixed "Was not run" line.
			/// </summary>
			private static void AddFailMessage(PrinterMessageBuilder messages, TestData testData, ITestResult result)
			{
				messages.OpenErrorSection();
				messages.OpenList();
				messages.AddListItem("Project path: " + testData.ProjectPath);
				messages.AddListItem("FileName: " + testData.FileName);
				messages.AddListItem("Test: " + testData.Name);
				messages.CloseList();
				messages.AddLine(result.ErrorMessage);
				messages.CloseSection();
			}
			private static void AddSuccessMessage(PrinterMessageBuilder messages, TestData testData)
			{
				messages.OpenSuccessSection();
				messages.OpenList();
				messages.AddListItem("Project path: " + testData.ProjectPath);
				messages.AddListItem("FileName: " + testData.FileName);
				messages.AddListItem("Test: " + testData.Name);
				messages.CloseList();
				messages.CloseSection();
			}
			private static void AddNoRunMessage(PrinterMessageBuilder messages, TestData testData)
			{
				messages.OpenWarningSection();
				messages.OpenList();
				messages.AddListItem("Project path: " + testData.ProjectPath);
				messages.AddListItem("FileName: " + testData.FileName);
				messages.AddListItem("Test: " + testData.Name);
				messages.CloseList();
                messages.AddLine("Was not run");
				messages.CloseSection();
			}

			/// <summary>
			/// Chooses the renderer by project type. Any type other than ADC or ADP is reported as
			/// a meta-loading error.
			/// </summary>
			private ExitCode Show()
            {
                if (_adxMeta == null)
                {
                    _printer.PrintErrorLine("Cannot load the ADX meta`");
					return ExitCode.CannotLoadADXMeta;
				}

                if (_adxMeta.ProjectType == ProjectType.ADC)
                {
					return ShowADC();
                }
                else if (_adxMeta.ProjectType == ProjectType.ADP)
                {
					return ShowADP();
                }

                _printer.PrintErrorLine("The ProjectType is not correctly defined");
				return ExitCode.CannotLoadADXMeta;
            }

            /// <summary>
            /// Renders one output of an ADC project with a fixture, then inserts the head,
            /// placeholder and foot parts into a master page and prints it. Both -output and
            /// -fixture are required.
            /// </summary>
            private ExitCode ShowADC()
            {
				if (string.IsNullOrEmpty(_output) || string.IsNullOrEmpty(_fixture))
				{
					_printer.PrintErrorLine("Invalid command line arguments. The command `show` expect:");
					_printer.PrintErrorLine("\tADXShell.exe show -output:<output_name> -fixture:<fixture_filename> [-properties:<properties>] [-themes:<themes>] <path>");
					_printer.PrintErrorLine("\t\t-output:<output_name>\tOutput to use");
					_printer.PrintErrorLine("\t\t-fixture:<fixture_filename>\t\tName of the fixture file to use");
					_printer.PrintErrorLine("\t\t[-properties:<properties>]\t\tList of key/value pairs in URL parameters format (prop1=value1&prop2=value2)");
					_printer.PrintErrorLine("\t\t[-themes:<themes>]\t\tList of key/value pairs in URL parameters format (themekey1=value1&themekey2=value2)");
					_printer.PrintErrorLine("\t\t-masterPage:<masterpage_filepath>\t\tPath of the master page file to use for the output");
                    _printer.PrintErrorLine("\t<path> Path of the ADX directory");
                    return ExitCode.InvalidArgs;
                }

                // A master page path switches to test mode: the file content is used as the
                // template and the timing lines are not printed.
                var isTest = !string.IsNullOrWhiteSpace(_masterPage);
                string masterPage;
                if (isTest)
                {
                    if (!File.Exists(_masterPage))
                    {
                        _printer.PrintErrorLine("Could not find the master page file: " + _masterPage);
                        return ExitCode.MasterPageNotFound;
                    }
                    var sr = new StreamReader(_masterPage);
                    masterPage = sr.ReadToEnd();
                    sr.Close();
                }
                else 
                {
                    // Without a master page, a template with labelled head, placeholder and foot
                    // sections is built, so each rendered part appears under its own heading.
                    var stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine("---==== HEAD SECTION ===---");
                    stringBuilder.AppendLine();
                    stringBuilder.AppendLine("<askia-head />");
                    stringBuilder.AppendLine();
                    stringBuilder.AppendLine(
                        "\r\n---==== PLACEHOLDER SECTION ===---");
                    stringBuilder.AppendLine();
                    stringBuilder.AppendLine("<askia-placeholder />");
                    stringBuilder.AppendLine();
                    stringBuilder.AppendLine("\r\n---==== FOOT SECTION ===---");
                    stringBuilder.AppendLine();
                    stringBuilder.AppendLine("<askia-foot />");
                    masterPage = stringBuilder.ToString();
                }

                // Timing covers loading the ADX, loading the fixture, applying properties and
                // themes, and rendering.
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                IADXEngine engine = new ADXEngine(_adxMeta);
                engine.LoadADX();

				if (!engine.LoadFixture(_fixture))
                {
					_printer.PrintErrorLine("Could not initialized the fixture `" + _fixture + "`");
                    return ExitCode.CannotLoadFixtureFile;
                }

				if (!string.IsNullOrWhiteSpace(_properties))
				{
					// Pairs are split on `&` and then on `=`. Only pairs with exactly two parts
					// are applied, so `a=1&b&c=2=3` sets only `a`. Names and values are
					// URL-decoded.
					foreach (var split in _properties
						.Split('&')
						.Select(property => property.Split('='))
						.Where(nameValue => nameValue.Length == 2))
					{
                        engine.SetProperty(DecodeUrlString(split[0]), DecodeUrlString(split[1]));
					}
				}

				if (!string.IsNullOrWhiteSpace(_themes))
				{
					foreach (var split in _themes
						.Split('&')
						.Select(theme => theme.Split('='))
						.Where(nameValue => nameValue.Length == 2))
					{
						engine.SetTheme(DecodeUrlString(split[0]), DecodeUrlString(split[1]));
                    }
				}

				// A null result means rendering could not produce anything. The engine's last
				// exception, if any, explains why.
				var result = engine.Render(_output);
                stopWatch.Stop();

                if (result == null)
				{
					_printer.PrintErrorLine("---==== LAST EXCEPTION  ====---");
					var message = "An unknown exception was occured";
					if (engine.LastException != null)
					{
						message = engine.LastException.Message;
					}
					_printer.PrintErrorLine(message);
					if (!isTest)
					{
						_printer.PrintLine("");
						_printer.PrintLine(String.Format("Finished in {0} milliseconds", stopWatch.Elapsed.TotalMilliseconds));
                    }
					return ExitCode.ShowWithError;
				}

                // An output id that differs from the requested one is reported but does not change
                // the exit code.
                if (result.OutputId != _output)
				{
					_printer.PrintErrorLine("Expected the output `" + _output + "` but was `" + result.OutputId + "`");
				}

                // The template is printed only when at least one part is non-empty. A null part is
                // replaced by an empty string.
                if (!string.IsNullOrEmpty(result.Header) || !string.IsNullOrEmpty(result.Placeholder) || !string.IsNullOrEmpty(result.Footer))
                {
                    // Each marker is matched case-insensitively, with optional spaces and slash,
                    // so `<askia-head>`, `<ASKIA-HEAD />` and `<askia-head/>` are all replaced.
                    var headRegex = new Regex("<askia\\-head\\s*\\/?>", RegexOptions.IgnoreCase);
                    var head = result.Header ?? "";
                    
                    masterPage = headRegex.Replace(masterPage, head);
                    var placeholderRegex = new Regex("<askia\\-placeholder\\s*\\/?>", RegexOptions.IgnoreCase);
                    var placeholder = result.Placeholder ?? "";
                    masterPage = placeholderRegex.Replace(masterPage, placeholder);
                    var footRegex = new Regex("<askia\\-foot\\s*\\/?>", RegexOptions.IgnoreCase);
                    var foot = result.Footer ?? "";
                    masterPage = footRegex.Replace(masterPage, foot);

                    _printer.PrintLine(masterPage);
				}
				
				// When rendering failed, the first recorded error is shown with the result's
				// message. The engine exception is used only when no error was recorded.
				if (!result.IsRendered)
				{
					var error = result.Errors.FirstOrDefault();
					if (error != null)
					{
						_printer.PrintErrorLine("---==== LAST ERROR (Error `" + Tester.ErrorTypeToString(error.Type) + "`) ====---");
						_printer.PrintErrorLine(result.ErrorMessage);
					}
					if (error == null && engine.LastException != null)
					{
						_printer.PrintErrorLine("---==== LAST EXCEPTION  ====---");
						_printer.PrintErrorLine(engine.LastException.Message);
					}
				}

				if (!isTest)
				{
					_printer.PrintLine("");
					_printer.PrintLine(String.Format("Finished in {0} milliseconds", stopWatch.Elapsed.TotalMilliseconds));
				}

				// The exit code depends only on IsRendered, so a page with printed errors can
				// still end with Success.
				if (result.IsRendered)
				{
					return ExitCode.Success;
				}
                
                return ExitCode.ShowWithError;
            }

            /// <summary>
            /// Same flow as ShowADC, except that the result's HTML is printed as is, with no master
            /// page, and no timing line is printed.
            /// </summary>
            private ExitCode ShowADP()
            {
				if (string.IsNullOrEmpty(_output) || string.IsNullOrEmpty(_fixture))
                {
                    _printer.PrintErrorLine("Invalid command line arguments. The command `show` expect:");
					_printer.PrintErrorLine("\tADXShell.exe show -output:<output_name> -fixture:<fixture_filename> [-properties:<properties>] [-themes:<themes>] <path>");
					_printer.PrintErrorLine("\t\t-output:<output_name>\tOutput to use");
					_printer.PrintErrorLine("\t\t-fixture:<fixture_filename>\t\tName of the fixture file to use");
					_printer.PrintErrorLine("\t\t[-properties:<properties>]\t\tList of key/value pairs in URL parameters format (prop1=value1&prop2=value2)");
					_printer.PrintErrorLine("\t\t[-themes:<themes>]\t\tList of key/value pairs in URL parameters format (themekey1=value1&themekey2=value2)");
                    _printer.PrintErrorLine("\t\t-masterPage:<masterpage_filepath>\t\tPath of the master page file to use for the output");
                    _printer.PrintErrorLine("\t<path> Path of the ADX directory");
                    return ExitCode.InvalidArgs;
                }

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                IADXEngine engine = new ADXEngine(_adxMeta);
                engine.LoadADX();

				if (!engine.LoadFixture(_fixture))
				{
					_printer.PrintErrorLine("Could not initialized the fixture `" + _fixture + "`");
                    return ExitCode.CannotLoadFixtureFile;
                }

				if (!string.IsNullOrWhiteSpace(_properties))
				{
					foreach (var split in _properties
						.Split('&')
						.Select(property => property.Split('='))
						.Where(nameValue => nameValue.Length == 2))
					{
						engine.SetProperty(DecodeUrlString(split[0]), DecodeUrlString(split[1]));
					}
				}

				if (!string.IsNullOrWhiteSpace(_themes))
				{
					foreach (var split in _themes
						.Split('&')
						.Select(theme => theme.Split('='))
						.Where(nameValue => nameValue.Length == 2))
					{
						engine.SetTheme(DecodeUrlString(split[0]), DecodeUrlString(split[1]));
					}
				}

				var result = engine.Render(_output);
                stopWatch.Stop();

                if (result == null)
				{
					_printer.PrintErrorLine("---==== LAST EXCEPTION  ====---");
					var message = "An unknown exception was occured";
					if (engine.LastException != null)
					{
						message = engine.LastException.Message;
					}
					_printer.PrintErrorLine(message);
					return ExitCode.ShowWithError;
				}

                if (result.OutputId != _output)
				{
					_printer.PrintErrorLine("Expected the output `" + _output + "` but was `" + result.OutputId + "`");
				}

				if (!string.IsNullOrEmpty(result.Html))
				{
					_printer.PrintLine(result.Html);
				}
				
				if (!result.IsRendered)
				{
					var error = result.Errors.FirstOrDefault();
					if (error != null)
					{
						_printer.PrintErrorLine("---==== LAST ERROR (Error `" + Tester.ErrorTypeToString(error.Type) + "`) ====---");
						_printer.PrintErrorLine(result.ErrorMessage);
					}
					if (error == null && engine.LastException != null)
					{
						_printer.PrintErrorLine("---==== LAST EXCEPTION  ====---");
						_printer.PrintErrorLine(engine.LastException.Message);
					}
				}

				if (result.IsRendered)
				{
					return ExitCode.Success;
				}
                
                return ExitCode.ShowWithError;
            }

			/// <summary>
			/// Unescapes repeatedly until the string stops changing, so doubly encoded input is
			/// fully decoded. For example `%2541` becomes `%41` and then `A`. A `+` is not turned
			/// into a space.
			/// </summary>
			private static string DecodeUrlString(string url)
			{
				string newUrl;
				while ((newUrl = Uri.UnescapeDataString(url)) != url)
				{
					url = newUrl;
				}

				return url;
			}

			/// <summary>
			/// Returns true so that the interview read loop keeps going after help is shown.
			/// </summary>
			private bool PrintInterviewHelp()
			{
				_printer.PrintLine("[Command][Options]");
				_printer.PrintLine("\n  [Command]");
				_printer.PrintLine("    help                      Display the current help");
				_printer.PrintLine("    update                    Update the state of the interview using the specified parameters");
				_printer.PrintLine("    show                      Show the current interview page");
				_printer.PrintLine("    restart                   Restart a new interview");
				_printer.PrintLine("    quit / q                  Quit the interview mode");

				_printer.PrintLine("\n  [Options]");
				_printer.PrintLine("    -emulation:<filename>     Name of the fixture file to emulate the browser");
				_printer.PrintLine("    -properties:<properties>  ADX properties, list of key/value pairs in URL parameters format (prop1=value1&prop2=value2)");
				_printer.PrintLine("    -themes:<themes>          Themes properties, list of key/value pairs in URL parameters format (themekey1=value1&themekey2=value2)");
				_printer.PrintLine("    -parameters:<parameters>  Form inputs, list of key/value pairs in URL parameters format (prop1=value1&prop2=value2)");

				return true;
			}

			/// <summary>
			/// Opens an interview on an engine in interview mode. It loads the fixture, optionally
			/// applies browser data from an emulation fixture, applies the first update, and then
			/// blocks reading interview commands until the session ends.
			/// </summary>
			private ExitCode StartInterview()
			{
				// Interview output is always printed in the default mode, even when `--html` was
				// given.
				_printer.Mode = Printer.PrintMode.Default;
				if (string.IsNullOrEmpty(_fixture))
				{
					_printer.PrintErrorLine("Invalid command line arguments. The command `startInterview` expect:");
					_printer.PrintErrorLine("\tADXShell.exe startInterview -fixture:<fixture_filename> [-emulation:<fixture_filename>] [-properties:<properties>] [-themes:<themes>] <path>");
					_printer.PrintErrorLine("\t\t-fixture:<fixture_filename>\t\tName of the fixture file to use");
					_printer.PrintErrorLine("\t\t-emulation:<fixture_filename>\tName of the fixture file to emulate browser");
					_printer.PrintErrorLine("\t\t[-properties:<properties>]\t\tList of key/value pairs in URL parameters format (prop1=value1&prop2=value2)");
					_printer.PrintErrorLine("\t\t[-themes:<themes>]\t\tList of key/value pairs in URL parameters format (themekey1=value1&themekey2=value2)");
					_printer.PrintErrorLine("\t<path> Path of the ADX directory");
					_printer.PrintErrorLine("[ADXShell:End]");
					return ExitCode.InvalidArgs;
				}

				IADXEngine engine = new ADXEngine(_adxMeta, ADXEngine.Mode.Interview);

				if (!engine.LoadFixture(_fixture))
				{
					_printer.PrintErrorLine("Could not initialized the fixture `" + _fixture + "`");
					_printer.PrintErrorLine("[ADXShell:End]");
					return ExitCode.CannotLoadFixtureFile;
				}

				// Update the browser information thanks to the header section of the emulation node.
				if (!string.IsNullOrWhiteSpace(_emulation))
				{
					// The emulation file name is resolved under the project's emulations folder; a
					// failure ends the interview before it starts.
					var updateHeaderResult = UpdateInterviewBrowserInfo(engine, _emulation);
					if (updateHeaderResult != ExitCode.Success)
					{
						return updateHeaderResult;
					}
				}

				// The first update runs with no form inputs, so only properties and themes from
				// the command line are applied.
				UpdateInterview(engine);

				return WaitInterviewCommand(engine);
			}

			/// <summary>
			/// Starts a nested interview with the current fixture and settings, and returns only
			/// after that session ends. Returning false then makes the outer read loop stop as
			/// well.
			/// </summary>
			private bool RestartInterview()
			{
				StartInterview();
				return false;
			}

			/// <summary>
			/// Reads interview commands from standard input until `quit`, `q`, end of input, or a
			/// command that returns false. The prompt line carries the `[ADXShell:End]` marker
			/// after each command's output.
			/// </summary>
			private ExitCode WaitInterviewCommand(IADXEngine adxEngine)
			{
				Console.WriteLine("[ADXShell:End]Please enter the command:");
				string commandLine;
				while ((commandLine = Console.ReadLine()) != null)
				{
					if (commandLine.ToLowerInvariant().Trim() == "quit" || commandLine.ToLowerInvariant().Trim() == "q")
					{
						return ExitCode.Success;
					}

					var args = ParseArguments(commandLine);
					if (!RunInterviewCommand(adxEngine, args))
					{
						return ExitCode.Success;
					}

					Console.WriteLine("[ADXShell:End]Please enter a new command:");
				}
				return ExitCode.Success;
			}

			/// <summary>
			/// Parses one interview line and runs it on the same engine. It returns false only for
			/// restart, which ends the current read loop.
			/// </summary>
			private bool RunInterviewCommand(IADXEngine adxEngine, ICollection<string> args)
			{
				if (args.Count == 0)
				{
					return PrintInterviewHelp();
				}

				var commandType = InterviewCommandType.Help;
				var inputParams = "";
				var isShowEmulated = false;
				
				var quoteRegex = new Regex("^\"(.*)\"$");
				// Properties and themes are reset on every command, so they apply only when the
				// command itself carries them. Emulation and fixture values persist from earlier
				// commands.
				_properties = "";
				_hasPropertiesArg = false;
				_themes = "";
				_hasThemesArg = false;
				foreach (var arg in args)
				{
					var content = arg.Trim();
					if (quoteRegex.IsMatch(content))
					{
						content = quoteRegex.Match(content).Groups[1].Value;
					}
					switch (content.ToLowerInvariant())
					{
						case CommandHelp:
						case CommandAltHelp:
							commandType = InterviewCommandType.Help;
							continue;
						case CommandInterviewUpdate:
							commandType = InterviewCommandType.Update;
							continue;
						case CommandShow:
							commandType = InterviewCommandType.Show;
							continue;
						case CommandInterviewRestart:
							commandType = InterviewCommandType.Restart;
							continue;
					}

					// isShowEmulated is set only when this command carries -emulation, so `show`
					// applies browser data again only when asked to.
					if (content.StartsWith(OptionEmulation, true, CultureInfo.InvariantCulture))
					{
						_emulation = content.Substring(OptionEmulation.Length);
						isShowEmulated = true;
					}
					else if (content.StartsWith(OptionFixture, true, CultureInfo.InvariantCulture))
					{
						// The fixture value is not used by update or show. A later restart picks
						// it up through StartInterview.
						_fixture = content.Substring(OptionFixture.Length);
					}
					else if (content.StartsWith(OptionProperties, true, CultureInfo.InvariantCulture))
					{
						_hasPropertiesArg = true;
						_properties = content.Substring(OptionProperties.Length);
					}
					else if (content.StartsWith(OptionParameters, true, CultureInfo.InvariantCulture))
					{
						// Form inputs are kept local to this command and passed only to update.
						inputParams = content.Substring(OptionParameters.Length);
					}
					else if (content.StartsWith(OptionThemes, true, CultureInfo.InvariantCulture))
					{
						_themes = content.Substring(OptionThemes.Length);
						_hasThemesArg = true;
					}
				}

				switch (commandType)
				{
					case InterviewCommandType.Update:
						return UpdateInterview(adxEngine, inputParams);
					case InterviewCommandType.Show:
						return ShowInterview(adxEngine, (isShowEmulated ? _emulation : null));
					case InterviewCommandType.Restart:
						return RestartInterview();
					case InterviewCommandType.Help:
					default:
						return PrintInterviewHelp();
				}
			}

			/// <summary>
			/// An option that is present, even with an empty value, first clears what the engine
			/// already holds. An absent option leaves earlier values in place. Pairs are parsed as
			/// in ShowADC.
			/// </summary>
			private void SetInterviewADXPropsAndThemes(IADXEngine adxEngine)
			{
				if (_hasPropertiesArg)
				{
					adxEngine.ClearProperties();
				}
				if (!string.IsNullOrWhiteSpace(_properties))
				{
					foreach (var split in _properties
						.Split('&')
						.Select(property => property.Split('='))
						.Where(nameValue => nameValue.Length == 2))
					{
						adxEngine.SetProperty(DecodeUrlString(split[0]), DecodeUrlString(split[1]));
					}
				}

				if (_hasThemesArg)
				{
					adxEngine.ClearThemes();
				}
				if (!string.IsNullOrWhiteSpace(_themes))
				{
					foreach (var split in _themes
						.Split('&')
						.Select(theme => theme.Split('='))
						.Where(nameValue => nameValue.Length == 2))
					{
						adxEngine.SetTheme(DecodeUrlString(split[0]), DecodeUrlString(split[1]));
					}
				}
			}

			/// <summary>
			/// Loads the `arrange` node of an emulation fixture and hands its first child named
			/// `browser` to the engine. A marker line follows each error so the output of the
			/// failed step still ends cleanly.
			/// </summary>
			private ExitCode UpdateInterviewBrowserInfo(IADXEngine engine, string emulation)
			{
				// The path is joined with backslashes, giving `<project>\Tests\emulations\<name>`.
				var emulationFilepath = _adxMeta.ProjectPath + "\\Tests\\" + EmulationsDirectoryName + "\\" + emulation;
				var arrange = FixtureHelper.GetArrangeNode(_adxMeta, emulationFilepath, true);
				if (arrange == null)
				{
					_printer.PrintErrorLine("Could not initialized the fixture `" + emulationFilepath + "`");
					_printer.PrintErrorLine("[ADXShell:End]");
					return ExitCode.CannotLoadFixtureFile;
				}

				var browserInfo = arrange.ChildNodes.Cast<XmlNode>().FirstOrDefault(node => node.Name == "browser");
				if (browserInfo == null)
				{
					_printer.PrintErrorLine("Could not found the `browser` node in the emulation fixture `" + emulationFilepath + "`");
					_printer.PrintErrorLine("[ADXShell:End]");
					return ExitCode.CannotLoadBrowserInfo;
				}
				if (!engine.UpdateInterviewBrowser(browserInfo))
				{
					_printer.PrintErrorLine(engine.LastException.Message);
					_printer.PrintErrorLine("[ADXShell:End]");
					return ExitCode.CannotUpdateBrowserInfo;
				}

				return ExitCode.Success;
			}

			/// <summary>
			/// Applies properties and themes, turns the URL-style inputs into a name/value map, and
			/// updates the interview with it. It returns true either way, so a failed update keeps
			/// the session open.
			/// </summary>
			private bool UpdateInterview(IADXEngine adxEngine, string inputParams = "")
			{
				SetInterviewADXPropsAndThemes(adxEngine);

				// Update the questions
				IDictionary<string, string> interviewParams = new Dictionary<string, string>();
				if (!string.IsNullOrWhiteSpace(inputParams))
				{
					foreach (var paramPair in inputParams.Split('&'))
					{
						// Extract the name and the value of the input
						var split = paramPair.Split('=');
						// For example `q1=a&q2&=x&q3=b=c&q1=d` gives q1 = d, q2 = empty, and q3 =
						// b. The `=x` pair is skipped because its name is empty, and the part
						// after a second `=` is dropped.
						var paramName = (split.Length >= 1) ? DecodeUrlString(split[0]) : string.Empty;
						var paramValue = (split.Length >= 2) ? DecodeUrlString(split[1]) : string.Empty;

						// Save the input
						if (!string.IsNullOrWhiteSpace(paramName))
						{
							// A repeated name overwrites the earlier value instead of throwing.
							if (interviewParams.ContainsKey(paramName))
							{
								interviewParams[paramName] = paramValue;
							}
							else
							{
								interviewParams.Add(paramName, paramValue);
							}
						}
					}
				}

				if (adxEngine.UpdateInterview(interviewParams))
				{
					// `OK` is printed only on success. A failure without an exception prints
					// nothing.
					_printer.PrintSuccessLine("OK", true);
					return true;
				}

				// Print the last exception
				if (adxEngine.LastException != null)
				{
					_printer.PrintErrorLine("---==== LAST EXCEPTION  ====---");
					_printer.PrintErrorLine(adxEngine.LastException.Message);
				}

				return true;
			}

			/// <summary>
			/// Renders the current interview page after applying properties, themes and, when
			/// given, new browser data. It always returns true so the session continues.
			/// </summary>
			private bool ShowInterview(IADXEngine adxEngine, string emulation)
			{
				SetInterviewADXPropsAndThemes(adxEngine);

				if (emulation != null)
				{
					// A failure loading the emulation is printed by UpdateInterviewBrowserInfo but
					// does not stop the page from being rendered.
					UpdateInterviewBrowserInfo(adxEngine, emulation);
				}

				var result = adxEngine.RenderInterviewPage();

				if (result == null)
				{
					_printer.PrintErrorLine("---==== LAST EXCEPTION  ====---");
					var message = "An unknown exception was occured";
					if (adxEngine.LastException != null)
					{
						message = adxEngine.LastException.Message;
					}
					_printer.PrintErrorLine(message);
					return true;
				}

				if (!string.IsNullOrEmpty(result.Html))
				{
					_printer.PrintLine(result.Html);
				}

				// As in ShowADC, the first recorded error takes precedence over the engine's last
				// exception.
				if (!result.IsRendered)
				{
					var error = result.Errors.FirstOrDefault();
					if (error != null)
					{
						_printer.PrintErrorLine("---==== LAST ERROR (Error `" + Tester.ErrorTypeToString(error.Type) + "`) ====---");
						_printer.PrintErrorLine(result.ErrorMessage);
					}
					if (error == null && adxEngine.LastException != null)
					{
						_printer.PrintErrorLine("---==== LAST EXCEPTION  ====---");
						_printer.PrintErrorLine(adxEngine.LastException.Message);
					}
				}

				return true;
			}

			/// <summary>
			/// Builds an empty fixture document: an XML declaration placed before a `fixture` root
			/// that carries the namespace attributes, with one empty `arrange` child that ImportXML
			/// fills.
			/// </summary>
			private XmlDocument createSqueleton()
			{
				XmlDocument doc = new XmlDocument();

				XmlDeclaration xmldecl;
				xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);

				XmlElement root = doc.CreateElement(string.Empty, "fixture", string.Empty);

				root.SetAttribute("xmlns", _xmlns);
				root.SetAttribute("xmlns:xsi", _xsi);
				// This overload puts schemaLocation in the namespace given by _xsi, so the
				// attribute is written with that namespace's `xsi` prefix.
				root.SetAttribute("schemaLocation", _xsi, _schemaLocation);

				doc.AppendChild(root);
				doc.InsertBefore(xmldecl, root);


				XmlNode arrange = doc.CreateElement(string.Empty, "arrange", string.Empty);
				root.AppendChild(arrange);

				return doc;
			}

			/// <summary>
			/// Copies the survey XML's recognised elements into a new fixture under
			/// &lt;project&gt;\Tests\fixtures\&lt;targetName&gt;. ".xml" is appended when the name
			/// lacks it, so "demo" becomes "demo.xml".
			/// </summary>
			private ExitCode ImportXML()
			{
				// The extension check is case-insensitive, so `demo.XML` is left unchanged.
				if (!_targetName.ToLowerInvariant().EndsWith(".xml"))
				{
					_targetName += ".xml";
				}
				if (_adxMeta == null)
				{
					_printer.PrintErrorLine("Cannot load the ADX meta`");
					return ExitCode.CannotLoadADXMeta;
				}

				// The target folder must already exist as `<project>\Tests\fixtures`; it is not
				// created.
				var testsDir = System.IO.Path.Combine(_adxMeta.ProjectPath, "Tests", "fixtures");
				if (!Directory.Exists(testsDir))
				{
					_printer.PrintErrorLine("Could not find the path `" + testsDir + "`");
					return ExitCode.CannotLoadFixture;
				}

				var targetPath = System.IO.Path.Combine(testsDir, _targetName);

				// A missing source file returns CannotLoadXml without printing a message.
				if(!File.Exists(_sourcePath))
				{
					return ExitCode.CannotLoadXml;
				}

				var updateDoc = new XmlDocument();
				// With no resolver, external resources referenced by the source XML are not
				// fetched while loading.
				updateDoc.XmlResolver = null;

				updateDoc.Load(_sourcePath);

				// For ADC projects, the requested question must exist. Question elements are
				// scanned for a Shortcut attribute equal to the value of -currentQuestion.
				if (_adxMeta.ProjectType == ProjectType.ADC)
				{
					var nodes = updateDoc.GetElementsByTagName("Question");

					foreach (XmlNode node in nodes)
					{
						if (node?.Attributes["Shortcut"]?.Value == _currentQuestion)
						{
							break;
						}
						else if (node == nodes[nodes.Count - 1])
						{
							// This code is reached only when the last Question node does not
							// match, which means no earlier node matched either. When the source
							// has no Question elements at all, the loop does not run and the
							// import continues.
							return ExitCode.CannotFindQuestion;
						}
					}
				} 
				else 
				{
					// For ADP projects a missing question is not an error. The value is cleared
					// instead, so WriteAttributes adds no CurrentQuestion attribute.
					var nodes = updateDoc.GetElementsByTagName("Question");

					foreach (XmlNode node in nodes)
					{
						if (node?.Attributes["Shortcut"]?.Value == _currentQuestion)
						{
							break;
						}
						else if (node == nodes[nodes.Count - 1])
						{
							_currentQuestion = "";
						}
					}
				}

				var finalDoc = createSqueleton();
				var arrange = finalDoc.GetElementsByTagName("arrange")[0];

				// Iterates over the document's top-level nodes. The XML declaration becomes an
				// element named `xml`, which is not in the lists and is therefore dropped.
				foreach (XmlNode node in updateDoc)
				{
					WriteRecursively(node, ref arrange, finalDoc);
				}

				// Attributes are set after copying because WriteAttributes looks the copied
				// elements up by name in the new document.
				WriteAttributes(finalDoc);

				finalDoc.Save(targetPath);

				return ExitCode.Success;
			}

			/// <summary>
			/// Copies node into the new document as an element with the same name and attributes,
			/// copies its children into that element first, and then attaches it to parent only
			/// when its lower-cased name is in the list for the project type.
			/// </summary>
			private void WriteRecursively(XmlNode node, ref XmlNode parent, XmlDocument final)
			{
				// Node names such as `#text` and `#comment` lose the `#`, becoming `text` and
				// `comment`. These names are not in the lists, so such nodes are discarded.
				var name = node.Name.Replace("#", "");
				XmlNode newNode = final.CreateElement(string.Empty, name, string.Empty);
				if (node != null && node.Attributes != null)
				{
					foreach (XmlAttribute attribute in node.Attributes)
					{
						((XmlElement)newNode).SetAttribute(attribute.Name, attribute.Value);
					}
				}

				// Text is carried over through InnerText, taken from the first child node's value.
				// For `<ShortCaption>Age</ShortCaption>`, the copy gets the text "Age", and the
				// `#text` child copied below becomes an unlisted `text` element that is thrown
				// away.
				if (!string.IsNullOrEmpty(node.InnerText))
				{
					newNode.InnerText = node?.FirstChild?.Value;
				}

				// Children are attached to newNode before newNode itself is kept or dropped. An
				// unlisted element therefore loses its whole subtree, including listed
				// descendants: in `<Survey><Foo><Question/></Foo></Survey>` the Question is lost.
				foreach (XmlNode el in node.ChildNodes)
				{
					WriteRecursively(el, ref newNode, final);
				}

				// The name check is case-insensitive because the lists are lower case, while the
				// copy keeps the source casing, such as `Survey`.
				if (_adxMeta.ProjectType == ProjectType.ADC && ADCElements.Contains(name.ToLowerInvariant()))
				{
					parent.AppendChild(newNode);
				}
				else if (_adxMeta.ProjectType == ProjectType.ADP && ADPElements.Contains(name.ToLowerInvariant()))
				{
					parent.AppendChild(newNode);
				}
			}

			/// <summary>
			/// Adds the attributes the fixture needs to the copied Survey and Question elements.
			/// The lookups are case-sensitive, so they find only elements named exactly `Survey`
			/// and `Question`.
			/// </summary>
			private void WriteAttributes(XmlDocument final)
			{
				var survey = (XmlElement)final.GetElementsByTagName("Survey")[0];
				if (_adxMeta.ProjectType == ProjectType.ADP)
				{
					// ADP fixtures mark each copied question with the ADC name `default`, whereas
					// ADC fixtures mark the survey with the ADP name `default`.
					foreach (XmlElement question in final.GetElementsByTagName("Question"))
					{
						question.SetAttribute("ADCName", "default");
					}
				}
				else 
				{
					survey.SetAttribute("ADPName", "default");
				}

				if (!string.IsNullOrEmpty(_currentQuestion))
				{
					survey.SetAttribute("CurrentQuestion", _currentQuestion);
				}
				// The survey name is always set to `Survey`, replacing any Name copied from the
				// source.
				survey.SetAttribute("Name", "Survey");
			}
		}
	}
}
