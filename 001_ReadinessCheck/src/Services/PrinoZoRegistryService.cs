/*
 * Looks up the BasisPfad string value under fixed HKEY_LOCAL_MACHINE keys, choosing the key list
 * by ProductLine, and formats registry paths for display. TryGetBasisPfad stops at the first
 * non-blank hit and tries the 64-bit view before the 32-bit one. GetAllBasisPfad gathers every hit
 * from both views. Both hand the work to per-view scanners, which log each step through NLog and
 * swallow registry exceptions, so callers get a false result or a shorter list rather than an
 * error.
 */
using System.IO;
using Microsoft.Win32;
using NLog;
using ReadinessCheck.Models;
using ReadinessCheck.Services.Interface;

namespace ReadinessCheck.Services
{
    public class PrinoZoRegistryService : IPrinoZoRegistryService
    {
        private static readonly NLog.Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Entries are tried in array order, so within one view a value under an earlier key wins
        /// over a later one.
        /// </summary>
        private static readonly string[] MccKeys = new[]
        {
            @"SOFTWARE\Omikron\PrinoZo 4",
            @"SOFTWARE\WOW6432Node\Omikron\PrinoZo 4",
            @"SOFTWARE\Omikron\PrinoZo 5",
            @"SOFTWARE\WOW6432Node\Omikron\PrinoZo 5"
        };

        private static readonly string[] MctKeys = new[]
        {
            @"SOFTWARE\Omikron\PrinoZo Transfer 5",
            @"SOFTWARE\WOW6432Node\Omikron\PrinoZo Transfer 5"
        };

        private const string BasisPfadValueName = "BasisPfad";

        /// Builds the canonical display/Regedit path for a registry value found in
        /// the 64-bit hive (i.e. as Regedit would show it).
        /// Input:  subKey = @"SOFTWARE\WOW6432Node\Omikron\PrinoZo Transfer 5", valueName = "BasisPfad"
        /// Output: "Computer/HKEY_LOCAL_MACHINE/SOFTWARE/Omikron/PrinoZo Transfer 5/BasisPfad"
        private const string RegistryDisplayRoot = @"Computer\HKEY_LOCAL_MACHINE";

        /// <summary>
        /// The WOW6432Node prefix is matched case-insensitively and only with its trailing
        /// backslash, so a sub-key of exactly SOFTWARE\WOW6432Node is left unchanged. Example:
        /// sub-key \SOFTWARE\WOW6432Node\A\ with value V trims to SOFTWARE\WOW6432Node\A, becomes
        /// SOFTWARE\A, and ends as Computer/HKEY_LOCAL_MACHINE/SOFTWARE/A/V on Windows.
        /// </summary>
        public string BuildRegistryDisplayPath(string subKey, string valueName)
        {
            // Strip any leading/trailing backslashes from the sub-key.
            var normalized = subKey.Trim('\\');

            // Drop the WOW6432Node segment so the path matches what Regedit displays
            // (Regedit shows the 64-bit hive; WOW6432Node is a compatibility redirect).
            const string wow64Prefix = @"SOFTWARE\WOW6432Node\";
            if (normalized.StartsWith(wow64Prefix, StringComparison.OrdinalIgnoreCase))
                normalized = @"SOFTWARE\" + normalized[wow64Prefix.Length..];

            // Assemble: Computer\HKEY_LOCAL_MACHINE\<sub-key>\<value>
            return NormalizeRegistryPath($@"{RegistryDisplayRoot}\{normalized}\{valueName}");
        }

        private static string NormalizeRegistryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;

