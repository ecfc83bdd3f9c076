/*
 * Runs the built program under mono with all three standard streams redirected, presses Enter for
 * it, and checks what it writes. Section picks lines from standard output, the SQL test reads the
 * trace on standard error, and the last test times the exit around the prompt.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace StringEqualityTest.Tests
{
    /// <summary>
    /// Starts the built program as a user does, one run at a time, as each run recreates the database.
    /// </summary>
    public class ProgramTests
    {
        const string Prompt = "Press Enter to exit...";

        static Process Start(bool traceToStderr = false)
        {
            var start = new ProcessStartInfo("mono", "StringEqualityTest.exe") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (traceToStderr)
                start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Error";
            return Process.Start(start);
        }

        /// <summary>
        /// Enter is written before any output is read, so the program leaves its prompt and
        /// ReadToEnd can return; the heading line itself is skipped.
        /// </summary>
        static string[] Section(string heading, string end)
        {
            var process = Start();
            process.StandardInput.WriteLine();
            return process.StandardOutput.ReadToEnd().Split('\n').SkipWhile(l => l != heading).Skip(1).TakeWhile(l => l != end).ToArray();
        }

        [Fact]
        public void CSharpEqualityPrintsOrdinalMatches()
        {
            Assert.Equal(new[] { "'A' = 'A'", "'' = ''", "'null' = 'null'" }, Section("C# equality", ""));
        }

        [Fact]
        public void EntityFrameworkEqualityPrintsDatabaseMatchesOnEveryRun()
        {
            // Both sides are sorted, so the check ignores the order in which the database returns
            // matching rows.
            var expected = new[] { "'A' = 'A', A", "'' = '', Empty string", "'null' = 'null', Null",
                "'B' = 'b', B lowercase", "'B' = 'B ', B with trailing space" }.OrderBy(l => l);
            // A second run checks that the same result holds after the database is made again.
            for (var run = 0; run < 2; run++)
                Assert.Equal(expected, Section("Entity Framework equality", Prompt).OrderBy(l => l));
        }

        [Fact]
        public void GeneratedSqlGoesToDebugOutput()
        {
            var process = Start(traceToStderr: true);
            process.StandardInput.WriteLine();
            // Standard output is drained in the background so a full pipe cannot stall the program
            // while standard error is read to its end.
            process.StandardOutput.ReadToEndAsync();
            Assert.Contains("`Extent1`.`Code` = `Extent2`.`Code`", process.StandardError.ReadToEnd());
        }

        [Fact]
        public void WaitsForEnterBeforeExiting()
        {
            var process = Start();
            process.StandardError.ReadToEndAsync();
            while (process.StandardOutput.ReadLine() is string line && line != Prompt) { }
            // Not exiting within one second of the prompt shows that it waits for input.
            Assert.False(process.WaitForExit(1000));
            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
    }
}
