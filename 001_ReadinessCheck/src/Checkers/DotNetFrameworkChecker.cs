/*
 * Checks the installed .NET Framework 4.x release number in the registry against a minimum and, as
 * its fix, opens the framework's download page in the default browser. CheckAsync reads the
 * Release value under the NDP v4 Full key in HKLM and passes only when that value is at or above
 * the required release. A missing key, a missing value and registry errors all produce a failed
 * result with a message.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;
using Microsoft.Win32;
using NLog;
using ReadinessCheck.Resources;
using System.Diagnostics;

namespace ReadinessCheck.Checkers
{
    public class DotNetFrameworkChecker : IRequirementChecker, IAdminFixRequirement
    {
        private const int Net48ReleaseKey = 528040; // .NET 4.8 release id
        private const string RegistryPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        private const string ReleaseKeyName = "Release";

        public string Name => Strings.DotNetFramework;

        public string Description => Strings.DotNetFrameworkChecksIfNetFrameworkIsInstalled;

        public bool CanFix => true;

        public string FixInformationMessage => string.Empty;

        public bool RequiresElevationForFix => false;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // A missing key yields null and leads to the not-found result below.
                    using (var key = Registry.LocalMachine.OpenSubKey(RegistryPath))
                    {
                        if (key != null)
                        {
                            var releaseObject = key.GetValue(ReleaseKeyName);
                            // The value must be a DWORD, which is read back as int; a value of
                            // another type is handled like a missing one.
                            if (releaseObject is int release)
                            {
                                // Example: 528040 passes and 528039 fails; the release number is
                                // included in either message.
                                Boolean isSufficient = (release >= Net48ReleaseKey);
                                Logger.Info($"[CHECKER] DotNetFrameworkChecker entry found in registry. Is expected value? {isSufficient}");
                                return new RequirementCheckModel
                                {
                                    Passed = isSufficient,
                                    Message = isSufficient ? string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DotNetFrameworkOrLaterIsInstalled, release) : string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DotNetFrameworkIsNotInstalled, release),
                                    Progress = isSufficient ? 100 : 0
                                };
                            }
                        }
                    }
                    Logger.Error("[CHECKER] DotNetFrameworkChecker entry NOT found in registry.");
                    return new RequirementCheckModel
                    {
                        Passed = false,
                        Message = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DotNetFrameworkRegistryKeyNotFoundAt, RegistryPath),
                        Progress = 0
                    };
                }
                catch (Exception ex)
                {
                    // Registry errors such as denied access end here; the exception message is
                    // shown, and this path logs nothing.
                    return new RequirementCheckModel
                    {
                        Passed = false,
                        Message = string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.DotNetFrameworkErrorAccessingRegistry, ex.Message),
                        Progress = 0
                    };
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Only asks the shell to open the page; it neither downloads nor runs an installer.
        /// </summary>
        public async Task<FixResultModel> TryFixAsync()
        {
            try
            {
                return await Task.Run(() =>
                {
                    // Open the official .NET Framework 4.8 download page in the default browser
                    var psi = new ProcessStartInfo
                    {
                        FileName = @"https://dotnet.microsoft.com/en-us/download/dotnet-framework/net48",
                        UseShellExecute = true
                    };
                    try
                    {
                        // With UseShellExecute the link opens in the registered browser;
                        // Process.Start may return null here, and the using accepts that.
                        using var proc = Process.Start(psi);
                        return FixResultModel.Ok(Strings.DotNetFrameworkOpenedOfficialDownloadPage);
                    }
                    catch (Exception ex)
                    {
                        // The detail text records the target, the shell-execute flag and the full
                        // exception.
                        var details = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.DotNetFrameworkFailedToOpenDownloadPage, Environment.NewLine, psi.FileName, psi.UseShellExecute, ex.ToString());
                        return FixResultModel.Fail(Strings.DotNetFrameworkCouldNotOpenDownloadPage, details);
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only if the worker itself fails, since launch errors are already turned
                // into a result inside it.
                return FixResultModel.Fail(Strings.DotNetFrameworkCoudlNotLaunchInstallerPage, ex.ToString());
            }
        }
    }
}
