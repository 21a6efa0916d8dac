/*
 * Decides whether a supported ASP.NET Core Hosting Bundle is installed on Windows and, on request,
 * downloads and installs the latest release of the required major version. Both the check and the
 * fix read the installed version from the machine-wide uninstall registry entries and ask a small
 * remote version file for the latest release; only the check falls back to a built-in version when
 * that request fails. The fix then finds the installer in the release metadata JSON, restricts the
 * download host, matches the file's version, verifies its Authenticode signature and publisher,
 * runs it silently and re-reads the registry to confirm the result. The downloaded file is deleted
 * in the fix's finally block, whatever the outcome.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.Win32;

using NLog; 

using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Helper;
using ReadinessCheck.Models;

namespace ReadinessCheck.Checkers
{
    /// <summary>
    /// Implements both the read-only check and the elevated fix. There are no instance fields, and
    /// every helper except CreateResult is static, so the two entry points share only the constants
    /// below and can run on any instance.
    /// </summary>
    public class DotNetHostingBundleChecker : IRequirementChecker, IAdminFixRequirement
    {
        #region fields, variables and properties

        /// <summary>
        /// Registry value names read from each uninstall subkey. DisplayVersion is preferred, and
        /// the version number in DisplayName is used only when DisplayVersion is missing or does
        /// not parse.
        /// </summary>
        private const string DisplayNameKey = "DisplayName";
        private const string DisplayVersionKey = "DisplayVersion";
        /// <summary>
        /// An uninstall entry counts as a Hosting Bundle only if its DisplayName starts with this
        /// prefix and also contains HostingSuffix anywhere, both compared case-insensitively.
        /// </summary>
        private const string HostingBundlePrefix = "Microsoft ASP.NET Core";
        private const string HostingSuffix = "Hosting";
        /// <summary>
        /// Used in several ways: the check fails below this major, the fix stops with success above
        /// it, a remote latest version is accepted only with exactly this major, and every URL
        /// below is built from it.
        /// </summary>
        private const int MinimumMajorVersion = 10;
        /// <summary>
        /// Used only by CheckAsync when neither version URL yields a usable version. The fix never
        /// falls back to it and fails instead, because it must download a release that actually
        /// exists.
        /// </summary>
        private const string FallbackLatestVersion = "10.0.12";

        /// <summary>
        /// Both the native and the 32-bit registry view of the uninstall list are scanned, and the
        /// highest version found across both is reported.
        /// </summary>
        private static readonly string[] RegistryPaths =
        [
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        ];

        /// <summary>
        /// Primary source of the latest release text. TryGetLatestHostingVersion tries it first and
        /// moves to the fallback URL on an error or on an unusable answer.
        /// </summary>
        private static readonly string LatestVersionApiUrl =
            $"https://dotnetcli.azureedge.net/dotnet/Runtime/{MinimumMajorVersion}.0/latest.version";

        private static readonly string LatestVersionApiFallbackUrl =
            $"https://dotnetcli.blob.core.windows.net/dotnet/Runtime/{MinimumMajorVersion}.0/latest.version";

        /// <summary>
        /// Manual download page, returned with most fix failures so the user can install by hand.
        /// </summary>
        private static readonly string HostingBundleDownloadUrl =
            $"https://dotnet.microsoft.com/en-us/download/dotnet/{MinimumMajorVersion}.0";

        /// <summary>
        /// JSON list of releases for the required major version, searched by
        /// DownloadHostingBundleAsync for the installer that matches the expected version.
        /// </summary>
        private static readonly string ReleaseMetadataUrl =
            $"https://dotnetcli.blob.core.windows.net/dotnet/release-metadata/{MinimumMajorVersion}.0/releases.json";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public string Name => Resources.Strings.DotNetHostingBundle;
        public string Description => Resources.Strings.DotNetHostingBundleChecksIfASupportedVersionOfTheHostingBundleIsInstalled;
        public bool CanFix => true;
        public string FixInformationMessage => Resources.Strings.DotNetHostingBundleAutomaticInstallationInformation;
        /// <summary>
        /// Declares that elevation is needed. TryFixAsync still checks elevation itself and returns
        /// a failure instead of prompting when the process is not elevated.
        /// </summary>
        public bool RequiresElevationForFix => true;

        #endregion

        #region IRequirementChecker

        /// <summary>
        /// Runs on the thread pool because the version request blocks and the registry scan is
        /// synchronous. Results: no bundle, an unparseable version or a major below the minimum
        /// fail with progress 0; at or above the latest version passes with 100; an older release
        /// of an accepted major still passes, with 75. For example, installed 10.0.5 against latest
        /// 10.0.12 gives Passed with Progress 75.
        /// </summary>
        public Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // Cancellation is checked only once, before the work starts. It is outside the try
                // block, so the OperationCanceledException reaches the caller instead of becoming
                // a failed result.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // A null result means both URLs failed or returned an unusable version, and
                    // the built-in version stands in as the comparison target.
                    string latestVersionText =
                        TryGetLatestHostingVersion() ?? FallbackLatestVersion;

                    Logger.Info(
                        $"[CHECKER] DotNetHostingBundleChecker latest known version: '{latestVersionText}'");

                    if (!Version.TryParse(latestVersionText, out Version? latestVersion))
                    {
                        Version.TryParse(FallbackLatestVersion, out latestVersion);
                    }

                    // The registry scan returns Major.Minor.Build with any revision dropped, or
                    // null when no matching entry has a usable version.
                    string? installedVersionText = FindInstalledHostingBundleVersion();

                    Logger.Info(
                        $"[CHECKER] DotNetHostingBundleChecker installed version: '{installedVersionText}'");

                    if (string.IsNullOrEmpty(installedVersionText))
                    {
                        return CreateResult(
                            false,
                            Resources.Strings.DotNetHostingBundleSupportedVersionWasNotFound);
                    }

                    // Reports the raw registry text back to the user when it cannot be parsed as a
                    // version.
                    if (!Version.TryParse(installedVersionText, out Version? installedVersion))
                    {
                        return CreateResult(
                            false,
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleInvalidVersionFormat,
                                installedVersionText));
                    }

                    // Example: an installed 8.0.11 with a required major of 10 fails here and
                    // reports both numbers.
                    if (installedVersion.Major < MinimumMajorVersion)
                    {
                        return CreateResult(
                            false,
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleIsTooOld,
                                installedVersionText,
                                MinimumMajorVersion));
                    }

                    // Version.CompareTo compares component by component, so a newer major such as
                    // 11.0.0 also lands here and is reported as up to date. 10.0.12 against
                    // 10.0.12 compares as 0 and passes with full progress.
                    if (latestVersion is not null &&
                        installedVersion.CompareTo(latestVersion) >= 0)
                    {
                        return new RequirementCheckModel
                        {
                            Passed = true,
                            Message = string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleIsUpToDate,
                                installedVersionText,
                                latestVersion),
                            Progress = 100
                        };
                    }

                    // Reached when the installed release has an accepted major but is older than
                    // the latest. It still counts as passed, and the lower progress marks it as
                    // outdated.
                    return new RequirementCheckModel
                    {
                        Passed = true,
                        Message = string.Format(
                            CultureInfo.CurrentUICulture,
                            Resources.Strings.DotNetHostingBundleIsInstalledButNotTheLatest,
                            installedVersionText,
                            latestVersion),
                        Progress = 75
                    };
                }
                catch (Exception exception)
                {
                    // Any failure during the check, such as a registry access error, becomes a
                    // failed result carrying the exception message instead of being thrown to the
                    // caller.
                    Logger.Error(
                        exception,
                        "[CHECKER] DotNetHostingBundleChecker failed.");

                    return CreateResult(
                        false,
                        string.Format(
                            CultureInfo.CurrentUICulture,
                            Resources.Strings.DotNetHostingBundleErrorCheckingHostingBundle,
                            exception.Message));
                }
            }, cancellationToken);
        }

        #endregion

        #region IAdminFixRequirement

        /// <summary>
        /// The steps run in a fixed order: latest version, installed version, download, version
        /// match, signature, elevation, install, then re-check. Each stage can end the fix early
        /// with Ok or Fail, and most failures carry the manual download page. Exceptions that
        /// escape the inner steps are turned into Fail results by the outer catch blocks.
        /// </summary>
        public async Task<FixResultModel> TryFixAsync()
        {
            // Declared outside the lambda so the finally block can delete whatever file the
            // download produced, even when a later step throws.
            string? installerPath = null;

            try
            {
                // Task.Run with an async lambda unwraps the inner task, so this await yields the
                // FixResultModel directly. It also keeps the blocking version request off the
                // caller's thread.
                return await Task.Run(async () =>
                {
                    Logger.Info("[FIXER] Starting .NET Hosting Bundle fix.");

                    string? latestVersionText = TryGetLatestHostingVersion();

                    // There is no built-in fallback here: the fix needs a version the server
                    // confirms, because that version selects the installer to download.
                    if (string.IsNullOrWhiteSpace(latestVersionText) ||
                        !Version.TryParse(latestVersionText, out Version? latestVersion))
                    {
                        Logger.Warn(
                            "[FIXER] Could not determine the latest .NET Hosting Bundle version.");

                        return FixResultModel.Fail(
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleLatestVersionCouldNotBeRetrieved,
                                HostingBundleDownloadUrl),
                            string.Empty,
                            HostingBundleDownloadUrl);
                    }

                    Logger.Info(
                        $"[FIXER] Latest available Hosting Bundle version: '{latestVersion}'.");

                    Version? installedVersion = GetInstalledHostingBundleVersion();

                    Logger.Info(
                        $"[FIXER] Currently installed Hosting Bundle version: '{installedVersion}'.");

                    // A newer major counts as meeting the requirement, so the fix neither
                    // downgrades nor installs the older major alongside it.
                    if (installedVersion is not null &&
                        installedVersion.Major > MinimumMajorVersion)
                    {
                        Logger.Info(
                            $"[FIXER] Installed version '{installedVersion}' " +
                            $"is newer than supported major version " +
                            $"'{MinimumMajorVersion}'. No fix is required.");

                        return FixResultModel.Ok(
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleNewerMajorVersionNoFixRequired,
                                installedVersion,
                                MinimumMajorVersion));
                    }

                    // Same major at or above the latest release means nothing needs installing.
                    // For example, 10.0.12 installed against latest 10.0.12 returns Ok.
                    if (installedVersion is not null &&
                        installedVersion.CompareTo(latestVersion) >= 0)
                    {
                        Logger.Info(
                            $"[FIXER] Hosting Bundle '{installedVersion}' is already " +
                            $"up to date. No installation is required.");

                        return FixResultModel.Ok(
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleAlreadyInstalled,
                                installedVersion));
                    }

                    Logger.Info("[FIXER] Downloading .NET Hosting Bundle.");

                    // Catches download errors here (release not in the metadata, host rejected,
                    // HTTP failure, empty file) so the user gets the installer-not-found message
                    // with the download page instead of the generic failure from the outer catch.
                    try
                    {
                        installerPath = await DownloadHostingBundleAsync(
                            latestVersion);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(
                            exception,
                            "[FIXER] Automatic Hosting Bundle download failed.");

                        return FixResultModel.Fail(
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleLatestInstallerNotFound,
                                latestVersion,
                                HostingBundleDownloadUrl),
                            exception.Message,
                            HostingBundleDownloadUrl);
                    }

                    // DownloadHostingBundleAsync returns a path or throws, so this guards the
                    // result once more before the file is inspected.
                    if (string.IsNullOrWhiteSpace(installerPath) ||
                        !File.Exists(installerPath))
                    {
                        Logger.Warn(
                            "[FIXER] Hosting Bundle donwload did not produce a valid installer.");

                        return FixResultModel.Fail(
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleLatestInstallerNotFound,
                                latestVersion,
                                HostingBundleDownloadUrl),
                            string.Empty,
                            HostingBundleDownloadUrl);
                    }

                    // Reads the version from the installer's file name first and from its file
                    // version resource otherwise. Null means neither source could be read.
                    Version? installerVersion =
                        GetHostingBundleInstallerVersion(installerPath);

                    Logger.Info(
                        $"[FIXER] Downloaded Hosting Bundle installer: " +
                        $"'{installerPath}'. Version: '{installerVersion}'.");

                    if (installerVersion is null)
                    {
                        return FixResultModel.Fail(
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleInstallerVersionCouldNotBeDetermined,
                                HostingBundleDownloadUrl),
                            installerPath,
                            HostingBundleDownloadUrl);
                    }

                    // Only Major.Minor.Build are compared, so an installer whose version resource
                    // carries a revision, such as 10.0.12.4567, still matches 10.0.12.
                    if (!IsSameReleaseVersion(
                        installerVersion,
                        latestVersion))
                    {
                        Logger.Warn(
                            $"[FIXER] Downloaded installer version does not match. " +
                            $"Downloaded: '{installerVersion}', " +
                            $"expected: '{latestVersion}'.");

                        return FixResultModel.Fail(
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleIntegratedInstallerOutdated,
                                installerVersion,
                                latestVersion),
                            installerPath,
                            HostingBundleDownloadUrl);
                    }

                    Logger.Info(
                        $"[FIXER] Downloaded installer version successfully validated. " +
                        $"Installer version: '{installerVersion}', " +
                        $"release version: '{latestVersion}'.");

                    // The signature is checked after the version match and before the elevation
                    // check. A file that fails signature verification is never started.
                    if (!IsInstallerSignedByMicrosoft(installerPath))
                    {
                        Logger.Error(
                            $"[FIXER] Downloaded installer does not have a valid Microsoft signature: '{installerPath}'.");

                        return FixResultModel.Fail(
                            Resources.Strings.DotNetHostingBundleInstallerCouldNotBeStarted,
                            "The downloaded installer could not be verified as a Microsoft-signed executable.",
                            HostingBundleDownloadUrl);
                    }

                    // The fix does not try to elevate itself. The calling process must already be
                    // running elevated, otherwise the fix stops here with the administrator
                    // message.
                    if (!ElevationHelper.IsProcessElevated())
                    {
                        Logger.Warn("[FIXER] Administrator privileges are required.");

                        return FixResultModel.Fail(
                            Resources.Strings.DotNetHostingBundleAdministratorPrivilegesAreRequired);
                    }

                    // Installs with no UI and suppresses any automatic reboot. Whether a restart
                    // is still needed is read from the exit code further down.
                    const string installArguments = "/install /quiet /norestart";

                    Logger.Info(
                        $"[FIXER] Starting .NET Hosting Bundle installation. " +
                        $"Version: '{installerVersion}'. " +
                        $"Installer: '{installerPath}'. " +
                        $"Arguments: '{installArguments}'.");

                    int exitCode;

                    // A false return means the installer process could not be run. The exit code
                    // is still included in the diagnostics in that case.
                    bool installerStarted = ElevationHelper.TryRunElevated(
                        installerPath,
                        installArguments,
                        true,
                        out exitCode);

                    if (!installerStarted)
                    {
                        string diagnostics =
                            $"Installer: {installerPath}{Environment.NewLine}" +
                            $"Version: {installerVersion}{Environment.NewLine}" +
                            $"Arguments: {installArguments}{Environment.NewLine}" +
                            $"Exit code: {exitCode}";

                        Logger.Error(
                            $"[FIXER] Hosting Bundle installer could not be started.{Environment.NewLine}{diagnostics}");

                        return FixResultModel.Fail(
                            Resources.Strings.DotNetHostingBundleInstallerCouldNotBeStarted,
                            diagnostics,
                            HostingBundleDownloadUrl);
                    }

                    Logger.Info(
                        $"[FIXER] .NET Hosting Bundle installer process completed. " +
                        $"Exit code: '{exitCode}'.");

                    // Only 0 and the two codes treated as restart-required further down count as
                    // success. Any other code fails, and the exit code goes into the details.
                    if (exitCode != 0 &&
                        exitCode != 1641 &&
                        exitCode != 3010)
                    {
                        string diagnostics =
                            $"Installer: {installerPath}{Environment.NewLine}" +
                            $"Version: {installerVersion}{Environment.NewLine}" +
                            $"Arguments: {installArguments}{Environment.NewLine}" +
                            $"Exit code: {exitCode}";

                        Logger.Error(
                            $"[FIXER] Hosting Bundle installation failed. " +
                            $"Exit code: '{exitCode}'.");

                        return FixResultModel.Fail(
                            Resources.Strings.DotNetHostingBundleInstallerDidNotCompleteSuccessfully,
                            diagnostics);
                    }

                    // After a successful exit code, the registry is read again to confirm that the
                    // machine now reports at least the latest version.
                    Version? installedVersionAfterFix =
                        GetInstalledHostingBundleVersion();

                    Logger.Info(
                        $"[FIXER] Hosting Bundle version detected after installation: " +
                        $"'{installedVersionAfterFix}'.");

                    // The registry version comes back as three parts, so a fresh 10.0.12 compares
                    // as equal to a latest of 10.0.12 and passes. A missing entry or an older
                    // version fails with the expected and detected versions in the diagnostics.
                    if (installedVersionAfterFix is null ||
                        installedVersionAfterFix.CompareTo(latestVersion) < 0)
                    {
                        string diagnostics =
                            $"Expected version: {latestVersion}{Environment.NewLine}" +
                            $"Detected version: {installedVersionAfterFix}{Environment.NewLine}" +
                            $"Installer: {installerPath}{Environment.NewLine}" +
                            $"Installer version: {installerVersion}{Environment.NewLine}" +
                            $"Installer exit code: {exitCode}";

                        Logger.Error(
                            $"[FIXER] Hosting Bundle installer completed, but the expected version could not be verified.{Environment.NewLine}{diagnostics}");

                        return FixResultModel.Fail(
                            Resources.Strings.DotNetHostingBundleCouldNotBeVerifiedAfterInstallation,
                            diagnostics,
                            HostingBundleDownloadUrl);
                    }

                    Logger.Info(
                        $"[FIXER] .NET Hosting Bundle installation completed " +
                        $"and was successfully verified. " +
                        $"Installed version: '{installedVersionAfterFix}'.");

                    // The installation is already verified at this point. These two codes only
                    // change the message, telling the user that a restart is still pending.
                    if (exitCode == 1641 || exitCode == 3010)
                    {
                        Logger.Info(
                            "[FIXER] A system restart is required to complete the Hosting Bundle installation.");

                        return FixResultModel.Ok(
                            string.Format(
                                CultureInfo.CurrentUICulture,
                                Resources.Strings.DotNetHostingBundleInstalledRestartRequired,
                                installedVersionAfterFix));
                    }

                    return FixResultModel.Ok(
                        string.Format(
                            CultureInfo.CurrentUICulture,
                            Resources.Strings.DotNetHostingBundleInstalledSuccessfully,
                            installedVersionAfterFix));
                });
            }
            catch (UnauthorizedAccessException exception)
            {
                // An UnauthorizedAccessException from any step, such as a registry read or the
                // file write, is reported as missing administrator rights with the full exception
                // text as details.
                Logger.Error(
                    exception,
                    "[FIXER] Administrator privileges are required.");

                return FixResultModel.Fail(
                    Resources.Strings.DotNetHostingBundleAdministratorPrivilegesAreRequired,
                    exception.ToString());
            }
            catch (Exception exception)
            {
                Logger.Error(
                    exception,
                    "[FIXER] DotNetHostingBundleChecker could not apply the fix.");

                return FixResultModel.Fail(
                    Resources.Strings.DotNetHostingBundleCouldNotApplyFix,
                    exception.ToString());
            }
            finally
            {
                // Runs after every return inside the Task.Run, including the failures that name
                // the installer path in their diagnostics, so that file no longer exists once the
                // result reaches the caller.
                TryDeleteInstaller(installerPath);
            }
        }

        #endregion

        #region private method(s)

        /// <summary>
        /// Tries the primary URL and then the fallback URL, each with a fresh client. An answer is
        /// accepted only if it parses as a Version whose major exactly equals MinimumMajorVersion:
        /// "10.0.12" is returned, while "11.0.0" or unparseable text moves on to the next URL.
        /// Returns null when neither URL gives an accepted answer. The text is returned rather than
        /// the Version, and callers parse it again.
        /// </summary>
        private static string? TryGetLatestHostingVersion()
        {
            foreach (string url in new[]
                     {
                         LatestVersionApiUrl,
                         LatestVersionApiFallbackUrl
                     })
            {
                try
                {
                    using HttpClient client = new HttpClient();
                    // A ten-second limit per URL, so both attempts together take at most about
                    // twenty seconds before a null result.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(
                        "ReadinessCheck/1.0 (+https://local)");
                    // Blocks on the asynchronous request. The result is trimmed, so the text that
                    // is parsed, logged and returned has no surrounding whitespace.
                    string? versionText = client.GetStringAsync(url)
                        .GetAwaiter()
                        .GetResult()?.Trim();

                    Logger.Info(
                        $"[CHECKER] Latest .NET Hosting Bundle version " +
                        $"'{versionText}' retrieved from '{url}'.");

                    if (Version.TryParse(
                        versionText,
                        out Version? parsedVersion) &&
                        parsedVersion.Major == MinimumMajorVersion)
                    {
                        return versionText;
                    }
                }
                catch (Exception exception)
                {
                    // Timeouts, HTTP errors and network failures are logged as warnings only, and
                    // the loop continues with the next URL.
                    Logger.Warn(
                        $"[CHECKER] Could not retrieve the latest .NET Hosting Bundle " +
                        $"version from '{url}': {exception.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the release whose runtime version equals the expected Major.Minor.Build, takes the
        /// first installer file in that release's aspnetcore-runtime section named
        /// dotnet-hosting-*-win.exe, checks its URL, and streams the file into a temp folder under
        /// the name given in the metadata. It returns that path or throws, either an
        /// InvalidOperationException or an HTTP exception from the client.
        /// </summary>
        private static async Task<string> DownloadHostingBundleAsync(Version expectedVersion)
        {
            using HttpClient client = new HttpClient();
            // One five-minute limit covers both the metadata request and the installer download on
            // this client.
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "ReadinessCheck/1.0");

            Logger.Info(
                $"[FIXER] Retrieving .NET release metadata from '{ReleaseMetadataUrl}'.");

            string metadataText = await client.GetStringAsync(ReleaseMetadataUrl);

            using JsonDocument document = JsonDocument.Parse(metadataText);

            JsonElement releases = document.RootElement.GetProperty("releases");

            // Only three components are used so the text matches the metadata's version strings.
            // For example, 10.0.12 gives "10.0.12". A two-part version would give a Build of -1,
            // match no release, and end in the exception below.
            string expectedReleaseVersion =
                $"{expectedVersion.Major}.{expectedVersion.Minor}.{expectedVersion.Build}";

            string? expectedUrl = null;
            string? expectedFileName = null;

            foreach (JsonElement release in releases.EnumerateArray())
            {
                // Releases are matched by their runtime version. The installer is then taken from
                // the same release's aspnetcore-runtime section, and releases without that section
                // or without a files array are skipped.
                if (!release.TryGetProperty("runtime", out JsonElement runtimeElement) ||
                    !runtimeElement.TryGetProperty("version", out JsonElement versionElement) ||
                    !string.Equals(versionElement.GetString(), expectedReleaseVersion, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!release.TryGetProperty("aspnetcore-runtime", out JsonElement aspNetCoreRuntime) ||
                    !aspNetCoreRuntime.TryGetProperty("files", out JsonElement files))
                {
                    continue;
                }

                foreach (JsonElement fileElement in files.EnumerateArray())
                {
                    // GetProperty throws KeyNotFoundException when a file entry has no name.
                    // TryFixAsync catches that as a download failure.
                    string? name = fileElement.GetProperty("name").GetString();

                    if (string.IsNullOrWhiteSpace(name) ||
                        !name.StartsWith(
                            "dotnet-hosting-",
                            StringComparison.OrdinalIgnoreCase) ||
                        !name.EndsWith(
                            "-win.exe",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Takes the first file in this release that has the installer naming pattern.
                    // Its url property is required in the same way as name.
                    expectedUrl = fileElement.GetProperty("url").GetString();
                    expectedFileName = name;

                    break;
                }

                // Stops at the first release that yields a URL. A matching release without a
                // suitable file lets the search continue with later releases.
                if (!string.IsNullOrWhiteSpace(expectedUrl))
                {
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(expectedUrl) ||
                string.IsNullOrWhiteSpace(expectedFileName))
            {
                // Thrown when no release in the metadata yields an installer, usually because the
                // expected version is not listed.
                throw new InvalidOperationException(
                    $"Hosting Bundle {expectedReleaseVersion} could not be found in the .NET release metadata.");
            }

            Logger.Info(
                $"[FIXER] Hosting Bundle download URL found: '{expectedUrl}'.");

            // The URL must be absolute, use HTTPS and point at an allowed host. Otherwise the
            // method throws before anything is written to disk.
            if (!Uri.TryCreate(expectedUrl, UriKind.Absolute, out Uri? downloadUri) ||
                downloadUri.Scheme != Uri.UriSchemeHttps ||
                !IsAllowedMicrosoftDownloadHost(downloadUri.Host))
            {
                throw new InvalidOperationException(
                    $"Unexpected Hosting Bundle download URL: '{expectedUrl}'.");
            }

            string downloadDirectory = Path.Combine(
                Path.GetTempPath(),
                "ReadinessCheck",
                "DotNetHostingBundle");

            // A fixed subfolder of the user's temp path, created if missing. CreateDirectory does
            // nothing when the folder already exists.
            Directory.CreateDirectory(downloadDirectory);

            // Keeping the metadata file name lets GetHostingBundleInstallerVersion read the
            // version straight from it. FileMode.Create below overwrites any file left there with
            // the same name.
            string destinationFile = Path.Combine(
                downloadDirectory,
                expectedFileName);

            Logger.Info(
                $"[FIXER] Downloading Hosting Bundle to '{destinationFile}'.");

            using HttpResponseMessage response = await client.GetAsync(
                downloadUri,
                HttpCompletionOption.ResponseHeadersRead);

            // A non-success status throws HttpRequestException here, before the output file is
            // opened.
            response.EnsureSuccessStatusCode();

            using Stream inputStream =
                await response.Content.ReadAsStreamAsync();

            using FileStream outputStream = new FileStream(
                destinationFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None);

            await inputStream.CopyToAsync(outputStream);

            FileInfo fileInfo = new FileInfo(destinationFile);

            // A zero-length download is rejected instead of being passed on as an installer.
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                throw new InvalidOperationException(
                    "The Hosting Bundle installer download is empty.");
            }

            Logger.Info(
                $"[FIXER] Hosting Bundle downloaded successfully. " +
                $"File: '{destinationFile}'. " +
                $"Size: '{fileInfo.Length}' bytes.");

            return destinationFile;
        }

        /// <summary>
        /// Allows two exact host names and any subdomain under two domain suffixes, all compared
        /// case-insensitively. Because each suffix starts with a dot, a host equal to the bare
        /// suffix does not match, while one with a label in front of it does.
        /// </summary>
        private static bool IsAllowedMicrosoftDownloadHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            return host.Equals(
                    "builds.dotnet.microsoft.com",
                    StringComparison.OrdinalIgnoreCase) ||
                   host.Equals(
                       "download.visualstudio.microsoft.com",
                       StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(
                       ".blob.core.windows.net",
                       StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith(
                       ".azureedge.net",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when three steps all succeed: WinVerifyTrust accepts the file, the
        /// signer certificate's chain builds, and the certificate subject contains the expected
        /// publisher name. Any exception along the way is logged and gives false.
        /// </summary>
        private static bool IsInstallerSignedByMicrosoft(
            string installerPath)
        {
            try
            {
                // the signature must match the file's contents, not only carry a certificate
                if (!IsAuthenticodeSignatureValid(installerPath))
                {
                    return false;
                }

                // Extracts the signer certificate from the file's embedded signature.
                X509Certificate? certificate =
                    X509Certificate.CreateFromSignedFile(installerPath);

                if (certificate is null)
                {
                    return false;
                }

                using X509Certificate2 certificate2 =
                    new X509Certificate2(certificate);

                Logger.Info(
                    $"[FIXER] Installer signer: '{certificate2.Subject}'.");

                using X509Chain chain = new X509Chain();

                // Builds the chain under the default X509Chain policy, which includes online
                // revocation checking. A chain that does not build ends the check with false.
                if (!chain.Build(certificate2))
                {
                    Logger.Warn(
                        $"[FIXER] Installer signing certificate is not trusted: '{certificate2.Subject}'.");

                    return false;
                }

                // A case-insensitive substring test on the subject, not an exact match of the
                // whole distinguished name.
                return certificate2.Subject.IndexOf(
                           "Microsoft Corporation",
                           StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception exception)
            {
                Logger.Warn(
                    exception,
                    $"[FIXER] Could not validate installer signature '{installerPath}'.");

                return false;
            }
        }

        /// <summary>Whether the file's Authenticode signature is valid for its contents (WinVerifyTrust).</summary>
        private static bool IsAuthenticodeSignatureValid(string path)
        {
            // The file info is built in managed memory and then copied to unmanaged memory,
            // because WinTrustData can only hold a pointer to it.
            WinTrustFileInfo file = new WinTrustFileInfo
            {
                StructSize = Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = path
            };

            // Allocates exactly the marshaled size of the struct, which StructSize already holds.
            IntPtr filePointer = Marshal.AllocHGlobal(file.StructSize);

            try
            {
                // Passes false because the block is freshly allocated and holds no earlier
                // structure that would need freeing.
                Marshal.StructureToPtr(file, filePointer, false);

                // Fields not set here stay zero, so StateAction and RevocationChecks are both
                // passed to WinVerifyTrust as zero.
                WinTrustData data = new WinTrustData
                {
                    StructSize = Marshal.SizeOf<WinTrustData>(),
                    UiChoice = 2, // no UI
                    UnionChoice = 1, // a file
                    FileInfo = filePointer
                };

                // Passes no window handle and verifies with the generic action. Only a return of
                // zero counts as a valid signature, and any other status gives false.
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data) == 0;
            }
            finally
            {
                // Frees the unmanaged copy of FilePath made by StructureToPtr. It has to run
                // before FreeHGlobal releases the block that holds the pointer to that string.
                Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
                Marshal.FreeHGlobal(filePointer);
            }
        }

        /// <summary>
        /// The action identifier handed to WinVerifyTrust. The LPStruct marshaling below passes it
        /// by pointer, as the native call expects.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
            ref WinTrustData data);

        /// <summary>
        /// The Unicode CharSet makes FilePath marshal as a pointer to a wide-character string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int StructSize;
            public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Field order and types must mirror the native layout, because StructSize is computed from
        /// this managed definition and the native code reads it at those offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UiChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr FileInfo;
            public int StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public int ProviderFlags;
            public int UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Compares Major, Minor and Build and ignores Revision. For example, 10.0.12.4567 against
        /// 10.0.12 gives true, and 10.0.11 against 10.0.12 gives false.
        /// </summary>
        private static bool IsSameReleaseVersion(
            Version installerVersion,
            Version expectedVersion)
        {
            if (installerVersion is null ||
                expectedVersion is null)
            {
                return false;
            }

            return installerVersion.Major == expectedVersion.Major &&
                   installerVersion.Minor == expectedVersion.Minor &&
                   installerVersion.Build == expectedVersion.Build;
        }

        /// <summary>
        /// Deletion is best effort. A missing path or file simply returns, and failures are only
        /// logged, so the fix's finally block never replaces the fix's own result with an
        /// exception.
        /// </summary>
        private static void TryDeleteInstaller(string? installerPath)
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

                Logger.Info(
                    $"[FIXER] Temporary Hosting Bundle installer deleted: '{installerPath}'.");
            }
            catch (Exception exception)
            {
                Logger.Warn(
                    exception,
                    $"[FIXER] Could not delete temporary Hosting Bundle installer '{installerPath}'.");
            }
        }

        /// <summary>
        /// Parses the three-part string from the registry scan. It returns null both when no bundle
        /// is found and when the text does not parse.
        /// </summary>
        private static Version? GetInstalledHostingBundleVersion()
        {
            string? versionText = FindInstalledHostingBundleVersion();

            if (string.IsNullOrWhiteSpace(versionText))
            {
                return null;
            }

            if (!Version.TryParse(versionText, out Version? version))
            {
                return null;
            }

            return version;
        }

        private static Version? GetHostingBundleInstallerVersion(string installerPath)
        {
            if (string.IsNullOrWhiteSpace(installerPath))
            {
                return null;
            }

            try
            {
                Match fileNameMatch = Regex.Match(
                    Path.GetFileName(installerPath),
                    @"^dotnet-hosting-(?<version>\d+\.\d+\.\d+)-win\.exe$",
                    RegexOptions.IgnoreCase);

                if (fileNameMatch.Success &&
                    Version.TryParse(
                        fileNameMatch.Groups["version"].Value,
                        out Version? versionFromFileName))
                {
                    return versionFromFileName;
                }

                FileVersionInfo fileVersionInfo =
                    FileVersionInfo.GetVersionInfo(installerPath);

                return new Version(
                    Math.Max(0, fileVersionInfo.FileMajorPart),
                    Math.Max(0, fileVersionInfo.FileMinorPart),
                    Math.Max(0, fileVersionInfo.FileBuildPart),
                    Math.Max(0, fileVersionInfo.FilePrivatePart));
            }
            catch (Exception exception)
            {
                Logger.Warn(
                    exception,
                    $"[FIXER] Could not determine installer version from '{installerPath}'.");

                return null;
            }
        }

        /// <summary>
        /// Walks every subkey of both uninstall paths and keeps entries whose DisplayName has the
        /// bundle prefix and the hosting suffix. Each kept entry's version comes from
        /// DisplayVersion, or else from the first two- or three-part number in the DisplayName. The
        /// highest version wins and is returned as Major.Minor.Build, so a DisplayVersion of
        /// 10.0.3.1234 comes back as "10.0.3". Returns null when nothing usable is found.
        /// </summary>
        private static string? FindInstalledHostingBundleVersion()
        {
            Version? highestVersion = null;

            foreach (string registryPath in RegistryPaths)
            {
                using RegistryKey? rootKey = Registry.LocalMachine.OpenSubKey(registryPath);

                // A path that does not exist, such as the 32-bit view on a 32-bit system, is
                // skipped without error.
                if (rootKey is null)
                {
                    continue;
                }

                foreach (string subKeyName in rootKey.GetSubKeyNames())
                {
                    using RegistryKey? subKey = rootKey.OpenSubKey(subKeyName);

                    if (subKey is null)
                    {
                        continue;
                    }

                    string? displayName = Convert.ToString(
                        subKey.GetValue(DisplayNameKey));

                    if (string.IsNullOrEmpty(displayName))
                    {
                        continue;
                    }

                    if (!displayName.StartsWith(
                            HostingBundlePrefix,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (displayName.IndexOf(
                            HostingSuffix,
                            StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    Version? version = null;

                    string? displayVersion = Convert.ToString(
                        subKey.GetValue(DisplayVersionKey));

                    if (!string.IsNullOrEmpty(displayVersion))
                    {
                        Version.TryParse(displayVersion, out version);
                    }

                    if (version is null)
                    {
                        Match match = Regex.Match(
                            displayName,
                            @"\b\d+\.\d+(\.\d+)?\b");

                        if (match.Success)
                        {
                            Version.TryParse(match.Value, out version);
                        }
                    }

                    if (version is not null)
                    {
                        // Uses a strict greater-than, so among equal versions the first one found
                        // is kept.
                        if (highestVersion is null ||
                            version.CompareTo(highestVersion) > 0)
                        {
                            highestVersion = version;
                        }
                    }
                }
            }

            if (highestVersion is null)
            {
                return null;
            }

            // Drops the revision, so every caller compares and displays three-part versions.
            return string.Format(
                "{0}.{1}.{2}",
                highestVersion.Major,
                highestVersion.Minor,
                highestVersion.Build);
        }

        /// <summary>
        /// Progress defaults to 0, the value every failed check uses.
        /// </summary>
        private RequirementCheckModel CreateResult(bool passed, string message, int progress = 0)
        {
            return new RequirementCheckModel
            {
                Passed = passed,
                Message = message,
                Progress = progress
            };
        }

        #endregion
    }
}
