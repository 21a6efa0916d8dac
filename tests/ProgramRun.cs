/*
 * Runs a program from the tests' base directory as a child process. On Windows it starts the
 * program directly; elsewhere it runs it through mono, optionally as the user nobody through
 * runuser. It waits for the program to end and keeps its exit code, standard output and standard
 * error.
 */
using System.Diagnostics;

namespace ProofsAndAlgorithms.Tests;

/// <summary>Starts one of the programs beside the tests as a user would (under mono away from Windows).</summary>
public sealed class ProgramRun
{
    public int ExitCode { get; private set; }
    public string Output { get; private set; } = "";
    public string Error { get; private set; } = "";

    public static ProgramRun Start(string exeName, string workingDirectory, IDictionary<string, string>? environment, params string[] args)
        => Run(exeName, workingDirectory, environment, false, args);

    /// <summary>Runs the program as a user who is no administrator (as nobody when the tests run as root).</summary>
    public static ProgramRun StartUnprivileged(string exeName, params string[] args)
        => Run(exeName, Path.GetTempPath(), null, Environment.UserName == "root", args);

    private static ProgramRun Run(string exeName, string workingDirectory, IDictionary<string, string>? environment, bool asNobody, string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
        // Every argument is quoted, with inner quotes escaped by a backslash: say "hi" becomes
        // "say \"hi\"".
        var quoted = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        var command = onWindows ? quoted : "\"" + exe + "\" " + quoted;
        // Away from Windows, the program path becomes the first argument, passed either to mono or
        // to runuser -u nobody -- mono.
        var psi = new ProcessStartInfo(onWindows ? exe : asNobody ? "runuser" : "mono", asNobody ? "-u nobody -- mono " + command : command)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var pair in environment ?? new Dictionary<string, string>())
            psi.EnvironmentVariables[pair.Key] = pair.Value;

        using var process = Process.Start(psi)!;
        // Standard error is read asynchronously while standard output is read to the end. This way
        // a child that fills one pipe cannot block while the other is being read.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // After two minutes the child is killed. The second WaitForExit waits until it has really
        // ended, so ExitCode can be read.
        if (!process.WaitForExit(120_000))
            process.Kill();
        process.WaitForExit();
        return new ProgramRun { ExitCode = process.ExitCode, Output = output, Error = error.Result };
    }
}
