/*
 * Launches the release's programs under mono with an isolated HOME, polls conditions until a
 * deadline, and finds processes started by the program under test by reading /proc, killing each
 * one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs the release's programs as processes, as a user starts them, each with its own HOME.
internal static class Host
{
    /// <summary>
    /// The directory of the test assembly, where the release files are expected to sit.
    /// </summary>
    internal static readonly string Release = Path.GetDirectoryName(typeof(Host).Assembly.Location)!;

    internal static string Fresh()
    {
        // A GUID in "N" form is 32 hex digits with no hyphens; each call gives a new folder.
        string path = Path.Combine(Path.GetTempPath(), "garvedor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static Process Start(string program, string arguments, string home)
    {
        // The program path is quoted so that spaces survive; the arguments are passed on as given.
        var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        // Removed so that the child finds its data through HOME rather than through a value a test
        // set in this process.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return Process.Start(start);
    }

    internal static int Run(string program, string arguments, string home)
    {
        using Process process = Start(program, arguments, home);
        // After 60 seconds the process is killed and the test fails rather than hanging.
        if (process.WaitForExit(60000)) return process.ExitCode;
        process.Kill();
        throw new TimeoutException("still running: " + program + " " + arguments);
    }

    internal static bool Until(Func<bool> condition, int seconds = 30)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
            if (condition()) return true;
        // One last check after the deadline, so a condition that becomes true just then still
        // counts.
        return condition();
    }

    // Waits for a process started as the given program and ends it; false if none started.
    internal static bool Launched(string program, int seconds = 30)
    {
        return Until(() =>
        {
            bool found = false;
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // cmdline separates arguments with NUL bytes, so this matches an argument that
                    // ends in the program path.
                    if (!File.ReadAllText(Path.Combine(process, "cmdline")).Contains(program + "\0")) continue;
                    // Non-numeric entries under /proc fail to parse and are skipped by the catch
                    // below.
                    Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill();
                    found = true;
                }
                catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException || e is UnauthorizedAccessException) { }
            }
            return found;
        }, seconds);
    }
}
