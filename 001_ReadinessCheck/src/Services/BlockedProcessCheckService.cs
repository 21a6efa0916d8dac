using System.Diagnostics;

namespace ReadinessCheck.Services;

/// <summary>
/// Processes of PrinoZo that must not run while it is installed or updated.
/// </summary>
public static class BlockedProcessCheckService
{
    /// <summary>The product's own programs besides the databases.</summary>
    private static readonly string[] BlockedProcessNames = ["PrinoZo", "PrinoZoClient", "PrinoZoTerminal", "PrinoZoTransfer"];

    /// <summary>The database of PrinoZo 4 (MCC).</summary>
    public static bool IsMccDbRunning() => IsRunning("mcc_db");

    /// <summary>The database of PrinoZo Transfer (MCT).</summary>
    public static bool IsMctDbRunning() => IsRunning("mct_db");

    public static bool HasBlockedProcesses(out List<string> names)
    {
        names = BlockedProcessNames.Where(IsRunning).ToList();
        return names.Count > 0;
    }

    private static bool IsRunning(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }
}
