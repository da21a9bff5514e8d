/*
 * Starts a built program as a child process with a fresh environment. Each line of its standard
 * output and error goes into one locked list, which the test thread polls. Tests read that output
 * through WaitFor or Output, type into the program with WriteLine and wait for its end with
 * WaitForExit. Dispose must follow: it closes standard input first so that programs reading it can
 * end, then kills anything still running. The static helpers find the repository and build folders
 * and make a new home for each run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dashboard.Tests
{
    /// <summary>
    /// One of the product's programs started from its build output, as the README starts it, with
    /// its own home, registry and PATH; its output (and that of what it starts) is collected.
    /// Dispose ends its standard input and the program.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();

        public ProgramRun(string exePath, string arguments, string home, string lang = "xx_XX.UTF-8")
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(exePath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = home,
            };
            startInfo.EnvironmentVariables["HOME"] = home;
            // Without XDG_DATA_HOME, LocalApplicationData falls back to .local/share under HOME,
            // which keeps per-user files inside this run's home.
            startInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");
            startInfo.EnvironmentVariables["LANG"] = lang;
            // Mono then maps backslashes and letter case in file paths, so Windows-style paths
            // resolve on Unix.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono keeps its emulated registry in files under this folder, so each new home starts
            // with an empty registry.
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
            startInfo.EnvironmentVariables["SCHTASKS_FOLDER"] = Path.Combine(home, "tasks");
            // stubs/schtasks comes first on PATH, so the schtasks command is found there before
            // any system one; SCHTASKS_FOLDER points at a folder under this home.
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(RepositoryFolder, "stubs", "schtasks") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            process = new Process { StartInfo = startInfo };
            // Both streams feed the one list in arrival order, so lines of standard output and
            // standard error may interleave.
            process.OutputDataReceived += (sender, e) => Collect(e.Data);
            process.ErrorDataReceived += (sender, e) => Collect(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static string RepositoryFolder
        {
            get
            {
                DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "Dashboard.slnx")))
                {
                    folder = folder.Parent;
                }
                return folder.FullName;
            }
        }

        /// <summary>The build output folder of a project, in this test build's configuration.</summary>
        public static string OutputFolder(string projectFolder)
        {
            // For a test build in tests/Dashboard.Tests/bin/Debug/net48 the parent folder is named
            // Debug, which gives the project's bin/Debug/net48 folder.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            return Path.Combine(RepositoryFolder, projectFolder, "bin", configuration, "net48");
        }

        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "dashboard-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return string.Join("\n", output);
                }
            }
        }

        public void WriteLine(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Waits until lines holding the text are printed the given times; fails with the output otherwise.</summary>
        public void WaitFor(string text, int seconds = 30, int times = 1)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                lock (output)
                {
                    // Lines are counted, not occurrences, so a line that holds the text twice
                    // counts once.
                    if (output.Count(line => line.Contains(text)) >= times)
                    {
                        return;
                    }
                }
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException("\"" + text + "\" was not printed in " + seconds + " s:\n" + Output);
        }

        public int WaitForExit(int seconds = 120)
        {
            // The timed wait lets the assert report a hung program. The second, untimed wait
            // returns only after the asynchronous output has been read to its end, so Output is
            // complete.
            Assert.True(process.WaitForExit(seconds * 1000), "The program did not end:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        private void Collect(string line)
        {
            if (line != null)
            {
                lock (output)
                {
                    output.Add(line);
                }
            }
        }

        public void Dispose()
        {
            // A process that has already ended can make Close or Kill throw these exceptions; they
            // are ignored so that the Process is still disposed.
            try
            {
                // Closing standard input ends programs that read it in a loop, such as the
                // Dashboard and toast stubs.
                process.StandardInput.Close();
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException)
            {
            }
            process.Dispose();
        }
    }
}
