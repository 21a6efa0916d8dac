/*
 * Checks whether the registry holds a BasisPfad entry for the product line that matches the
 * expected installation directory, and lets the user pick a folder to look up. CheckAsync runs on
 * a worker thread, and new installs pass at once. Otherwise the expected root comes from a manual
 * selection on the install path provider, or else from the constructor directory. That root is
 * compared case-insensitively with each registry entry, after TrimTrailingSeparators normalizes
 * both sides, and with no root at all the check falls back to the registry service's single
 * lookup. TryFixAsync opens a folder dialog, matches the chosen folder the same way and, on a
 * match, passes the registry's path to the provider through TrySetInitialPath.
 */
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;
using ReadinessCheck.Resources;
using ReadinessCheck.Services.Interface;
using System.Windows.Forms;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ReadinessCheck.Checkers
{
    public class RegistryEntryChecker : IRequirementChecker,
            IReliesOnInstallPath,
        IAdminFixRequirement
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stored already normalized, as a full path with no trailing separator; it is empty when
        /// the constructor got null or whitespace, which CheckAsync treats as having no CLI path.
        /// </summary>
        private readonly string _expectedInstallationDir;

        // external services are used, otherwise the requirement checker cannot be tested directly
        private readonly IPrinoZoRegistryService _registry;
        /// <summary>
        /// Optional: when null, CheckAsync skips the manual-selection lookup and TryFixAsync
        /// neither preselects a folder nor publishes the chosen path.
        /// </summary>
        private readonly IInstallPathProvider _installPathProvider;
        private readonly ProductLine _productLine;
        /// <summary>
        /// Null means the mode is unknown, which is handled like an update, so the registry check
        /// runs.
        /// </summary>
        private readonly InstallationMode? _installationMode;

        public string Name => Strings.RegistryEntry;
        public string Description => Strings.RegistryEntryChecksIfRegistryHKLMDorvelioPrinoZo;

        public bool CanFix => false; // does not offer a direct fix. Only the navigation to the explorer.
        public string FixInformationMessage => string.Empty;
        public bool RequiresElevationForFix => false;

        private bool IsNewInstall =>
         _installationMode.HasValue && _installationMode.Value == InstallationMode.Neu;

        /// <summary>
        /// Only registry is required. Path.GetFullPath inside TrimTrailingSeparators may throw for
        /// a malformed expectedInstallationDir, so such input fails here rather than during the
        /// check.
        /// </summary>
        public RegistryEntryChecker(
            IPrinoZoRegistryService registry,
            ProductLine productLine,
            InstallationMode? installMode,
            string expectedInstallationDir,
            IInstallPathProvider? installPathProvider = null)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _productLine = productLine;
            _installationMode = installMode;
            _expectedInstallationDir = TrimTrailingSeparators(expectedInstallationDir);
            _installPathProvider = installPathProvider;
        }

        public Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken)
        {
            // The token is also passed to Task.Run, so a token cancelled before the work starts
            // gives a cancelled task. ThrowIfCancellationRequested covers cancellation between
            // scheduling and start.
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (IsNewInstall)
                {
                    Logger.Info("[CHECKER] RegistryEntryChecker skipped (New install).");
                    return new RequirementCheckModel
                    {
                        Passed = true,
                        Message = Strings.RegistryEntryNotRequiredForNewInstall,
                        Progress = 100
                    };
                }
                // Determine the expected root path
                string? expectedRoot = null;

                // A manual selection takes priority over the CLI directory: with CLI 'C:\App\' and
                // a manual 'D:\App', the expected root is D:\App.
                if (_installPathProvider != null && _installPathProvider.HasManualSelection)
                {
                    expectedRoot = TrimTrailingSeparators(_installPathProvider.CurrentPath);
                    Logger.Info("[CHECKER] RegistryEntryChecker expected path from provider (manual): '{0}'", expectedRoot);
                }
                else if (!string.IsNullOrWhiteSpace(_expectedInstallationDir))
                {
                    expectedRoot = _expectedInstallationDir;
                    Logger.Info("[CHECKER] RegistryEntryChecker expected path from CLI: '{0}'", expectedRoot);
                }

                if (!string.IsNullOrWhiteSpace(expectedRoot))
                {
                    // The first entry whose normalized BasisPfad equals the root, ignoring case,
                    // wins; registry 'c:\app\' matches expected 'C:\App'. FullRegistryPath is
                    // filled only on the matched item and is used for the message.
                    var all = _registry.GetAllBasisPfad(_productLine);
                    RegistryBasisPfad match = null;
                    foreach (var item in all)
                    {
                        if (string.Equals(TrimTrailingSeparators(item.BasisPfad), expectedRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            item.FullRegistryPath = _registry.BuildRegistryDisplayPath(item.SubKey, "BasisPfad");
                            match = item;
                            break;
                        }
                    }
                    if (match != null)
                    {
                        Logger.Info("[CHECKER] RegistryEntryChecker registry match found for '{0}'", expectedRoot);
                        return new RequirementCheckModel
                        {
                            Passed = true,
                            Progress = 100,
                            Message = string.Format(CultureInfo.CurrentUICulture, Strings.RegistryEntryFoundBasisPfad, match.BasisPfad, match.FullRegistryPath)
                        };
                    }
                    else
                    {
                        Logger.Error("[CHECKER] RegistryEntryChecker registry match NOT found for '{0}'", expectedRoot);
                        // Passed stays true even without a match, so a missing entry never blocks
                        // the run; only the lower Progress and the message flag it.
                        return new RequirementCheckModel
                        {
                            Passed = true,
                            Progress = 75, // half checked - still warning
                            Message = string.Format(CultureInfo.CurrentUICulture, Strings.RegistryEntryNotFoundUpdateIsNotPossibleForPath, expectedRoot)
                        };
                    }
                }
                else if (_registry.TryGetBasisPfad(_productLine, out var fallbackPath, out var usedSubKey)
                         && !string.IsNullOrWhiteSpace(fallbackPath))
                {
                    Logger.Info("[CHECKER] RegistryEntryChecker registry entry found '{0}'", fallbackPath);
                    // fallback only (if nothing else can be used)
                    return new RequirementCheckModel
                    {
                        Passed = true,
                        Progress = 100,
                        Message = string.Format(CultureInfo.CurrentUICulture,
                            Strings.RegistryEntryFoundBasisPfad, fallbackPath, usedSubKey)
                    };
                }

                // Also reached when the fallback lookup returns true but gives a blank path.
                Logger.Error("[CHECKER] RegistryEntryChecker registry entry NOT found");
                return new RequirementCheckModel
                {
                    Passed = true,
                    Progress = 75, // half checked - still warning
                    Message = Strings.RegistryEntryNotFoundUpdateIsNotPossible
                };
            }, cancellationToken);
        }

        /// <summary>
        /// Runs synchronously on the calling thread and wraps every result in a completed task.
        /// FolderBrowserDialog is a WinForms dialog, so the caller must be on an STA UI thread.
        /// </summary>
        public Task<FixResultModel> TryFixAsync()
        {
            try
            {
                using var dialog = new FolderBrowserDialog
                {
                    Description = Strings.InstallationDirectoryPleaseSelectFolder,
                    ShowNewFolderButton = false
                };

                // if possible start there
                dialog.SelectedPath = Directory.Exists(_installPathProvider?.CurrentPath)
                    ? _installPathProvider!.CurrentPath
                    : string.Empty;

                if (dialog.ShowDialog() != DialogResult.OK ||
                    string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return Task.FromResult(FixResultModel.Fail(Strings.InstallationDirectoryUserCanceled));
                }

                // Normalized in the same way as the registry values, so 'C:\App\' and 'C:\App'
                // compare equal.
                var chosen = TrimTrailingSeparators(dialog.SelectedPath);
                if (!string.IsNullOrWhiteSpace(chosen))
                {
                    var all = _registry.GetAllBasisPfad(_productLine);
                    // Unlike in CheckAsync, the matched item is not changed here; the display path
                    // is built directly into the message.
                    RegistryBasisPfad match = null;
                    foreach (var item in all)
                    {
                        if (string.Equals(TrimTrailingSeparators(item.BasisPfad), chosen, StringComparison.OrdinalIgnoreCase))
                        {
                            match = item;
                            break;
                        }
                    }
                    if (match != null)
                    {
                        // The registry's spelling of the path is published, not the dialog's. The
                        // return value of TrySetInitialPath is ignored, so the fix reports success
                        // whether or not the provider accepted the path.
                        var normalized = TrimTrailingSeparators(match.BasisPfad);
                        // Neuen Pfad an den ObservableService übergeben
                        _installPathProvider?.TrySetInitialPath(normalized, true);
                        Logger.Info("[CHECKER] RegistryEntryChecker registry match found for '{0}'", chosen);
                        return Task.FromResult(FixResultModel.Ok(
                          string.Format(CultureInfo.CurrentUICulture, Strings.RegistryEntryFoundBasisPfad, match.BasisPfad, _registry.BuildRegistryDisplayPath(match.SubKey, "BasisPfad"))));
                    }
                    else
                    {
                        Logger.Error("[CHECKER] RegistryEntryChecker registry match NOT found for '{0}'", chosen);
                        return Task.FromResult(FixResultModel.Fail(string.Format(CultureInfo.CurrentUICulture, Strings.RegistryEntryNotFoundUpdateIsNotPossibleForPath, chosen)));
                    }
                }
                else
                {
                    Logger.Error("[CHECKER] RegistryEntryChecker {0}", Strings.RegistryEntryNotFoundUpdateIsNotPossible);
                    return Task.FromResult(FixResultModel.Fail(Strings.RegistryEntryNotFoundUpdateIsNotPossible));
                }
            }
            catch (Exception e)
            {
                Logger.Error(@"[CHECKER] RegistryEntryChecker exception  when trying to fix: " + e.Message);
                return Task.FromResult(FixResultModel.Fail(Strings.MainFormCouldNotApplyFix, details: e.ToString()));
            }
        }

        /// <summary>
        /// Returns empty for null or whitespace. Otherwise it resolves an absolute path and strips
        /// trailing separators, so 'C:\App\' becomes 'C:\App' and the drive root 'C:\' becomes
        /// 'C:'. Relative input resolves against the current directory.
        /// </summary>
        private static string TrimTrailingSeparators(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
