/*
 * Checks whether IIS has the ASP.NET Core module registered with its native DLL present on disk,
 * and can install the .NET hosting bundle as a repair. The check and the fix both read IIS's
 * applicationHost.config through ServerManager, via IsAspNetModuleInstalled and
 * DllExistsIfImageIsSet, and each lookup opens its own manager. TryFixAsync runs in a fixed order:
 * it returns early if everything is already in place, requires an elevated process, picks the
 * highest-versioned bundled installer with FindHostingBundleInstaller, runs it silently, calls
 * appcmd, then repeats both lookups to decide the result. The installer search also builds a text
 * report of folders and errors, returned through an out string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System;
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;
using NLog;
using System.Diagnostics;
using Microsoft.Web.Administration;
using System.IO;
using ReadinessCheck.Resources;
using ReadinessCheck.Helper;

namespace ReadinessCheck.Checkers
{
    public class DotNetCoreModuleV2Checker : IRequirementChecker, IAdminFixRequirement
    {
        public string Name => Strings.DotNetV2ApsNetCoreModule;

        public string Description => Strings.DotNetV2VerifiesThatTheIISGlobalModuleIsRegistered;

        public bool CanFix => true;

        public string FixInformationMessage => string.Empty;

        public bool RequiresElevationForFix => true;

        private const string HostingBundleDownloadHub = "https://dotnet.microsoft.com/en-us/download/dotnet/8.0";
        private const string FallbackLatestVersion = "8.0.22";
        /// <summary>
        /// Matched case-insensitively against the name attribute of IIS module entries.
        /// </summary>
        private const string ModuleName = "AspNetCoreModuleV2";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken)
        {
            // Exceptions inside the try become a failed result model; the cancellation check comes
            // before the try, so a cancelled check ends as a canceled task instead.
            return Task.Run(async () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Progress moves through 5, 70 and 75 as the lookups complete. It ends at 100
                    // on success and 0 when the module is not registered, while the DLL-missing
                    // branch keeps 75.
                    var res = new RequirementCheckModel { Progress = 5 };

                    // 1) Is the global module registered?
                    var isInstalled = IsAspNetModuleInstalled(ModuleName);
                    res.Progress = 70;

                    // 2) Check if image points to an existing file (helps critical “modulename is incorrect”)
                    var libraryPresent = isInstalled && DllExistsIfImageIsSet(ModuleName);
                    res.Progress = 75;

                    // Success requires both the registration lookup and the image-file lookup to
                    // agree.
                    if (isInstalled && libraryPresent)
                    {
                        Logger.Info("[CHECKER] DotNetCoreModuleV2Checker dll module found and registered.");
                        res.Passed = true;
                        res.Progress = 100;
                        res.Message = Strings.DotNetV2AspNetCoreModuleIsRegisteredAndTheBackingDllIsPresent;
                    }
                    else if (isInstalled && !libraryPresent)
                    {
                        Logger.Error("[CHECKER] DotNetCoreModuleV2Checker module is registred but dll not found.");
                        res.Passed = false;
                        res.Message = Strings.DotNetV2AspNetCoreModuleIsRegisteredButTheNativeDllWasNotFound;
                    }
                    else
                    {
                        Logger.Error("[CHECKER] DotNetCoreModuleV2Checker module and dll not found.");
                        res.Passed = false;
                        res.Progress = 0;
                        res.Message = Strings.DotNetV2AspNetCoreModuleIsNotRegisteredInIIS;
                    }

                    return res;
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged and shown; the stack trace is not kept.
                    Logger.Error("[CHECKER] DotNetCoreModuleV2Checker exception: " + ex.Message);
                    return new RequirementCheckModel
                    {
                        Passed = false,
                        Message = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DotNetV2ErrorChecking, ex.Message),
                        Progress = 0
                    };
                }
            }, cancellationToken);
        }

        public async Task<FixResultModel> TryFixAsync()
        {
            try
            {
                return await Task.Run(() =>
                {
                    // Early exit: if already installed and dll exists, nothing to do
                    if (IsAspNetModuleInstalled(ModuleName) && DllExistsIfImageIsSet(ModuleName))
                    {
                        return FixResultModel.Ok(Strings.DotNetV2AspNetCoreModuleIsAlreadyInstalledAndTheBackingDllIsPresent);
                    }

                    // Checked before the installer search, so a non-elevated process fails without
                    // touching the file system.
                    if (!ElevationHelper.IsProcessElevated())
                    {
                        return FixResultModel.Fail(Strings.DotNetV2AdministratorPrivilegesAreRequiredToInstallDotNetHostingBundle);
                    }

                    // Null or blank means that no candidate file survived the search; details
                    // receives the search report.
                    var installerPath = FindHostingBundleInstaller(out var details);
                    if (string.IsNullOrWhiteSpace(installerPath))
                    {
                        return FixResultModel.Fail(Strings.DotNetV2CouldNotFindTheDotNetHostingBoundleInstaller);
                    }

                    // Offline installer supports /quiet /norestart
                    var args = "/quiet /norestart";
                    // Failure is reported when the helper says the installer did not run or
                    // returns a non-zero exit code; the diagnostic text carries the path, the
                    // arguments and both results.
                    var executed = ElevationHelper.TryRunElevated(installerPath, args, true, out int exitCode);

                    if (!executed || exitCode != 0)
                    {
                        var diag = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.DotNetV2InstallerArgsStartedExitCode, installerPath, args, executed, exitCode, Environment.NewLine);
                        return FixResultModel.Fail(Strings.DotNetV2HostingBundleInstallerDidNotCompleteSuccessfully, diag);
                    }

                    // Optional: refresh IIS config
                    try
                    {
                        var cmdPath = Environment.ExpandEnvironmentVariables("%windir%\\system32\\inetsrv\\appcmd.exe");
                        // Its outputs and any exception are ignored, so this step never decides
                        // the outcome.
                        ElevationHelper.StartProcess(cmdPath, "list modules", false, 30000, out _, out _, out _);
                    }
                    catch { }

                    // Final revalidation
                    if (IsAspNetModuleInstalled(ModuleName) && DllExistsIfImageIsSet(ModuleName))
                    {
                        // The verdict comes only from reading the configuration again after the
                        // installer has run; a zero exit code alone is not enough.
                        return FixResultModel.Ok(Strings.DotNetV2HasBeenInstalledAndDllWasFound);
                    }

                    return FixResultModel.Fail(Strings.DotNetV2IsStillNotProperlyRegisteredOrItsDllIsMissing);
                });
            }
            catch (UnauthorizedAccessException ex)
            {
                // An UnauthorizedAccessException from any step reaches this point through the
                // await and gets its own message; other exceptions fall through to the general
                // failure below.
                return FixResultModel.Fail(Strings.DotNetV2AdministratorPrivilegesAreRequiredToRepairIisModules, ex.ToString());
            }
            catch (Exception ex)
            {
                return FixResultModel.Fail(Strings.DotNetV2CouldNotApplyFixFor, ex.ToString());
            }
        }

        /// <summary>
        /// Looks in globalModules first: a matching entry with a non-blank image counts only if the
        /// expanded file exists, and one without an image counts as installed. With no global entry
        /// it falls back to the modules list, where a name match alone is enough. Any exception,
        /// such as IIS configuration that can't be read, yields false.
        /// </summary>
        public static bool IsAspNetModuleInstalled(string moduleName = ModuleName)
        {
            try
            {
                // ServerManager is disposable, and the using releases it when the method returns.
                using var mgr = new ServerManager();
                var config = mgr.GetApplicationHostConfiguration();

                var globalModules = config.GetSection("system.webServer/globalModules").GetCollection();
                var match = globalModules.FirstOrDefault(e => string.Equals((string)e["name"], moduleName, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                {
                    // Optional: confirm image points to an existing file (helps detect critical “modulename is incorrect”)
                    if (match.Attributes["image"]?.Value is string image && !string.IsNullOrWhiteSpace(image))
                    {
                        // Image paths that contain variables such as %SystemRoot% are expanded
                        // before the existence test.
                        var expanded = Environment.ExpandEnvironmentVariables(image);
                        return File.Exists(expanded);
                    }
                    return true;
                }

                // Fallback: legacy modules list
                var modules = config.GetSection("system.webServer/modules").GetCollection();
                return modules.Any(e => string.Equals((string)e["name"], moduleName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lenient toward missing data: no globalModules entry or a blank image counts as present.
        /// Only an image that expands to a missing file, or an exception, gives false.
        /// </summary>
        private static bool DllExistsIfImageIsSet(string moduleName)
        {
            try
            {
                using var mgr = new ServerManager();
                var config = mgr.GetApplicationHostConfiguration();
                var globalModules = config.GetSection("system.webServer/globalModules").GetCollection();
                var m = globalModules.FirstOrDefault(e => string.Equals((string)e["name"], moduleName, StringComparison.OrdinalIgnoreCase));
                if (m == null) return true; // if there is no explicit image, don’t treat it as negative
                var image = m.Attributes["image"]?.Value as string;
                if (string.IsNullOrWhiteSpace(image)) return true;
                var expanded = Environment.ExpandEnvironmentVariables(image);
                return File.Exists(expanded);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches the application folder (top level only) and its Prereqs and Prerequisites
        /// subfolders (recursively) for dotnet-hosting-*.exe, then chooses one candidate.
        /// </summary>
        private static string?  FindHostingBundleInstaller(out string details)
        {
            var baseDir = AppContext.BaseDirectory;
            var searchDirs = new[]
            {
                baseDir,
                Path.Combine(baseDir, "Prereqs"),
                Path.Combine(baseDir, "Prerequisites")
            };

            var searchedDirs = new List<string>();
            var foundFiles = new List<string>();
            var errors = new List<string>();

            // Distinct skips a folder that appears twice when case is ignored.
            foreach (var dir in searchDirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                searchedDirs.Add(dir);
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                try
                {
                    // Example: base\dotnet-hosting-a.exe is found and
                    // base\sub\dotnet-hosting-a.exe is not, but
                    // base\Prereqs\sub\dotnet-hosting-a.exe is found.
                    var searchOption = string.Equals(dir, baseDir, StringComparison.OrdinalIgnoreCase)
                        ? SearchOption.TopDirectoryOnly
                        : SearchOption.AllDirectories;

                    // EnumerateFiles is lazy, but AddRange consumes it inside the try, so access
                    // and I/O errors during the walk are recorded for that folder and the other
                    // folders are still searched.
                    foundFiles.AddRange(Directory
                        .EnumerateFiles(dir, "dotnet-hosting-*.exe", searchOption));
                }
                catch (UnauthorizedAccessException ex)
                {
                    errors.Add($"{dir}: {ex.Message}");
                }
                catch (IOException ex)
                {
                    errors.Add($"{dir}: {ex.Message}");
                }
            }

            // Candidates that no longer exist at this point are dropped before the choice is made.
            foundFiles = foundFiles
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(File.Exists)
                .ToList();

            // The report lists every folder considered, including ones that did not exist, plus
            // the number of remaining candidates.
            details = $"Base directory: {baseDir}{Environment.NewLine}" +
                      $"Searched directories:{Environment.NewLine}" +
                      string.Join(Environment.NewLine, searchedDirs.Select(directory => $" - {directory}")) +
                      $"{Environment.NewLine}Candidates found: {foundFiles.Count}";

            if (errors.Count > 0)
            {
                details += $"{Environment.NewLine}Search errors:{Environment.NewLine}" +
                           string.Join(Environment.NewLine, errors.Select(error => $" - {error}"));
            }

            return foundFiles
                .Select(path => new
                {
                    Path = path,
                    Version = GetInstallerVersion(path),
                    LastWriteTimeUtc = GetLastWriteTimeUtc(path)
                })
                .OrderByDescending(candidate => candidate.Version)
                .ThenByDescending(candidate => candidate.LastWriteTimeUtc)
                .Select(candidate => candidate.Path)
                .FirstOrDefault();
        }

        private static Version GetInstallerVersion(string path)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                return new Version(
                    Math.Max(0, info.FileMajorPart),
                    Math.Max(0, info.FileMinorPart),
                    Math.Max(0, info.FileBuildPart),
                    Math.Max(0, info.FilePrivatePart));
            }
            catch
            {
                return new Version(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// A failure gives DateTime.MinValue, which places that file last among candidates of equal
        /// version.
        /// </summary>
        private static DateTime GetLastWriteTimeUtc(string path)
        {
            try
            {
                return File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

#pragma warning disable CA1416

        /// <summary>
        /// Returns an empty sequence when the enumeration call itself throws.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string dir, string pattern)
        {
            try
            {
                return Directory.EnumerateFiles(dir, pattern);
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Runs the process hidden with both output streams captured. Success means exit code 0
        /// within the timeout, and the output is stdout followed by stderr.
        /// </summary>
        private static Task<(bool success, string output)> RunProcessAsync(string fileName, string arguments, int timeoutMs)
        {
            return Task.Run(() =>
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using var p = Process.Start(psi)!;
                    // Both streams are read to the end before the wait, so the timeout only starts
                    // once the process has closed its output.
                    var stdout = p.StandardOutput.ReadToEnd();
                    var stderr = p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        // A failure to kill the process is ignored, and the result is still
                        // "Timeout".
                        try { p.Kill(); } catch { }
                        return (false, "Timeout");
                    }
                    var ok = p.ExitCode == 0;
                    return (ok, stdout + stderr);
                }
                catch (Exception ex)
                {
                    // Any start or read error becomes an unsuccessful result that carries the
                    // exception message.
                    return (false, ex.Message);
                }
            });
        }
    }
}
