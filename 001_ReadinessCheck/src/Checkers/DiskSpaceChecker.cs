/*
 * Decides whether the drive that will hold the installation has enough free space. CheckAsync
 * picks a path through ResolvePreferredPath (the install path provider first, then the registry
 * for non-new installs), maps it to a drive root and reads that drive's free space through
 * DriveInfo. For an existing install, GetDirectorySizeSafe recursively sums the install folder and
 * the result is doubled; the requirement is the larger of that and a fixed 50 GiB floor, while a
 * new install uses the floor alone. The installation mode given to the constructor steers each of
 * these steps, and the outcome is reported as a localized message plus a progress value.
 * TryFixAsync only opens Windows storage tools.
 */
using NLog;
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;
using ReadinessCheck.Resources;
using ReadinessCheck.Services;
using ReadinessCheck.Services.Interface;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ReadinessCheck.Checkers
{
    public class DiskSpaceChecker : IRequirementChecker, IAdminFixRequirement, IReliesOnInstallPath
    {
        public string Name => Strings.DiskSpace;

        public string Description => Strings.DiskSpaceVerifiesFreeSpaceOnTheInstallationDrive;

        public bool CanFix => false;

        public string FixInformationMessage => string.Empty;

        public bool RequiresElevationForFix => false;

        // Constant: Always 50 GB
        private const long MinimumFreeBytes = 50L * 1024 * 1024 * 1024; // 50 GiB

        // Required headroom relative to the install directory size (200%)
        private const double ReserveFactor = 2.0;

        // Use GiB consistently (1024^3)
        private const double BytesPerGB = 1024d * 1024d * 1024d;

        /// <summary>
        /// Optional; consulted only for existing installs, and only when the provider yields no
        /// path.
        /// </summary>
        private readonly IPrinoZoRegistryService _registry;
        /// <summary>
        /// Optional source of the chosen path; when it returns a non-blank path, that path outranks
        /// the registry.
        /// </summary>
        private readonly IInstallPathProvider _installPathProvider;
        /// <summary>
        /// Null or any mode other than Neu makes the checker treat the target as an existing
        /// installation.
        /// </summary>
        private readonly InstallationMode? _installMode;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        
        /// <summary>
        /// All arguments are optional. With no provider and no registry, an existing-install check
        /// stops at once with directory-not-found, while a new-install check targets the system
        /// drive.
        /// </summary>
        public DiskSpaceChecker(IInstallPathProvider installPathProvider = null, IPrinoZoRegistryService? registry = null, InstallationMode? installMode = null)
        {
            _installPathProvider = installPathProvider;
            _registry = registry;
            _installMode = installMode;
        }

        public Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken)
        {
            // Read once before the worker starts, so the whole check sees one mode value.
            var isNewInstall = IsNewInstall;
            // Passing the token to Task.Run and throwing with the same token inside makes a
            // cancelled check end as a canceled task rather than as a failed result model.
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Determine the preferred path: for new installs do not use registry values.
                var preferredPath = ResolvePreferredPath(out var fromRegistry, out var manualSelected);

                // Only require an existing directory when NOT a new install
                if (!isNewInstall)
                {
                    // For existing installs, a blank or missing directory ends the check here with
                    // progress 10, before any drive is inspected.
                    if (string.IsNullOrWhiteSpace(preferredPath) || !Directory.Exists(preferredPath))
                    {
                        return new RequirementCheckModel
                        {
                            Passed = false,
                            Message = Strings.InstallationDirectoryNotFound,
                            Progress = 10
                        };
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

            // Resolve target drive:
            // - New install: use the drive of the provider's setup path
            // - Existing installation: prefer the installation directory drive; fallback to SystemDrive
            string driveRootPath;
            if (isNewInstall)
            {
                // For a new install the path may be null, for example when the provider has
                // nothing; ResolveDriveRoot then returns null and the system drive is used, such
                // as C:\ when SystemDrive is C:.
                driveRootPath = ResolveDriveRoot(preferredPath);
                if (string.IsNullOrWhiteSpace(driveRootPath))
                {
                    driveRootPath = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + "\\";
                }
                Logger.Info("[CHECKER] New install drive resolved from path: path='{0}', root='{1}'", preferredPath, driveRootPath);
            }
            else
            {
                // An existing install only gets here with a directory that exists, so the system
                // drive fallback is used only when GetPathRoot yields nothing.
                driveRootPath = ResolveDriveRoot(preferredPath) ?? ((Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + "\\");
            }

            DriveInfo drive;
            try
            {
                // Normalizes again so that DriveInfo gets a root ending in a backslash, e.g. "D:"
                // becomes "D:\"; an invalid drive name makes DriveInfo throw, and the catch turns
                // that into a not-accessible result.
                var rootForDrive = Path.GetPathRoot(driveRootPath);
                if (string.IsNullOrEmpty(rootForDrive)) rootForDrive = driveRootPath;
                rootForDrive = rootForDrive.EndsWith("\\") ? rootForDrive : rootForDrive + "\\";
                drive = new DriveInfo(rootForDrive);
                Logger.Info("[CHECKER] Selected drive for disk space analysis: name='{0}'", rootForDrive);
            }
            catch
            {
                return new RequirementCheckModel
                {
                    Passed = false,
                    Message = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DiskSpaceTargetDriveForInstallationIsNotAccessible, driveRootPath),
                    Progress = 0
                };
            }

            // A drive that exists but is not ready, such as an empty removable drive, can't report
            // free space, so the check stops with progress 0.
            if (!drive.IsReady)
            {
                return new RequirementCheckModel
                {
                    Passed = false,
                    Message = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DiskSpaceDriveIsNotReady, drive.Name),
                    Progress = 0
                };
            }

            // Estimate install directory size via helper with safe fallback
            long installDirSizeBytes = 0;
            // Computed separately from the earlier guard because new installs skip that guard; the
            // flag also chooses the path text below.
            var installPathExists = !string.IsNullOrWhiteSpace(preferredPath) && Directory.Exists(preferredPath);
            if (!isNewInstall && installPathExists)
            {
                try
                {
                    Logger.Info("[CHECKER] Trying to calculate size of path '{0}'", preferredPath);
                    // The size walk already swallows access errors itself, so this catch is a
                    // second net; on failure the size stays 0 and the requirement falls back to
                    // the 50 GiB floor.
                    installDirSizeBytes = GetDirectorySizeSafe(preferredPath);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[CHECKER] Failed to estimate install directory size for '{0}'. Falling back to minimum free space.", preferredPath);
                    installDirSizeBytes = 0;
                }
            }

            // Example: a 30 GiB install folder needs ceil(30 × 2) = 60 GiB; a 10 GiB folder needs
            // max(50, 20) = 50 GiB; a new install always needs 50 GiB.
            var requiredBytes = isNewInstall
                ? MinimumFreeBytes
                : Math.Max(MinimumFreeBytes, (long)Math.Ceiling(installDirSizeBytes * ReserveFactor));
            var availableBytes = drive.AvailableFreeSpace;

            // Converted to GiB and rounded to one decimal for display only; the comparisons below
            // use raw bytes.
            var availableGB = Math.Round(availableBytes / BytesPerGB, 1);
            var requiredGB = Math.Round(requiredBytes / BytesPerGB, 1);
            var installGB = Math.Round(installDirSizeBytes / BytesPerGB, 1);

            // Track headroom separately for potential original checks
            var requiredDoubleBytes = 2 * installDirSizeBytes;
            // For a new install the size is 0, so this headroom test always holds and only the 50
            // GiB floor can lead to the warning text.
            var passedHeadroom = availableBytes >= requiredDoubleBytes;
            var passed = availableBytes >= requiredBytes;

            // The value logged as passed is the headroom result, not the floor comparison.
            Logger.Info("[CHECKER] DiskSpace check: drive={0}, installSizeGB={1}, requiredGB={2}, availableGB={3}, passed={4}",
                drive.Name, installGB, requiredGB, availableGB, passedHeadroom);

            string pathInfo;
            if (IsNewInstall)
            {
                pathInfo = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DiskSpaceNewInstallationTargetingDrive, drive.Name);
            }
            else
            {
                pathInfo = installPathExists
                    ? string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DiskSpaceInstallFolder, preferredPath)
                    : Strings.DiskSpaceInstallFolderNotFoundUsingSystemDrive;
            }
            // Marks in the message that the path came from the registry rather than from the
            // provider.
            if (fromRegistry)
            {
                pathInfo += " (Registry BasisPfad)";
            }

            // Build final message
            string message;
            var progress = 0;
            // Branch order matters: missing double headroom is reported first, and headroom met
            // but below the floor gives the warning. Example: a 10 GiB folder with 30 GiB free
            // clears the 20 GiB headroom but misses the 50 GiB floor, so the warning branch with
            // progress 75 is taken.
            if (!passedHeadroom)
            {
                // Below original recommendation (2x); the 50 GB minimum is reported in the message.
                message = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DiskSpaceInsufficientDoubleInstall,
                    availableGB, drive.Name, requiredGB, installGB, pathInfo);
                progress = 75;
            }
            else if (!passed)
            {
                message = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DiskSpaceWarningBelowRequired,
                    availableGB, drive.Name, requiredGB, installGB, pathInfo);
                progress = 75;
            }
            else
            {
                message = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DiskSpaceOkGbFreeOnRequired, availableGB, drive.Name, requiredGB, installGB, pathInfo);
                progress = 100;
            }

            return new RequirementCheckModel
            {
                Passed = true,
                Message = message,
                Progress = progress
            };
            }, cancellationToken);
        }

        /// <summary>
        /// Tries the Storage Sense settings page first and, if starting it throws, the disk cleanup
        /// tool; an exception from that fallback reaches the outer catch through the await and
        /// becomes a failure result.
        /// </summary>
        public async Task<FixResultModel> TryFixAsync()
        {
            try
            {
                // Best-effort: open Storage settings if available; otherwise cleanmgr
                return await Task.Run(() =>
                {
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = "ms-settings:storagesense",
                            UseShellExecute = true
                        };
                        // The process handle is disposed at once; nothing waits for the tool to
                        // finish.
                        Process.Start(psi)?.Dispose();
                        return FixResultModel.Ok(Strings.DiskSpaceOpenedWindwosStorageSettings);
                    }
                    catch
                    {
                        Process.Start("cleanmgr.exe")?.Dispose();
                        return FixResultModel.Ok(Strings.DiskSpaceOpenedDiskCleanup);
                    }
                });
            }
            catch (Exception ex)
            {
                return FixResultModel.Fail(Strings.DiskSpaceCouldNotLaunchDiskCleanupTools, ex.ToString());
            }
        }

        /// <summary>
        /// Resolution order is the provider's current path, then (for existing installs only) the
        /// registry base path, else null. Exceptions from the provider or the registry are
        /// swallowed, so a failing source just falls through to the next one.
        /// </summary>
        private string ResolvePreferredPath(out bool fromRegistry, out bool manualSelected)
        {
            fromRegistry = false;
            manualSelected = false;
            Logger.Info("[PATH] DiskSpaceChecker provider instance hash={0} type={1}", _installPathProvider == null ? 0 : _installPathProvider.GetHashCode(), _installPathProvider == null ? "(null)" : _installPathProvider.GetType().FullName);
            // 1) Provider path has priority (new installation STEP 1/2, customized legacy path)
            if (_installPathProvider != null)
            {
                try
                {
                    var p = _installPathProvider.CurrentPath;
                    if (!string.IsNullOrWhiteSpace(p))
                    {
                        Logger.Info("[SERVICE] received currentPath '" + p + "'");
                        manualSelected = _installPathProvider.HasManualSelection;
						// A path that GetFullPath rejects is still returned unchanged, so callers
						// can receive a non-normalized value.
						try { return Path.GetFullPath(p); } catch { return p; }
                    }
                }
                catch { }
            }

            // 2) If this is a New Installation, do NOT use registry values
            if (IsNewInstall)
            {
                Logger.Info("[SERVICE] New installation: ignoring registry BasisPfad (if any).");
                // Returning null here makes a new install fall back to the system drive in
                // CheckAsync.
                return null; // decline registry-based path entirely for new installs
            }

            // 3) Registry (Legacy/No install mode only)
            if (_registry != null)
            {
                try
                {
                    // If the registry path can't be normalized, the exception is caught below and
                    // null is returned, the same as when there is no entry.
                    if (_registry.TryGetBasisPfad(out var p, out var _) && !string.IsNullOrWhiteSpace(p))
                    {
                        fromRegistry = true;
                        var norm = Path.GetFullPath(p);
                        Logger.Info("[SERVICE] basisPfad taken from registry '" + norm + "'");
                        return norm;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Returns the root with a trailing backslash, such as "D:\" for "D:\Apps\Site". It returns
        /// null for empty input, for a relative path with no root and for a path that GetPathRoot
        /// rejects.
        /// </summary>
        private static string ResolveDriveRoot(string anyPath)
        {
            if (string.IsNullOrEmpty(anyPath))
            {
                return null;
            }
            try
            {
                var full = Path.GetPathRoot(anyPath);
                if (string.IsNullOrEmpty(full))
                {
                    return null;
                }
                return full.EndsWith("\\") ? full : full + "\\";
            }
            catch
            {
                return null;
            }
        }

        // Safe, robust directory size estimate to avoid UnauthorizedAccessException at sub-folder level
        private static long GetDirectorySizeSafe(string path)
        {
            // Sums file lengths depth-first; every listing, file and subfolder has its own try, so
            // an unreadable item adds 0 while its siblings still count.
            long total = 0;
            try
            {
                string[] files;
                // A folder whose listing fails counts as empty instead of ending the whole sum.
                try { files = Directory.GetFiles(path); } catch { files = Array.Empty<string>(); }
                foreach (var f in files)
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        total += fi.Length;
                    }
                    catch { }
                }

                string[] subdirs;
                try { subdirs = Directory.GetDirectories(path); } catch { subdirs = Array.Empty<string>(); }
                foreach (var d in subdirs)
                {
                    // Recursion depth follows the folder nesting depth.
                    try { total += GetDirectorySizeSafe(d); } catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Only the Neu mode counts as a new install; null and every other value take the
        /// existing-install path.
        /// </summary>
        private bool IsNewInstall => _installMode == InstallationMode.Neu;
    }
}
