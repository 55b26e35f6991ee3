using System;
using System.IO;
using Xunit;

// The tests swap Console.Out and Console.In and read Environment.ExitCode.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADXShell.Tests
{
    /// <summary>
    /// Runs the program as its Main does, with the console captured.
    /// </summary>
    internal static class Shell
    {
        static Shell()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        // Relative to the test binaries: the program checks that a path exists in lower case.
        public static readonly string Data = "../../../../data/";

        public static (string Output, int ExitCode) RunWithInput(string input, params string[] args)
        {
            var output = new StringWriter();
            var (oldOut, oldIn) = (Console.Out, Console.In);
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            try
            {
                CommandLine.ConsoleMain(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return (output.ToString(), Environment.ExitCode);
        }

        public static (string Output, int ExitCode) Run(params string[] args)
        {
            return RunWithInput("", args);
        }
    }
}
