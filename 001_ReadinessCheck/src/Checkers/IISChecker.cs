using Microsoft.Win32;
using NLog;
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;
using ReadinessCheck.Resources;
using ReadinessCheck.Services.Interface;
using ReadinessCheck.Utilities;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ReadinessCheck.Checkers
{
    /// <summary>
    /// Checks that IIS and a fixed set of its Windows features are enabled, and can try to enable
    /// the missing ones. Both operations work only on Windows.
    /// </summary>
    public class IISChecker : IRequirementChecker, IAdminFixRequirement
    {
        private readonly IIisService _iis;
        private readonly ISystemFeatureService _featureService;
        /// <summary>
        /// The names are compared case-insensitively wherever they are turned into sets or
        /// dictionary keys.
        /// </summary>
        private static readonly string[] RequiredFeatures =
        [
            WindowsFeatureIds.IisWebServer,
            WindowsFeatureIds.IisManagementConsole,
            WindowsFeatureIds.IisManagementService,
            WindowsFeatureIds.IisManagementTools,
            WindowsFeatureIds.IisCustomLogging,
            WindowsFeatureIds.IisHttpTracing,
            WindowsFeatureIds.IisLoggingLibraries,
            WindowsFeatureIds.IisRequestMonitor,
            WindowsFeatureIds.IisHttpCompressionStatic
        ];

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public string Name => Strings.IISCheck;
        public string Description => Strings.IISChecksIfIISAndRequiredFeaturesAreInstalled;
        public bool CanFix => true;
        public string FixInformationMessage => string.Empty;
        /// <summary>
        /// Enabling Windows features needs administrator rights. An access denial during the fix is
        /// raised as a FixException.
        /// </summary>
        public bool RequiresElevationForFix => true;

        // ENG: Constructor requires ISystemFeatureService and IIisService instances
        public IISChecker(ISystemFeatureService features, IIisService iis)
        {
            _featureService = features ?? throw new ArgumentNullException(nameof(features));
            _iis = iis ?? throw new ArgumentNullException(nameof(iis));
        }

        /// <summary>
        /// The checks run in order: platform, IIS registry key, then feature states. The first
        /// failing step decides the result.
        /// </summary>
        public async Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken)
        {
            // ENG: First validations, OS must be windows and IIS must be installed.
            // TR: Öncelikli olarak OS Windows olmalı ardından IIS yüklenmiş olmalı. 
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new RequirementCheckModel
                {
                    Passed = false,
                    Message = Strings.IISThisCheckCanOnlyRunOnWindows,
                    Progress = 0
                };
            }

            if (!IsIISInstalled())
            {
                return new RequirementCheckModel
                {
                    Passed = false,
                    Message = Strings.IISIsNotInstalledMissingRegistryKey,
                    Progress = 0
                };
            }

            // ENG: Get the current feature states of IIS features
            // TR: IIS özelliklerinin mevcut durumlarını al
            var mustHave = RequiredFeatures.ToHashSet(StringComparer.OrdinalIgnoreCase);
            Logger.Info("[CHECKER] IISChecker getting features states");
            IDictionary<string, FeatureState> currentStates = await _featureService.GetFeatureStatesAsync(mustHave).ConfigureAwait(false);
            // The token is checked only after the query returns, so cancelling cannot interrupt a
            // running feature query.
            cancellationToken.ThrowIfCancellationRequested();

            // ENG: Ensure that all required features are present in the dictionary with appropriate states
            // TR: Tüm gerekli öğelerin mevcut durumlarının alınamamış olma ihtimaline karşın anahtarlarının eklendiğinden emin olma
            var full = new Dictionary<string, FeatureState>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in mustHave)
            {
                // Features absent from the service reply are filled in as Unknown, so every
                // required name has exactly one entry.
                full[name] = currentStates.TryGetValue(name, out var s) ? s : FeatureState.Unknown;
            }

            Logger.Info($"[CHECKER] IISChecker features states: {string.Join(", ", full.Select(s => $"{s.Key}={s.Value}"))}");

            // ENG: Check if there are any features with an unknown state
            var unknownFeatures = full.Where(kv => kv.Value == FeatureState.Unknown).Select(kv => kv.Key).ToList();
            // Any feature whose state could not be read fails the whole check here, before enabled
            // states are compared. A partial reply from the feature service is therefore never
            // reported as a pass.
            if (unknownFeatures.Count > 0)
            {
                var msg = "IIS feature query failed (timeout?). Could not determine state of: " + string.Join(", ", unknownFeatures);
                Logger.Warn("[CHECKER] " + msg);
                return new RequirementCheckModel
                {
                    Passed = false,
                    Message = msg,
                    Progress = 0
                };
            }

            // ENG: Missing features are those that are not enabled, regardless of whether they are missing or disabled.
            // TR: Eksik olan özellikler, eksik olup olmadıklarına bakılmaksızın etkin olmayan özelliklerdir.
            var missing = currentStates.Where(kv => kv.Value != FeatureState.Enabled).Select(kv => kv.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var allPass = missing.Count == 0;

            // Progress is 100 when every feature is enabled and 50 when some are not. The earlier
            // platform, registry and unknown-state exits report 0.
            return new RequirementCheckModel
            {
                Passed = allPass,
                Message = allPass
                    ? Strings.IISAndRequiredFeaturesAreEnabled
                    : string.Format(CultureInfo.CurrentUICulture, Strings.IISMissingFeatures, string.Join(", ", missing)),
                Progress = allPass ? 100 : 50
            };
        }

        /// <summary>
        /// Runs the fix with no way to cancel it.
        /// </summary>
        public async Task<FixResultModel> TryFixAsync()
        {
            // ENG: Just a simple overload for the main TryFixAsync method
            // TR: Basit bir geçersiz kılma
            return await TryFixAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Feature states are read three times: once before, once per attempted feature, and once
        /// at the end. Only the final read decides the outcome.
        /// </summary>
        public async Task<FixResultModel> TryFixAsync(CancellationToken ct)
        {
            try
            {
                Logger.Info("[CHECKER] IISChecker -> Trying to fix");

                // ENG: First validations, OS must be windows.
                // TR: Öncelikli olarak OS Windows olmalı. 
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return FixResultModel.Fail(Strings.IISThisCheckCanOnlyRunOnWindows);
                }

                // ENG: Get the list of required features and prepare for tracking enabled and failed features
                // TR: Gerekli özelliklerin listesini al ve etkinleştirilenleri ve başarısız olanları takip etmek için hazırlanın
                var mustHave = RequiredFeatures.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var enabledNow = new List<string>();
                var failed = new List<string>();

                // ENG: Get the current feature states of IIS features
                // TR: IIS özelliklerinin mevcut durumlarını al
                var returnedCurrentStates = await _featureService.GetFeatureStatesAsync(mustHave).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();

                // ENG: Ensure that all required features are present in the dictionary with appropriate states
                // TR: Tüm gerekli öğelerin mevcut durumlarının alınamamış olma ihtimaline karşın anahtarlarının eklendiğinden emin olma
                var currentStates = mustHave.ToDictionary(
                    feature => feature,
                    feature => returnedCurrentStates.TryGetValue(feature, out var state)
                        ? state
                        : FeatureState.Unknown,
                    StringComparer.OrdinalIgnoreCase);

                Logger.Info($"[CHECKER] IISChecker initial states: {string.Join(", ", currentStates.Select(state => $"{state.Key}={state.Value}"))}");

                // Features are enabled one at a time, in the enumeration order of the set, which
                // need not match RequiredFeatures. Cancellation is checked before each one and
                // after each awaited call, but not inside them, since the service calls take no
                // token.
                foreach (var feature in mustHave)
                {
                    ct.ThrowIfCancellationRequested();

                    var stateBefore = currentStates[feature];

                    // ENG: If the feature is already enabled, we can skip trying to enable it
                    // TR: Eğer özellik zaten etkinse, etkinleştirmeye çalışmayı atlayabiliriz
                    if (stateBefore == FeatureState.Enabled)
                    {
                        Logger.Info($"[CHECKER] IIS feature {feature} is already enabled.");
                        continue;
                    }

                    // ENG: If the feature is not present, we cannot enable it, so we should skip it
                    // TR: Eğer özellik mevcut değilse, onu etkinleştiremeyiz, bu yüzden atlamalıyız
                    if (stateBefore == FeatureState.NotPresent)
                    {
                        // NotPresent features are never passed to EnableFeatureAsync. They go
                        // straight to failed and stay in missingNow.
                        var message = $"{feature} (not available on this Windows installation)";
                        failed.Add(message);
                        Logger.Warn($"[CHECKER] IIS feature {feature} is not present.");
                        continue;
                    }

                    Logger.Info($"[CHECKER] Trying to enable IIS feature {feature}. Current state: {stateBefore}");

                    var commandReportedSuccess = await _featureService.EnableFeatureAsync(feature).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();

                    // The feature is queried again after the enable command, so the command's own
                    // success flag is never trusted alone. A feature counts as enabled only if
                    // this read reports Enabled.
                    var stateAfter = await _featureService.GetFeatureStatesAsync([feature]).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    var actualState = stateAfter.TryGetValue(feature, out var v) ? v : FeatureState.Unknown;

                    Logger.Info(
                        $"[CHECKER] IIS feature {feature}: " +
                        $"state before={stateBefore}, " +
                        $"enable result={commandReportedSuccess}, " +
                        $"state after={actualState}");

                    // ENG: Only a feature that is verified as enabled counts as enabled; otherwise the attempt is recorded as failed
                    // TR: Yalnızca etkin olduğu doğrulanan özellik etkinleştirilmiş sayılır; aksi halde deneme başarısız olarak kaydedilir
                    if (actualState == FeatureState.Enabled)
                    {
                        enabledNow.Add(feature);
                        continue;
                    }

                    // This separates a command that claimed success from one that reported
                    // failure, even though the feature is still not enabled either way.
                    var reason = commandReportedSuccess
                        ? "command reported success"
                        : "enable command failed";

                    failed.Add($"{feature} ({reason}; final state: {actualState})");
                }

                // ENG: Re-check the features to see if they are now enabled.
                // TR: Özelliklerin şimdi etkin olup olmadığını kontrol etmek için özellikleri yeniden kontrol edin.
                var returnedFinalStates = await _featureService.GetFeatureStatesAsync(mustHave).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                var finalStates = mustHave.ToDictionary(
                    feature => feature,
                    feature => returnedFinalStates.TryGetValue(feature, out var state)
                        ? state
                        : FeatureState.Unknown,
                    StringComparer.OrdinalIgnoreCase);

                Logger.Info($"[CHECKER] IISChecker final states: {string.Join(", ", finalStates.Select(state => $"{state.Key}={state.Value}"))}");

                var missingNow = mustHave.Where(
                    feature => finalStates[feature] != FeatureState.Enabled).ToList();

                if (missingNow.Count == 0)
                {
                    // An empty enabledNow with nothing missing means no enable attempt was
                    // verified in this run, and the "no missing features" message is returned.
                    if (enabledNow.Count > 0)
                    {
                        // ENG: We have enabled some missing features and now all required features are enabled, so we can return a success message along with the list of features that were enabled during this fix operation.
                        // TR: Bazı eksik özellikleri etkinleştirdik ve artık tüm gerekli özellikler etkinleştirildi, bu yüzden bu düzeltme işlemi sırasında etkinleştirilen özelliklerin listesiyle birlikte bir başarı mesajı döndürebiliriz.
                        var msgDetail = string.Format(Strings.IISEnabledFeatures, string.Join(", ", enabledNow));

                        Logger.Info(
                            "[CHECKER] IISChecker -> Fix completed successfully. Enabled: " +
                            string.Join(", ", enabledNow));

                        return FixResultModel.Ok(msgDetail);
                    }

                    Logger.Info("[CHECKER] IISChecker -> No missing IIS features.");
                    return FixResultModel.Ok(Strings.IISNoMissingFeatures);
                }

                // ENG: Some features are still not enabled, so the fix cannot be completed; report which features were enabled and which were not.
                // TR: Bazı özellikler hala etkin değil, bu yüzden düzeltme tamamlanamıyor; hangi özelliklerin etkinleştirildiğini ve hangilerinin etkinleştirilmediğini bildir.
                var msg = string.Format(Strings.IISCouldNotEnableFeatures, string.Join(", ", missingNow));

                var details = new List<string>();

                if (enabledNow.Count > 0)
                {
                    details.Add(
                        "Successfully enabled and verified: " +
                        string.Join(", ", enabledNow));
                }

                if (failed.Count > 0)
                {
                    details.Add(
                        "Failed enable attempts: " +
                        string.Join(", ", failed));
                }

                details.Add(
                    "Features still not enabled: " +
                    string.Join(", ", missingNow.Select(
                        feature => $"{feature} ({finalStates[feature]})")));

                var detailText = string.Join(Environment.NewLine, details);

                Logger.Warn(
                    "[CHECKER] IISChecker -> Fix was not completed." +
                    Environment.NewLine +
                    detailText);

                return FixResultModel.Fail(msg, detailText);
            }
            catch (OperationCanceledException)
            {
                Logger.Warn("[CHECKER] IISChecker -> Fix operation was cancelled.");
                // Cancellation is rethrown rather than turned into a Fail result, so callers can
                // tell an abort from a failed fix.
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denial surfaces as a FixException carrying the administrator message.
                // This catch must stay ahead of the general Exception catch, or it would never be
                // reached.
                throw new FixException(
                    Strings.MainFormAdministratorPrivilegeIsRequiredToApplyThisFix,
                    ex.ToString(),
                    ex);
            }
            catch (Exception ex)
            {
                // Any other error is logged and returned as a Fail result with the exception text
                // instead of being thrown.
                Logger.Error(ex, "[CHECKER] IISChecker -> Unexpected error while applying fix.");

                return FixResultModel.Fail(
                    Strings.MainFormCouldNotApplyFix,
                    ex.ToString());
            }
        }

        private bool IsIISInstalled()
        {
            // Only the presence of this key is tested. Its values are not read, and a missing key
            // means IIS is treated as not installed.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\InetStp");

            return key is not null;
        }
    }
}
