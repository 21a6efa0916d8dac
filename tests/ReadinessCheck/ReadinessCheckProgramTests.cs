/*
 * Tests that start ReadinessCheck.exe as a separate process in headless mode and check its exit
 * codes and its JSON or console output. Setup supplies the four options that the command-line
 * modes require, and Run starts the program in the temp directory. FakeProcess keeps a process
 * with a chosen name running, so the checks that look for running database programs find it.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace ProofsAndAlgorithms.Tests.ReadinessCheck;

/// <summary>ReadinessCheck.exe in its command-line modes, started as a user would (RunFinalizer ends the process).</summary>
public class ReadinessCheckProgramTests
{
    /// <summary>
    /// These are the four options that the non-GUI modes require.
    /// </summary>
    private static string[] Setup(string installationDir) =>
        ["--prodLine=MCC", "--prodExtension=WithoutWeb", "--installationDir=" + installationDir, "--installationMode=Update"];

    private static ProgramRun Run(params string[] args) => ProgramRun.Start("ReadinessCheck.exe", Path.GetTempPath(), null, args);

    [Fact]
    public void HeadlessRunPrintsThePayloadAndExitsByTheResults()
    {
        using var folder = new TempFolder();

        var run = Run([.. Setup(folder.Path), "--mode=headless", "--lang=de-DE", "--out=json"]);

        using var json = JsonDocument.Parse(run.Output);
        var root = json.RootElement;
        var results = root.GetProperty("results").EnumerateArray().ToList();
        Assert.Equal(root.GetProperty("overallExitCode").GetInt32(), run.ExitCode);
        // Same rule as the window: 1 if any result failed, otherwise 2 if any progress is below
        // 100, otherwise 0.
        Assert.Equal(results.Any(r => !r.GetProperty("passed").GetBoolean()) ? 1 : results.Any(r => r.GetProperty("progress").GetInt32() < 100) ? 2 : 0, run.ExitCode);
        // The status text is the CliExitCode name of the exit code.
        Assert.Equal(((global::ReadinessCheck.Models.CliExitCode)run.ExitCode).ToString(), root.GetProperty("status").GetString());
        Assert.Equal("de-DE", root.GetProperty("language").GetString());
        // The payload echoes the parsed options, so the given folder and mode appear under
        // "options".
        Assert.Equal(folder.Path, root.GetProperty("options").GetProperty("InstallationDir").GetString());
        Assert.Equal("Update", root.GetProperty("options").GetProperty("InstallationMode").GetString());
        Assert.Equal(5, results.Count);
        Assert.Contains(results, r => r.GetProperty("name").GetString() == "Disk space" && r.GetProperty("passed").GetBoolean());
    }

    [Fact]
    public void InvalidArgumentsPrintTheErrorsAndUsage()
    {
        // Exit code 64 goes with status "InvalidArgs". The error list and the usage are printed
        // before the JSON.
        var run = Run("--mode=headless", "--prodLine=XYZ", "--out=json");

        Assert.Equal(64, run.ExitCode);
        Assert.StartsWith("Invalid arguments:", run.Output);
        Assert.Contains("Invalid --prodLine (MCC|MCT).", run.Output);
        Assert.Contains("Missing required options for non-GUI mode: --prodLine, --prodExtension, --installationDir, --installationMode", run.Output);
        Assert.Contains("Usage examples:", run.Output);
        Assert.Contains("\"status\": \"InvalidArgs\"", run.Output);
    }

    [Fact]
    public void AdminModeWithoutElevationExitsNotAdmin()
    {
        using var folder = new TempFolder();

        // Started without elevation, --AdminMode=true makes the program stop with 65 and report
        // admin as false.
        var run = ProgramRun.StartUnprivileged("ReadinessCheck.exe", [.. Setup(folder.Path), "--mode=headless", "--AdminMode=true", "--out=json"]);

        Assert.Equal(65, run.ExitCode);
        Assert.Contains("\"status\": \"NotAdmin\"", run.Output);
        Assert.Contains("\"admin\": false", run.Output);
    }

    [Fact]
    public void RunningDatabaseStopsTheChecks()
    {
        using var folder = new TempFolder();
        // A process named mcc_db makes the program stop before any check. Results are null and the
        // reason goes to standard error.
        using var database = FakeProcess.Start("mcc_db");

        var run = Run([.. Setup(folder.Path), "--mode=headless", "--out=json"]);

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("\"status\": \"Error\"", run.Output);
        Assert.Contains("\"results\": null", run.Output);
        Assert.Contains("PrinoZo 4 is running.", run.Error);
    }
}

/// <summary>A sleeping process with a given name, for the checks that look for running PrinoZo programs.</summary>
public sealed class FakeProcess : IDisposable
{
    private readonly Process _process;
    private readonly TempFolder _folder = new();

    private FakeProcess(string name)
    {
        // /bin/sleep is copied under the given name so the started process carries that name. The
        // argument 120 keeps it alive for at most 120 seconds.
        var program = _folder.File(name);
        File.Copy("/bin/sleep", program);
        _process = Process.Start(program, "120")!;
    }

    public static FakeProcess Start(string name) => new(name);

    public void Dispose()
    {
        // The process is killed and waited for before the folder is deleted, so the copied program
        // is no longer running when it is removed.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        _folder.Dispose();
    }
}
