/*
 * Resolves an exe path against Root, runs it under mono with the given arguments and environment
 * overrides, and returns all of its standard output plus its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Bauzeitenplan.Tests
{
    // Starts a built program under mono as a child process, the way the planning application
    // calls it, and hands back its exit code and standard output.
    static class MonoProcess
    {
        /// <summary>
        /// Four levels above the test output folder; Run resolves exe paths against this.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        public static string NewFolder()
        {
            // A GUID name gives each call a new empty folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        public static (int ExitCode, string Output) Run(string exe, IEnumerable<string> args, IDictionary<string, string> environment)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(Root, exe));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            foreach (var variable in environment)
            {
                // Keys set here replace inherited values; other variables pass through.
                start.Environment[variable.Key] = variable.Value;
            }

            using (var process = Process.Start(start))
            {
                // Read stdout fully before waiting, or a child filling the pipe buffer could block
                // forever.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
