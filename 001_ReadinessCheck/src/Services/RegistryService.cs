/*
 * Reads the Windows registry read-only behind IRegistryService. Each call opens the base key for a
 * hive and view, opens the subkey without write access, and disposes both before returning. A
 * missing subkey gives null, false or an empty array instead of throwing.
 */
using ReadinessCheck.Services.Interface;
using Microsoft.Win32;

namespace ReadinessCheck.Services;

public class RegistryService : IRegistryService
{
    public object? GetValue(RegistryHive hive, RegistryView view, string subKey, string valueName)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.OpenSubKey(subKey, writable: false);
        return key?.GetValue(valueName);
    }

    public bool KeyExists(RegistryHive hive, RegistryView view, string subKey)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.OpenSubKey(subKey, writable: false);
        return key != null;
    }

    /// <summary>
    /// Tries the 64-bit view first; only a null result, from a missing key or a missing value,
    /// leads to the 32-bit view.
    /// </summary>
    public object? GetValueWithWowFallback(RegistryHive hive, string subKey, string valueName)
    {
        var value = GetValue(hive, RegistryView.Registry64, subKey, valueName);
        if (value != null) return value; // 64-bit hit
        return GetValue(hive, RegistryView.Registry32, subKey, valueName); // 32-bit (Wow6432Node) fallback
    }

    public IEnumerable<string> GetSubKeyNames(RegistryHive hive, RegistryView view, string subKey)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.OpenSubKey(subKey, writable: false);
        // GetSubKeyNames returns an array, so the names stay usable after the key is disposed.
        return key?.GetSubKeyNames() ?? Array.Empty<string>();
    }
}
