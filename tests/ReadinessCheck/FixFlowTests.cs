/*
 * Tests that drive the ReadinessCheck main window on the test thread and cover its fix flow and
 * required actions. Window installs a WindowsFormsSynchronizationContext before it builds and
 * shows the form, so continuations from the form's async methods come back to this thread. Wait
 * then pumps messages until the awaited task or condition is done. Each test builds a grid from
 * preset check results or from a real check run, starts a fix by row index, and reads the message
 * label, the action panel and the grid cells.
 */
using System.Windows.Forms;
using global::ReadinessCheck;
using global::ReadinessCheck.Checkers;
using global::ReadinessCheck.Checkers.Interface;
using global::ReadinessCheck.Models;
using global::ReadinessCheck.Utilities;
using Xunit;

namespace ProofsAndAlgorithms.Tests.ReadinessCheck;

/// <summary>The main window's fixes and required actions, driven on this thread with its messages pumped.</summary>
public class FixFlowTests
{
    /// <summary>
    /// The context must be set before the form is created; otherwise awaits inside FixAsync would
    /// resume elsewhere, and the pumped loop in Wait would never see them.
    /// </summary>
    private static MainForm Window(MainFormStartupModel model)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Show creates the window handles, so Find and the grid rows work without a message loop
        // started by Application.Run.
        var form = new MainForm(null, model);
        form.Show();
        return form;
    }

    /// <summary>
    /// Each preset row gets Progress 100 if it passed and 0 if it failed, and the message "before",
    /// so a test can tell whether the row was rewritten by a recheck.
    /// </summary>
    private static MainForm WindowWithResults(params (IRequirementChecker Checker, bool Passed)[] rows) => Window(new MainFormStartupModel
    {
        InitialExitCode = CliExitCode.Error,
        InitialResults = rows.Select(r => (r.Checker, new RequirementCheckModel { Passed = r.Passed, Progress = r.Passed ? 100 : 0, Message = "before" })).ToList()
    });

    /// <summary>
    /// Polls for at most 60 seconds. Application.DoEvents runs the posted continuations, and the
    /// final Assert.True fails the test if the deadline passed first.
    /// </summary>
    private static void Wait(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(60);
        while (!done() && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    private static void Wait(Task task) => Wait(() => task.IsCompleted);

    private static string Message(MainForm form) => form.Find<Label>("messageLabel").Text;

    /// <summary>
    /// Returns the button texts in panel order, which the tests compare exactly.
    /// </summary>
    private static string[] Actions(MainForm form) => form.Find<FlowLayoutPanel>("actionPanel").Controls.Cast<Control>().Select(c => c.Text).ToArray();

    [Fact]
    public void OnlyChecksThatCanFixAndDidNotPassOfferAFix()
    {
        using var form = WindowWithResults((new DotNetFrameworkChecker(), false), (new PrinterChecker(), false), (new EdgeChromiumChecker(), true));

        // The fifth cell is the fix column: only the failed .NET Framework row shows "Fix". The
        // failed printer row and the passed Edge row show nothing.
        Assert.Equal(["Fix", "", ""], form.Rows().Select(r => r[4]));
        Assert.Equal(CliExitCode.Error, form.FinalExitCode);
    }

    [Fact]
    public void FixThatNeedsAnAdministratorIsRefusedWhenNotElevated()
    {
        using var form = WindowWithResults((new EdgeChromiumChecker(), false));
        // The flag is forced off so the administrator check refuses the Edge fix. The row keeps
        // "before", which shows that no recheck ran.
        form.ProcessElevated = false;

        Wait(form.FixAsync(0));

        Assert.Equal("Administrator privilege is required to apply this fix. Please run the program as administrator.", Message(form));
        Assert.Equal("before", form.Rows()[0][3]);
    }

    [Fact]
    public void FixResultIsShownAndTheCheckRunsAgain()
    {
        using var registry = new TestRegistry();
        using var form = WindowWithResults((new EdgeChromiumChecker(), true), (new DotNetFrameworkChecker(), false));
        // The registry value is written after the window is built, so only the recheck that
        // follows the fix can report it.
        registry.Set(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 528040);
        // the user sorts the rows by name: the .NET Framework row comes first
        var grid = form.Find<DataGridView>("checksGrid");
        // After sorting, row index 0 is the .NET Framework row, not the first preset. FixAsync
        // must therefore take the displayed row to get the expected result.
        grid.Sort(grid.Columns[0], System.ComponentModel.ListSortDirection.Ascending);

        Wait(form.FixAsync(0));

        // Either message is accepted, because opening the page can succeed or fail on the test
        // machine.
        Assert.Contains(Message(form), new[] { "Opened the official .NET Framework 4.8 download page.", "Could not open the .NET Framework download page." });
        Assert.Equal(("Success", ".NET Framework 4.8 or later is installed (release 528040)."), (form.Rows()[0][1], form.Rows()[0][3]));
        // With the Edge row already passed and the .NET row now passing, the overall code moves
        // from Error to Success.
        Assert.Equal(CliExitCode.Success, form.FinalExitCode);
    }

    [Fact]
    public void FixResultWithALinkOffersTheDownloadPage()
    {
        using var form = WindowWithResults((new DotNetHostingBundleChecker(), false));
        // Elevation is forced on so the fix gets past the administrator check and reaches the
        // hosting bundle lookup.
        form.ProcessElevated = true;

        Wait(form.FixAsync(0));

        Assert.StartsWith("The latest .NET Hosting Bundle version could not be retrieved.", Message(form));
        Assert.Equal(["Open download page"], Actions(form));
        Assert.Equal("Error", form.Rows()[0][1]);
    }

    [Fact]
    public void FixExceptionIsShownWithItsDetails()
    {
        // ThrowingChecker throws from TryFixAsync itself, not from a returned task. FixAsync must
        // catch that synchronous throw and show both the message and the details.
        using var form = WindowWithResults((new ThrowingChecker(), false));

        Wait(form.FixAsync(0));

        Assert.Equal("no access", Message(form));
        Assert.Equal("details of it", form.Find<TextBox>("detailsBox").Text);
    }

    [Fact]
    public void WarningRegistryRowOffersTheFolderDialogAndANewInstallPathRunsTheChecksAgain()
    {
        using var folder = new TempFolder();
        var missing = Path.Combine(folder.Path, "missing");
        // Update mode with a directory that does not exist gives the install-path warning and the
        // registry row's Fix.
        using var form = Window(new MainFormStartupModel
        {
            SetupOptions = new SetupOptions { InstallationMode = InstallationMode.Update, InstallationDir = missing }
        });
        Wait(form.RunChecksAsync());
        Assert.Equal("The installation directory was not found.", form.Rows()[0][3]);
        // Row 4 is the registry row, a Warning that offers a fix. Row 3 offers none.
        Assert.Equal(("Warning", "Fix", ""), (form.Rows()[4][1], form.Rows()[4][4], form.Rows()[3][4]));

        // the folder dialog runs on the window's own thread; Cancel in it changes nothing
        string? dialog = null;
        // Runs on every idle pass and acts only once a second form is open. It records that form's
        // title and marks it if either form needs Invoke, so the plain title asserted below proves
        // the dialog shares the test thread. Closing the dialog counts as Cancel.
        void CancelDialog(object? sender, EventArgs e)
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form) is not { } open) return;
            dialog = open.Text + (open.InvokeRequired || form.InvokeRequired ? " on another thread" : "");
            open.Close();
        }
        Application.Idle += CancelDialog;
        // The handler is removed in finally so it cannot close forms in later tests.
        try { Wait(form.FixAsync(4)); }
        finally { Application.Idle -= CancelDialog; }
        Assert.Equal(("Browse For Folder", "No folder was selected."), (dialog, Message(form)));

        // Setting a real path starts the checks again without a further call. The two waits below
        // poll until rows 0 and 4 mention the new folder.
        form.InstallPath.TrySetInitialPath(folder.Path, true);

        Wait(() => form.Rows()[0][3].EndsWith("Installation folder: " + folder.Path));
        Wait(() => form.Rows()[4][3].Contains(folder.Path));
        // On the test machine the Edge check is expected to report Edge as missing.
        Assert.Equal("Microsoft Edge is not installed.", form.Rows()[2][3]);
    }

    [Theory]
    [InlineData("RunAsAdmin", new[] { "Run as administrator" })]
    [InlineData("OpenServices", new[] { "Open Windows services", "Open Task Manager" })]
    public void StartUpIssueOffersItsActionsAndBlocksStart(string requiredAction, string[] actions)
    {
        // With RequiredAction set and no results, the window shows only the required actions and
        // keeps Start disabled.
        using var form = Window(new MainFormStartupModel { InitialExitCode = CliExitCode.Error, StartupMessage = "issue", RequiredAction = requiredAction });

        Assert.Equal(actions, Actions(form));
        Assert.False(form.Find<Button>("startButton").Enabled);
        Assert.Equal(CliExitCode.Error, form.FinalExitCode);
        // Clicking "Run as administrator" tries a restart. In the test environment that fails, and
        // the failure message is asserted.
        if (requiredAction == "RunAsAdmin")
        {
            ((Button)form.Find<FlowLayoutPanel>("actionPanel").Controls[0]).PerformClick();
            Assert.Equal("The program could not be started as administrator.", Message(form));
        }
    }

    /// <summary>
    /// A checker that claims it can fix, so the grid offers a fix and FixAsync reaches TryFixAsync.
    /// It then throws a FixException with a message and details.
    /// </summary>
    private sealed class ThrowingChecker : IRequirementChecker
    {
        public string Name => "throwing";
        public string Description => "";
        public bool CanFix => true;
        public string FixInformationMessage => "";
        public Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken = default) => Task.FromResult(new RequirementCheckModel());
        public Task<FixResultModel> TryFixAsync() => throw new FixException("no access", "details of it", null);
    }
}
