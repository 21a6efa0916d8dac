using System.Windows.Forms;
using global::ReadinessCheck;
using Xunit;

namespace ProofsAndAlgorithms.Tests.ReadinessCheck;

/// <summary>
/// Runs ReadinessCheck's Main in this process for its window modes: once the main window is up, the test looks at it
/// (and may use it), then the window is closed as the user would, and Main's exit code is returned.
/// </summary>
internal static class UiRun
{
    public static int Main(string[] args, Func<MainForm, Task> useWindow)
    {
        MainForm? window = null;
        Exception? failure = null;

        async void OnIdle(object? sender, EventArgs e)
        {
            // Idle fires again during the awaits in useWindow; the window guard hands the form
            // over only once.
            if (window != null || Application.OpenForms.OfType<MainForm>().FirstOrDefault() is not { } form) return;
            window = form;
            // The handler is async void, so failures are stored and rethrown after Main returns.
            // Closing the form in finally ends the message loop and lets the entry point return.
            try { await useWindow(form); }
            catch (Exception ex) { failure = ex; }
            finally { form.Close(); }
        }

        Application.Idle += OnIdle;
        try
        {
            // The entry point takes the argument array as its single parameter.
            var exitCode = (int)typeof(MainForm).Assembly.EntryPoint!.Invoke(null, [args])!;
            if (failure != null) throw new AggregateException(failure);
            Assert.NotNull(window);
            return exitCode;
        }
        finally
        {
            Application.Idle -= OnIdle;
            // The program may set Environment.ExitCode, which would otherwise become the test
            // host's own exit code.
            Environment.ExitCode = 0;
        }
    }

    /// <summary>
    /// Single fails the test when the name is missing or used twice.
    /// </summary>
    public static T Find<T>(this Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    /// <summary>The grid's rows as (name, result, progress, message, fix) texts.</summary>
    public static List<string[]> Rows(this MainForm form) =>
        form.Find<DataGridView>("checksGrid").Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value?.ToString() ?? "").ToArray()).ToList();
}
