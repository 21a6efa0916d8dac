/*
 * Queries and enables Windows optional features by running dism.exe from the system folder inside
 * a thread-pool task, then parsing its English text output. GetFeatureStatesAsync queries the
 * names one after another through GetFeatureStateAsync and gathers the results in a
 * case-insensitive dictionary. The IIS check is separate: it looks at the registry and does not
 * use dism.
 */
using Microsoft.Win32;
using NLog;
using ReadinessCheck.Helper;
using ReadinessCheck.Models;
using ReadinessCheck.Services.Interface;

namespace ReadinessCheck.Services;

/// <summary>
/// Windows optional features through dism.exe.
/// </summary>
public class SystemFeatureService : ISystemFeatureService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Allows two minutes for each dism run, for both querying and enabling.
    /// </summary>
    private const int DismTimeoutMs = 120_000;

    private static string DismPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe");

    public Task<FeatureState> GetFeatureStateAsync(string featureName) => Task.Run(() =>
    {
        // /English keeps the "State :" label that the parser looks for independent of the system
        // language. StartProcess returns false when it fails or times out, and that gives Unknown.
        if (!ElevationHelper.StartProcess(DismPath, $"/English /Online /Get-FeatureInfo /FeatureName:{featureName}", false, DismTimeoutMs,
                out var exitCode, out var output, out var error))
        {
            Logger.Warn("[FEATURE] dism could not be run for {0}", featureName);
            return FeatureState.Unknown;
        }

        // Example: the line "  State : Enabled" is trimmed, matched by its prefix and leaves
        // "Enabled". When no line starts with the label, state is null.
        var state = output.Split('\n')
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith("State :", StringComparison.OrdinalIgnoreCase))?
            .Substring("State :".Length).Trim();

        Logger.Info("[FEATURE] {0}: exit code {1}, state '{2}' {3}", featureName, exitCode, state, error.Trim());
        // The state text is lower-cased before matching. A missing State line with a nonzero exit
        // code means dism does not know the feature (NotPresent). An unrecognised state, or a zero
        // exit code without a State line, gives Unknown.
        return state?.ToLowerInvariant() switch
        {
            "enabled" => FeatureState.Enabled,
            "disabled" => FeatureState.Disabled,
            "enable pending" => FeatureState.EnablePending,
            "disable pending" => FeatureState.DisablePending,
            null when exitCode != 0 => FeatureState.NotPresent,
            _ => FeatureState.Unknown
        };
    });

    public async Task<IDictionary<string, FeatureState>> GetFeatureStatesAsync(IEnumerable<string> featureNames)
    {
        var states = new Dictionary<string, FeatureState>(StringComparer.OrdinalIgnoreCase);
        // Each query is awaited before the next one starts, so dism runs never overlap. A name
        // repeated in any letter case overwrites its earlier entry.
        foreach (var name in featureNames)
            states[name] = await GetFeatureStateAsync(name).ConfigureAwait(false);
        return states;
    }

    public Task<bool> EnableFeatureAsync(string featureName) => Task.Run(() =>
    {
        var started = ElevationHelper.StartProcess(DismPath, $"/English /Online /Enable-Feature /FeatureName:{featureName} /All /NoRestart", false,
            DismTimeoutMs, out var exitCode, out _, out _);
        Logger.Info("[FEATURE] Enable {0}: started={1}, exit code {2}", featureName, started, exitCode);
        // 3010 is the exit code for success that needs a restart, which /NoRestart postpones, so
        // it also counts as enabled.
        return started && (exitCode == 0 || exitCode == 3010);
    });

    public bool IsIisInstalledByRegistry()
    {
        // Only whether the key exists matters; none of its values are read.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
        return key != null;
    }
}
