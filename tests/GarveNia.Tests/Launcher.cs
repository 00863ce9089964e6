using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace GarveNia.Tests
{
    /// <summary>
    /// Starts GarveNia.exe from the build output under Mono, as the README's start command does,
    /// with a home folder of its own so every settings file the run writes stays in the test's
    /// folder.
    /// </summary>
    internal static class Launcher
    {
        internal static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "..", "GarveNia", "bin", "Debug", "net48", "GarveNia.exe"));

        internal static Process Start(string home, params string[] arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // The home is also the folder it runs in, where the Publisher looks for a workspace.
                WorkingDirectory = home
            };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // An address the window opens goes to an opener a test put in the home, if any.
            start.EnvironmentVariables["PATH"] = Path.Combine(home, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(start);
        }

        /// <summary>Runs a headless verb to its end and gives its exit code and what it printed.</summary>
        internal static int Run(string home, out string output, params string[] arguments)
        {
            using (Process process = Start(home, arguments))
            {
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(output); }
                output += error.Result;
                return process.ExitCode;
            }
        }

        internal static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "garvenia-" + Path.GetRandomFileName());
            Directory.CreateDirectory(home);
            return home;
        }
    }
}
