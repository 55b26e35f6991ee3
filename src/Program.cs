/*
 * Entry point that passes command-line arguments straight to CommandLine.ConsoleMain.
 */
using System;

namespace ADXShell
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            CommandLine.ConsoleMain(args);
        }
    }
}
