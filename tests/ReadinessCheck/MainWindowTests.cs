/*
 * Tests that run ReadinessCheck's real entry point in this process through UiRun and check the
 * window modes it opens. Each test looks at the window once it is up, may start the checks, and
 * then checks the exit code that Main returns after the window closes.
 */
using System.Windows.Forms;
using Xunit;

namespace ProofsAndAlgorithms.Tests.ReadinessCheck;

/// <summary>ReadinessCheck's window modes, run in this process through its Main.</summary>
public class MainWindowTests
{
    /// <summary>
    /// config.json sits next to the test assembly, where the program under test looks for it.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

    [Fact]
    public void WithoutConfigTheWindowSaysItIsMissing()
    {
        // The shipped content is read first so the finally block can write it back after the file
        // is deleted.
        var config = File.ReadAllText(ConfigPath);
        File.Delete(ConfigPath);
        try
        {
            string? message = null;
            var exitCode = UiRun.Main([], form =>
            {
                message = form.Find<Label>("messageLabel").Text;
                // Without a configuration the Start button stays disabled.
                Assert.False(form.Find<Button>("startButton").Enabled);
                return Task.CompletedTask;
            });

            // A missing configuration makes Main return 66.
            Assert.Equal(66, exitCode);
            Assert.Equal("The configuration file config.json is missing beside the program.", message);
        }
        finally
        {
            File.WriteAllText(ConfigPath, config);
        }
    }

    [Fact]
    public void WithConfigStartRunsTheChecks()
    {
        List<string[]> before = [], after = [];
        var exitCode = UiRun.Main([], async form =>
        {
            before = form.Rows();
            await form.RunChecksAsync();
            after = form.Rows();
        });

        // Before the run the grid has five rows and an empty result column.
        Assert.Equal(5, before.Count);
        Assert.All(before, row => Assert.Equal("", row[1]));
        Assert.All(after, row => Assert.Contains(row[1], new[] { "Success", "Warning", "Error" }));
        // Expected code: 1 if any row is Error, otherwise 2 if any is Warning, otherwise 0.
        Assert.Equal(after.Any(r => r[1] == "Error") ? 1 : after.Any(r => r[1] == "Warning") ? 2 : 0, exitCode);
    }

    [Fact]
    public void SilentRunWithAnErrorOpensTheWindowWithTheResults()
    {
        using var folder = new TempFolder();
        List<string[]> rows = [];

        // Silent mode with a failing check does not exit quietly. It opens the window with the
        // results: eight rows for a new WithWeb installation.
        var exitCode = UiRun.Main(["--mode=silent", "--prodLine=MCT", "--prodExtension=WithWeb", "--installationDir=" + folder.Path, "--installationMode=New"],
            form =>
            {
                rows = form.Rows();
                return Task.CompletedTask;
            });

        Assert.Equal(1, exitCode);
        Assert.Equal(8, rows.Count);
        Assert.Contains(rows, r => r[1] == "Error");
        Assert.Contains(rows, r => r[0] == "Registry entry" && r[3] == "No registry entry is required for a new installation.");
    }

    [Fact]
    public void RunningDatabaseIsShownInTheWindow()
    {
        // A process named mct_db stays running during the test; the window reports it, offers two
        // actions and Main returns 1.
        using var database = FakeProcess.Start("mct_db");
        string message = "";
        string[] actions = [];

        var exitCode = UiRun.Main([], form =>
        {
            message = form.Find<Label>("messageLabel").Text;
            actions = form.Find<FlowLayoutPanel>("actionPanel").Controls.Cast<Control>().Select(c => c.Text).ToArray();
            return Task.CompletedTask;
        });

        Assert.Equal(1, exitCode);
        Assert.StartsWith("PrinoZo Transfer is running.", message);
        Assert.Equal(["Open Windows services", "Open Task Manager"], actions);
    }
}