            // On Windows this turns every backslash into a forward slash. Where both separator
            // characters are '/', the path comes back unchanged.
            return path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public bool TryGetBasisPfad(ProductLine productLine, out string? basisPfad, out string? usedSubKey)
        {
            basisPfad = null;
            usedSubKey = null;
            // Any ProductLine other than Mct falls back to the MccKeys list.
            var keys = productLine == ProductLine.Mct ? MctKeys : MccKeys;

            // Try 64-bit registry view first
            if (TryGetFromRegistryView(RegistryView.Registry64, keys, out basisPfad, out usedSubKey))
                return true;

            // Fallback: try 32-bit registry view
            if (TryGetFromRegistryView(RegistryView.Registry32, keys, out basisPfad, out usedSubKey))
                return true;

            // Reached when neither view holds a non-blank string value. Both out parameters are
            // then null.
            return false;
        }

        public List<RegistryBasisPfad> GetAllBasisPfad(ProductLine productLine)
        {
            var results = new List<RegistryBasisPfad>();
            var keys = productLine == ProductLine.Mct ? MctKeys : MccKeys;

            CollectHits(RegistryView.Registry64, keys, results);
            // Both views are scanned without de-duplication, so the same sub-key can appear once
            // per view, with 64-bit hits listed first.
            CollectHits(RegistryView.Registry32, keys, results);

            _log.Info("[REG] GetAllBasisPfad({0}) -> {1} hit(s)", productLine, results.Count);
            return results;
        }

        private void CollectHits(RegistryView view, string[] subKeys, List<RegistryBasisPfad> hits)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                foreach (var subKey in subKeys)
                {
                    _log.Info("[REG] Scanning view={0} subKey='{1}'", view, subKey);

                    using var key = baseKey.OpenSubKey(subKey);
                    if (key == null)
                    {
                        _log.Info("[REG] Not found: view={0} subKey='{1}'", view, subKey);
                        continue;
                    }

                    var raw = key.GetValue(BasisPfadValueName);
                    _log.Info("[REG] Opened: view={0} subKey='{1}' BasisPfadType='{2}' Value='{3}'",
                        view, subKey, raw?.GetType().FullName ?? "null", raw ?? "(null)");

                    // Non-string values, such as DWORD or multi-string data, are skipped rather
                    // than reported, and so are blank strings.
                    if (raw is not string path || string.IsNullOrWhiteSpace(path))
                        continue;

                    hits.Add(new RegistryBasisPfad
                    {
                        View = view,
                        SubKey = subKey,
                        BasisPfad = path
                    });
                    _log.Info("[REG] HIT: view={0} subKey='{1}' BasisPfad='{2}'", view, subKey, path);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the scan of this view only. Hits already added stay in the
                // list, and GetAllBasisPfad goes on to the next view.
                _log.Error(ex, "[REG] Failed scanning registry. view={0}", view);
            }
        }

        private bool TryGetFromRegistryView(RegistryView view, string[] subKeys, out string? basisPfad, out string? usedSubKey)
        {
            basisPfad = null;
            usedSubKey = null;
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                foreach (var subKey in subKeys)
                {
                    _log.Info($"[REG] Trying view={view} subKey='{subKey}'");

                    using var key = baseKey.OpenSubKey(subKey);
                    if (key == null)
                    {
                        _log.Info($"[REG] Not found: view={view} subKey='{subKey}'");
                        continue;
                    }

                    var raw = key.GetValue(BasisPfadValueName);
                    _log.Info($"[REG] Opened: view={view} subKey='{subKey}' BasisPfadType='{raw?.GetType().FullName ?? "null"}' Value='{raw ?? "(null)"}'");

                    var value = key.GetValue(BasisPfadValueName) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        basisPfad = value;
                        // The reported key is prefixed with the view name, for example
                        // Registry64\SOFTWARE\WOW6432Node\..., so the caller can tell which view
                        // matched.
                        usedSubKey = $"{view}\\{subKey}";
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failing 64-bit view still lets
                // TryGetBasisPfad go on to the 32-bit view.
                _log.Error(ex, $"[REG] Failed reading registry. view={view}");
            }
            return false;
        }

        // Backwards-compat wrapper
        public bool TryGetBasisPfad(out string? basisPfad, out string? usedSubKey)
            => TryGetBasisPfad(ProductLine.Mcc, out basisPfad, out usedSubKey);
    }
}
