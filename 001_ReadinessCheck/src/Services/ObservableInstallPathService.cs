using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Services.Interface;

namespace ReadinessCheck.Services;

/// <summary>
/// The installation path that the checks share: the effective one at start, then the one the user chooses.
/// </summary>
public class ObservableInstallPathService : IInstallPathProvider, IInstallPathBootstrap
{
    public ObservableInstallPathService(string? initialPath)
    {
        // Null becomes empty, so CurrentPath is never null.
        CurrentPath = initialPath ?? string.Empty;
    }

    public string CurrentPath { get; private set; }

    public bool HasManualSelection { get; private set; }

    public event Action<string>? PathChanged;

    /// <summary>Takes a path chosen by the user; false when it is empty or already the current one.</summary>
    public bool TrySetInitialPath(string path, bool raiseEvent)
    {
        // The comparison ignores case, so a path that differs only in case counts as unchanged.
        if (string.IsNullOrWhiteSpace(path) || string.Equals(path, CurrentPath, StringComparison.OrdinalIgnoreCase))
            return false;

        CurrentPath = path;
        // This is set even when raiseEvent is false.
        HasManualSelection = true;
        if (raiseEvent) PathChanged?.Invoke(path);
        return true;
    }
}
