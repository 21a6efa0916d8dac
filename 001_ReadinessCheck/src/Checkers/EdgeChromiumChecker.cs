/*
 * Detects whether the Edge browser executable exists at one of two fixed install paths and, as an
 * elevated fix, installs the newest Stable enterprise MSI for the current OS architecture. The
 * check and the fix share the same path list. The fix runs in this order: return early if Edge is
 * present, require elevation, query the update feed for an MSI link, download it to a temp folder,
 * run msiexec silently, then look for the executable again. Each failure after the elevation check
 * returns a fallback result that carries diagnostics and the manual download page. The downloaded
 * file is deleted in every case.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Helper;
using ReadinessCheck.Models;
using ReadinessCheck.Resources;

namespace ReadinessCheck.Checkers
{
    /// <summary>
    /// Implements both the read-only check and the admin-only fix, so a caller can run CheckAsync
    /// freely but should expect TryFixAsync to need an elevated process.
    /// </summary>
    public class EdgeChromiumChecker : IRequirementChecker, IAdminFixRequirement
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds one MSI candidate found while scanning the update feed. Version may be null when
        /// the release entry lacks ProductVersion.
        /// </summary>
        private sealed class EdgeDownloadInfo
        {
            public string Version { get; set; }
            public string Architecture { get; set; }
            public string Url { get; set; }
        }

        /// <summary>
        /// Shown to the user in every fallback result as the manual install route.
        /// </summary>
        private const string EdgeDownloadPageUrl = "https://www.microsoft.com/edge/business/download";
        /// <summary>
        /// Feed that GetLatestEdgeDownloadAsync expects to return a JSON array of products, each
        /// with Releases and Artifacts.
        /// </summary>
        private const string EdgeUpdateApiUrl = "https://edgeupdates.microsoft.com/api/products?view=enterprise";

        /// <summary>
        /// Searched in order with FirstOrDefault, so the x86 Program Files location wins when both
        /// exist. The check, the early exit and the post-install verification all depend on this
        /// list.
        /// </summary>
        private readonly string[] PossibleEdgePaths = new[]
        {
            @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
        };

        public string Name => Strings.EdgeMicrosoftChromium;

        public string Description => Strings.EdgeChecksIfMicrosoftEdgeIsInstalled;

        public bool CanFix => true;

        public string FixInformationMessage => Strings.EdgeAutomaticInstallationInformation;

        public bool RequiresElevationForFix => true;

        /// <summary>
        /// Runs the file lookup on a pool thread. Cancellation is checked only before the lookup,
        /// so a token cancelled before the task starts yields a cancelled task rather than a
        /// result.
        /// </summary>
        public async Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // FirstOrDefault gives null when neither path exists, which is what makes hasEdge
                // false.
                var foundPath = PossibleEdgePaths.FirstOrDefault(File.Exists);
                var hasEdge = foundPath != null;

                Logger.Info($"[CHECKER] EdgeChromiumChecker found path: '{foundPath}'. (Installed={hasEdge})");

                // Progress is all-or-nothing: 100 when found, 0 otherwise.
                return new RequirementCheckModel
                {
                    Passed = hasEdge,
                    Message = hasEdge
                        ? string.Format(CultureInfo.CurrentUICulture, Strings.EdgeChromiumFoundAt, foundPath)
                        : Strings.EdgeMicrosoftEdgeIsNotInstalled,
                    Progress = hasEdge ? 100 : 0
                };
            }, cancellationToken);
        }

        /// <summary>
        /// Never throws for ordinary failures. Exceptions from the network, JSON parsing, URL
        /// validation or file I/O are caught and turned into a fallback result.
        /// </summary>
        public async Task<FixResultModel> TryFixAsync()
        {
            // Declared outside the try so the finally block can delete whatever was downloaded. It
            // stays null if the failure comes before the download, and TryDeleteInstaller then
            // does nothing.
            string installerPath = null;
            try
            {
                Logger.Info("[FIXER] Starting Microsoft Edge fix.");

                var existingEdgePath = PossibleEdgePaths.FirstOrDefault(File.Exists);
                // An existing install counts as success, so the fix is idempotent and nothing is
                // downloaded.
                if (!string.IsNullOrWhiteSpace(existingEdgePath))
                {
                    Logger.Info($"[FIXER] Microsoft Edge is already installed at '{existingEdgePath}'.");
                    return FixResultModel.Ok(string.Format(
                        CultureInfo.CurrentUICulture,
                        Strings.EdgeChromiumFoundAt,
                        existingEdgePath));
                }

                // Checked before any network traffic, so a non-elevated process fails fast without
                // downloading the installer.
                if (!ElevationHelper.IsProcessElevated())
                {
                    Logger.Warn("[FIXER] Administrator privileges are required to install Microsoft Edge.");
                    return FixResultModel.Fail(Strings.MainFormAdministratorPrivilegeIsRequiredToApplyThisFix);
                }

                var downloadInfo = await GetLatestEdgeDownloadAsync();
                Logger.Info(
                    $"[FIXER] Latest Microsoft Edge package found. " +
                    $"Version: '{downloadInfo.Version}', " +
                    $"Architecture: '{downloadInfo.Architecture}', " +
                    $"URL: '{downloadInfo.Url}'.");

                installerPath = await DownloadEdgeInstallerAsync(downloadInfo);

                // msiexec install with /qn for no UI and /norestart so the machine is not
                // rebooted. The path is quoted because the temp folder may contain spaces.
                var arguments = $"/i \"{installerPath}\" /qn /norestart";
                Logger.Info(
                    $"[FIXER] Starting Microsoft Edge installation. " +
                    $"Installer: '{installerPath}'. " +
                    $"Arguments: '{arguments}'.");

                // The final true argument and the out exitCode mean the call waits for msiexec. A
                // false return is treated as "could not be started", and whatever exitCode holds
                // is still written into the diagnostics.
                if (!ElevationHelper.TryRunElevated("msiexec.exe", arguments, true, out var exitCode))
                {
                    var diagnosticDetails = string.Format(
                        CultureInfo.CurrentUICulture,
                        Strings.EdgeChromiumInstallerDetails,
                        installerPath,
                        downloadInfo.Version,
                        arguments,
                        exitCode);

                    Logger.Error("[FIXER] Microsoft Edge installer could not be started." + Environment.NewLine + diagnosticDetails);
                    return CreateFallbackResult(diagnosticDetails);
                }

                Logger.Info(
                    $"[FIXER] Microsoft Edge installer completed. " +
                    $"Exit code: '{exitCode}'.");

                // Besides 0, the Windows Installer codes 1641 and 3010 mean success where a
                // restart was started or is still required. Any other code is treated as a failed
                // install.
                var installerSucceeded =
                    exitCode == 0 ||
                    exitCode == 1641 ||
                    exitCode == 3010;

                if (!installerSucceeded)
                {
                    var diagnosticDetails = string.Format(
                        CultureInfo.CurrentUICulture,
                        Strings.EdgeChromiumInstallationDetails,
                        installerPath,
                        downloadInfo.Version,
                        exitCode);

                    Logger.Error(
                        $"[FIXER] Microsoft Edge installation failed. " +
                        $"Exit code: '{exitCode}'.");

                    return CreateFallbackResult(diagnosticDetails);
                }

                // The exit code alone is not trusted. The executable must actually appear at one
                // of the known paths before success is reported.
                var installedEdgePath = PossibleEdgePaths.FirstOrDefault(File.Exists);
                if (string.IsNullOrWhiteSpace(installedEdgePath))
                {
                    var diagnosticDetails = string.Format(
                        CultureInfo.CurrentUICulture,
                        Strings.EdgeChromiumInstallationVerificationDetails,
                        downloadInfo.Version,
                        exitCode);

                    Logger.Error("[FIXER] Microsoft Edge installer completed, but msedge.exe could not be found.");

                    return CreateFallbackResult(diagnosticDetails);
                }

                Logger.Info($"[FIXER] Microsoft Edge installation successfully verified at '{installedEdgePath}'.");

                return FixResultModel.Ok(string.Format(
                    CultureInfo.CurrentUICulture,
                    Strings.EdgeChromiumFoundAt,
                    installedEdgePath));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[FIXER] Microsoft Edge automatic installation failed.");
                // ex.ToString() includes the stack trace, so the user-facing details carry full
                // diagnostics.
                return CreateFallbackResult(ex.ToString());
            }
            finally
            {
                // Runs after every return path above, including the early exit, where
                // installerPath is still null.
                TryDeleteInstaller(installerPath);
            }
        }

        /// <summary>
        /// Picks the highest-versioned Stable, Windows MSI artifact that matches the OS
        /// architecture. It throws when none is found, and also when any matching artifact has a
        /// URL outside the allowed host. Either exception ends in TryFixAsync's fallback.
        /// </summary>
        private static async Task<EdgeDownloadInfo> GetLatestEdgeDownloadAsync()
        {
            var architecture = GetCurrentArchitecture();
            Logger.Info($"[FIXER] Searching latest Microsoft Edge Stable MSI for Windows {architecture}.");

            using (var httpClient = new HttpClient())
            {
                // A short timeout suffices here because only the JSON catalogue is fetched. The
                // installer download sets its own longer limit.
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                // Some endpoints reject requests without a User-Agent, so one is always sent.
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("ReadinessCheck/1.0");

                var jsonResponse = await httpClient.GetStringAsync(EdgeUpdateApiUrl);

                // JsonDocument is disposable and is released when the method leaves this scope,
                // after all string values have been copied out.
                using var document = JsonDocument.Parse(jsonResponse);

                EdgeDownloadInfo latestDownload = null;

                // EnumerateArray throws if the root is not an array. That
                // InvalidOperationException then reaches TryFixAsync's catch like any other
                // failure.
                foreach (var product in document.RootElement.EnumerateArray())
                {
                    // Product names are compared without regard to case, so "stable" and "Stable"
                    // both match. Other channels are skipped.
                    if (!product.TryGetProperty("Product", out var productElement) ||
                        !string.Equals(productElement.GetString(), "Stable", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!product.TryGetProperty("Releases", out var releases))
                    {
                        continue;
                    }

                    foreach (var release in releases.EnumerateArray())
                    {
                        // Releases for other operating systems share the same list, so platform is
                        // filtered before architecture.
                        if (!release.TryGetProperty("Platform", out var platformElement) ||
                            !string.Equals(platformElement.GetString(), "Windows", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Compared with the lower-case string from GetCurrentArchitecture. For
                        // example, "X64" in the feed still matches "x64".
                        if (!release.TryGetProperty("Architecture", out var architectureElement) ||
                            !string.Equals(architectureElement.GetString(), architecture, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // A missing ProductVersion is allowed. The candidate is kept with a null
                        // version and can be replaced by any later parseable one.
                        var version = release.TryGetProperty("ProductVersion", out var versionElement)
                            ? versionElement.GetString()
                            : null;

                        if (!release.TryGetProperty("Artifacts", out var artifacts))
                        {
                            continue;
                        }

                        foreach (var artifact in artifacts.EnumerateArray())
                        {
                            // Only the MSI artifact is used, because msiexec is what runs it.
                            if (!artifact.TryGetProperty("ArtifactName", out var artifactNameElement) ||
                                !string.Equals(artifactNameElement.GetString(), "msi", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var url = artifact.TryGetProperty("Location", out var locationElement)
                                ? locationElement.GetString()
                                : null;

                            // Empty or relative locations are skipped quietly. Only absolute URLs
                            // go on to the stricter host check.
                            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                            {
                                continue;
                            }

                            // Unlike the skips above, a disallowed scheme or host throws and
                            // aborts the whole search, not just this artifact.
                            ValidateEdgeDownloadUrl(uri);

                            var candidate = new EdgeDownloadInfo
                            {
                                Version = version,
                                Architecture = architecture,
                                Url = url
                            };

                            if (latestDownload == null ||
                                IsNewerVersion(candidate.Version, latestDownload.Version))
                            {
                                latestDownload = candidate;
                            }
                        }
                    }
                }

                if (latestDownload == null)
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.CurrentUICulture,
                        Strings.EdgeChromiumStableInstallerNotFound,
                        architecture));
                }

                return latestDownload;
            }
        }

        /// <summary>
        /// Re-validates the URL even though the feed scan already did, so the method refuses
        /// non-HTTPS or foreign hosts however it is called. It returns the full path of the written
        /// MSI.
        /// </summary>
        private static async Task<string> DownloadEdgeInstallerAsync(EdgeDownloadInfo downloadInfo)
        {
            if (downloadInfo == null)
            {
                throw new ArgumentNullException(nameof(downloadInfo));
            }

            if (!Uri.TryCreate(downloadInfo.Url, UriKind.Absolute, out var downloadUri))
            {
                throw new InvalidOperationException(Strings.EdgeChromiumDownloadUrlIsInvalid);
            }

            ValidateEdgeDownloadUrl(downloadUri);

            // A fixed folder and file name mean each run overwrites the previous download.
            // FileMode.Create truncates any leftover file.
            var tempDirectory = Path.Combine(Path.GetTempPath(), "ReadinessCheck", "MicrosoftEdge");
            Directory.CreateDirectory(tempDirectory);

            var installerPath = Path.Combine(tempDirectory, "MicrosoftEdgeEnterprise.msi");

            Logger.Info(
                $"[FIXER] Downloading Microsoft Edge " +
                $"'{downloadInfo.Version}' to " +
                $"'{installerPath}'.");

            using (var httpClient = new HttpClient())
            {
                // The longer timeout covers the whole transfer of the MSI, which is much larger
                // than the JSON feed.
                httpClient.Timeout = TimeSpan.FromMinutes(5);
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("ReadinessCheck/1.0");

                // ResponseHeadersRead lets the status be checked and the body be streamed to disk
                // without buffering the whole installer in memory.
                using (var response = await httpClient.GetAsync(
                    downloadUri,
                    HttpCompletionOption.ResponseHeadersRead))
                {
                    // Throws HttpRequestException on a non-success status, which ends in the
                    // fallback result.
                    response.EnsureSuccessStatusCode();

                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var destination = new FileStream(
                        installerPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        await source.CopyToAsync(destination);

                        // Checked while the destination stream is still open. A zero-length
                        // result, for example from an empty response body, is rejected before
                        // msiexec is attempted.
                        var installerInfo = new FileInfo(installerPath);
                        if (!installerInfo.Exists || installerInfo.Length == 0)
                        {
                            throw new InvalidOperationException(Strings.EdgeChromiumDownloadedInstallerIsEmpty);
                        }

                        Logger.Info(
                            $"[FIXER] Microsoft Edge installer downloaded " +
                            $"successfully. Size: '{installerInfo.Length}' bytes.");

                        return installerPath;
                    }
                }
            }
        }

        /// <summary>
        /// Both rules throw rather than return false, so callers need no result check. A null uri
        /// is reported as a scheme failure.
        /// </summary>
        private static void ValidateEdgeDownloadUrl(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(Strings.EdgeChromiumDownloadUrlMustUseHttps);
            }

            if (!IsAllowedMicrosoftDownloadHost(uri.Host))
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentUICulture,
                    Strings.EdgeChromiumUnexpectedDownloadHost,
                    uri.Host));
            }
        }

        /// <summary>
        /// Accepts the exact host or any subdomain of it. The leading dot in the suffix check
        /// rejects names such as "xdl.delivery.mp.microsoft.com", which only share the trailing
        /// letters.
        /// </summary>
        private static bool IsAllowedMicrosoftDownloadHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            return host.Equals("dl.delivery.mp.microsoft.com", StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(".dl.delivery.mp.microsoft.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the OS architecture, not the process architecture, so a 32-bit process on 64-bit
        /// Windows still asks for the x64 MSI. Any other value, such as 32-bit Arm, throws
        /// PlatformNotSupportedException.
        /// </summary>
        private static string GetCurrentArchitecture()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X64:
                    return "x64";
                case Architecture.X86:
                    return "x86";
                case Architecture.Arm64:
                    return "arm64";
                default:
                    throw new PlatformNotSupportedException(string.Format(
                        CultureInfo.CurrentUICulture,
                        Strings.EdgeChromiumUnsupportedWindowsArchitecture,
                        RuntimeInformation.OSArchitecture));
            }
        }

        /// <summary>
        /// An unparseable candidate never wins. An unparseable current value always loses to a
        /// parseable candidate. For example, candidate "121.0.1" against current null gives true,
        /// while null against "121.0.1" gives false.
        /// </summary>
        private static bool IsNewerVersion(string candidate, string current)
        {
            if (!Version.TryParse(candidate, out var candidateVersion))
            {
                return false;
            }

            if (!Version.TryParse(current, out var currentVersion))
            {
                return true;
            }

            return candidateVersion.CompareTo(currentVersion) > 0;
        }

        /// <summary>
        /// Every failure path shares this shape: a generic message, the specific details, and the
        /// manual download page.
        /// </summary>
        private static FixResultModel CreateFallbackResult(string details) =>
            FixResultModel.Fail(
                Strings.EdgeChromiumAutomaticInstallationFailed,
                details,
                EdgeDownloadPageUrl);

        /// <summary>
        /// Best effort only. A blank path or an already missing file is a no-op, and delete errors
        /// are logged as warnings so they never mask the fix result.
        /// </summary>
        private static void TryDeleteInstaller(string installerPath)
        {
            if (string.IsNullOrWhiteSpace(installerPath))
            {
                return;
            }

            try
            {
                if (!File.Exists(installerPath))
                {
                    return;
                }

                File.Delete(installerPath);
                Logger.Info($"[FIXER] Temporary Microsoft Edge installer deleted: '{installerPath}'.");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"[FIXER] Could not delete temporary Microsoft Edge installer '{installerPath}'.");
            }
        }
    }
}
