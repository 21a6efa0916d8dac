using System.Reflection;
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

        var exe = Assembly.GetEntryAssembly()?.Location;
        return !string.IsNullOrEmpty(exe) && ElevationHelper.TryRunElevated(exe!, arguments, false, out _);
    }

    /// <summary>The arguments as one command line, quoted where they hold blanks.</summary>
    public string ReconstructArgs(string[] args) =>
        string.Join(" ", (args ?? []).Select(a => a.IndexOfAny([' ', '\t']) >= 0 && !a.Contains('"') ? "\"" + a + "\"" : a));
}
