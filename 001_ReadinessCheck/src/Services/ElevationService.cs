using System.Text.RegularExpressions;
using System.Windows.Forms;
using ReadinessCheck.Helper;

namespace ReadinessCheck.Services;

public class ElevationService
{
    public bool IsProcessElevated() => ElevationHelper.IsProcessElevated();

    public static bool IsProcessElevatedStatic() => ElevationHelper.IsProcessElevated();

    /// <summary>
    /// Starts this program again as administrator with the given arguments. runas exists only on Windows:
    /// elsewhere it returns false rather than start the program again.
    /// </summary>
    public bool TryRelaunchAsAdmin(string arguments)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;

        // The relaunch starts the executable that is running now.
        var exe = Application.ExecutablePath;
        // An empty executable path gives false without starting anything.
        return !string.IsNullOrEmpty(exe) && ElevationHelper.TryRunElevated(exe, arguments, false, out _);
    }

    /// <summary>The arguments as one command line, quoted where they are empty or hold blanks or quotes, as Windows splits it again.</summary>
    public string ReconstructArgs(string[] args) =>
        string.Join(" ", (args ?? []).Select(a => a.Length > 0 && a.IndexOfAny([' ', '\t', '"']) < 0 ? a
            : "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", "$1$1\\\""), @"(\\+)$", "$1$1") + "\""));
}
