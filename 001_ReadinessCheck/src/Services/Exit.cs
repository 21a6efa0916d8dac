using ReadinessCheck.Models;

namespace ReadinessCheck.Services;

public static class Exit
{
    /// <summary>Sets the process exit code and returns it.</summary>
    public static int SetAndReturn(CliExitCode code)
    {
        // The process keeps this code even if it ends without returning it from Main.
        Environment.ExitCode = (int)code;
        return (int)code;
    }

    /// <summary>True for every code but Success and Warning.</summary>
    public static bool IsError(CliExitCode code) => code != CliExitCode.Success && code != CliExitCode.Warning;

    /// <summary>
    /// Gives the member name, or the number for a value the enum does not define.
    /// </summary>
    public static string ToStatusText(CliExitCode code) => code.ToString();
}
