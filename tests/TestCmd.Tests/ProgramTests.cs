/*
 * Tests a wrapper program that is copied under any name, finds the real tool for that name, runs
 * it and writes a log. Run sets up each case: it copies the TestCmd apphost as NAME.exe, writes a
 * shell script as the tool, and starts NAME.exe in a new temporary folder. It then feeds the
 * wrapper's input and collects its output, exit code and log. Each test checks the relayed streams
 * and the tagged lines of the log, matched through Line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace TestCmd.Tests
{
    /// <summary>
    /// The tools are shell scripts made executable through Unix file modes, so these tests do not
    /// apply on Windows.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public class ProgramTests
    {
        /// <summary>
        /// The test output folder, which holds TestCmd and every NAME.exe copy and tool the tests
        /// create.
        /// </summary>
        static readonly string Bin = AppContext.BaseDirectory;

        /// <summary>
        /// Copies the apphost as NAME.exe beside TestCmd.dll, writes the real tool's stand-in (NAME_.exe,
        /// or NAME.sh named by NAME.txt, which ends with a newline), runs NAME.exe in a fresh folder and
        /// returns its stdout, stderr, exit code, the log and its process id.
        /// </summary>
        static (string Out, string Err, int Code, string Log, int Id) Run(string name, string script, bool byTxt, string input, params string[] args)
        {
            // Each run gets its own working folder, so it reads only the log that run wrote.
            string dir = Directory.CreateTempSubdirectory().FullName;
            string exe = Path.Combine(Bin, name + ".exe");
            File.Copy(Path.Combine(Bin, "TestCmd"), exe, true);
            // Deleting both files first means a tool left over from an earlier run cannot be
            // picked up.
            File.Delete(Path.Combine(Bin, name + ".txt"));
            File.Delete(Path.Combine(Bin, name + "_.exe"));
            if (script != null)
            {
                string tool = Path.Combine(Bin, name + (byTxt ? ".sh" : "_.exe"));
                // The shebang line lets the operating system execute the script directly as a
                // program.
                File.WriteAllText(tool, "#!/bin/sh\n" + script + "\n");
                File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                if (byTxt)
                {
                    File.WriteAllText(Path.Combine(Bin, name + ".txt"), tool + "\n");
                }
            }
            // Redirecting all three streams lets the test supply the input and capture both
            // outputs.
            var info = new ProcessStartInfo(exe, args) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var pro = Process.Start(info);
            // Both reads start before any input is written, so a full output pipe cannot stall the
            // wrapper while the test waits.
            Task<string> output = pro.StandardOutput.ReadToEndAsync(), error = pro.StandardError.ReadToEndAsync();
            pro.StandardInput.Write(input);
            // Closing input gives the wrapper, and through it the tool, an end of input.
            pro.StandardInput.Close();
            Assert.True(pro.WaitForExit(10000), "the wrapper did not end");
            // Off Windows, "D:\testCmd.log" is neither rooted nor split at the backslash, so
            // Path.Combine yields a file of that literal name inside dir.
            return (output.Result, error.Result, pro.ExitCode, File.ReadAllText(Path.Combine(dir, @"D:\testCmd.log")), pro.Id);
        }

        /// <summary>A pattern for one whole log line of the given kind whose text matches the pattern.</summary>
        static string Line(string kind, string pattern) =>
            @"(?m)^\[\S+    \t\d+    \t" + kind + @"    \t\d\d:\d\d:\d\d\] " + pattern + "$";

        [Fact]
        public void ByNameRunsTheToolBesideIt()
        {
            var run = Run("byname", "exit 0", false, "", "-n", "x");
            Assert.Matches(Line("beg", Regex.Escape(Path.Combine(Bin, "byname.exe"))), run.Log);
            Assert.Matches(Line("exe", Regex.Escape(Path.Combine(Bin, "byname_.exe"))), run.Log);
            // Each argument is logged followed by one space, hence the trailing space after x.
            Assert.Matches(Line("arg", "-n x "), run.Log);
            // The log ends with a newline, so trimming it keeps Split from yielding an empty last
            // line.
            foreach (var line in run.Log.TrimEnd('\n').Split('\n'))
            {
                Assert.StartsWith($"[byname.exe    \t{run.Id}    \t", line);
            }
        }

        [Fact]
        public void TxtNamesTheTool()
        {
            var run = Run("bytxt", "echo ran", true, "");
            Assert.Equal("ran\n", run.Out);
            Assert.Matches(Line("exe", Regex.Escape(Path.Combine(Bin, "bytxt.sh"))), run.Log);
        }

        [Fact]
        public void MissingToolIsLogged()
        {
            var run = Run("notool", null, false, "");
            // When the tool is missing, nothing reaches stdout or stderr; the error appears only
            // in the log.
            Assert.Equal("", run.Out + run.Err);
            Assert.Equal(1, run.Code);
            Assert.Matches(Line("ex1", ".*" + Regex.Escape(Path.Combine(Bin, "notool_.exe")) + ".*"), run.Log);
            // ex2 lines carry the stack trace, whose frames begin with indented "at".
            Assert.Matches(Line("ex2", " +at .*"), run.Log);
        }

        [Fact]
        public void RelaysAllOutputAndTheExitCode()
        {
            var run = Run("relay", "echo one; echo; echo last; echo oops >&2; exit 3", true, "");
            Assert.Equal("one\n\nlast\n", run.Out);
            Assert.Equal("oops\n", run.Err);
            Assert.Equal(3, run.Code);
            // The empty echo must be logged as an out line with empty text, between one and last.
            Assert.Matches(Line("out", "one") + "\n(.*\n)*" + Line("out", "") + "\n(.*\n)*" + Line("out", "last"), run.Log);
            Assert.Matches(Line("err", "oops"), run.Log);
            // The single stderr line is logged without a trailing empty err line.
            Assert.DoesNotMatch(Line("err", ""), run.Log);
        }

        [Fact]
        public void EndOfInputReachesTheTool()
        {
            // The final "done" is printed only after read sees end of input.
            var run = Run("input", "while read line; do echo \"got $line\"; done; echo done", true, "x\ny\n");
            Assert.Equal("got x\ngot y\ndone\n", run.Out);
            Assert.Matches(Line("in", "x") + "\n(.*\n)*" + Line("in", "y"), run.Log);
        }

        [Fact]
        public void ArgumentsReachTheToolWhole()
        {
            // "a b" must arrive as one argument, not be split at the space.
            var run = Run("args", "for a in \"$@\"; do echo \"[$a]\"; done", true, "", "a b", "c");
            Assert.Equal("[a b]\n[c]\n", run.Out);
        }
    }
}
