/*
 * Runs ordered startup checks and turns the first failure into a decision to show a message, or
 * into an Exit with Success when every check passes. In Gui mode it first requires config.json
 * beside the executable. In every mode it then asks BlockedProcessCheckService about two database
 * processes and then about a wider list of blocked processes. Each failure returns at once, so the
 * order of the checks decides which message the user sees.
 */
using ReadinessCheck.Models;
using NLog;
using ReadinessCheck.Resources;

namespace ReadinessCheck.Services;

public sealed class PreRunChecksService
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Failures return Show with an exit code and localized text; the process failures also carry
    /// OpenServices as the required action.
    /// </summary>
    public BootstrapDecision PreFormChecks(CliOptions opt)
    {
        // Only Gui mode checks the config file; other modes go straight to the process checks.
        if (opt.Mode == RunMode.Gui)
        {
            // 0)
            _log.Info("[PRERUN] Searching for config.json...");
            // Prevention case if the user delete the config.json file.
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

            // The config.json file are in the correct directory, so we can continue with the program.
            if (!File.Exists(configPath))
            {
                _log.Error("[PRERUN] config.json file not found.");
                return BootstrapDecision.Show(
                    CliExitCode.MissingConfig,
                    Strings.MainFormConfigurationFileIsMissing);
            }

            _log.Info($"[PRERUN] config.json found at: '{configPath}'.");
        }

        // 1) mcc_db.exe running? → Stop PrinoZo_4 / MCC
        _log.Info("[PRERUN] Checking if database service is running for MCT...");
        if (BlockedProcessCheckService.IsMccDbRunning())
        {
            // The template gets the service display name first and a newline second.
            var message = string.Format(
                    System.Globalization.CultureInfo.CurrentUICulture,
                    Strings.PleaseStopPrinoZo4ServiceBeforeContinuing,
                    "PrinoZo 4",
                    Environment.NewLine);
            
            _log.Error($"[PRERUN] running service database was found. (PrinoZo 4)");
            return BootstrapDecision.Show(
                CliExitCode.Error,
                message,
                requiredAction: nameof(DiagnosticFeatureKey.OpenServices));
        }

        // 2) mct_db.exe running? → Stop PrinoZo_Transfer / MCT
        if (BlockedProcessCheckService.IsMctDbRunning())
        {
            // Same template as the previous check; only the service name passed in differs.
            var message = string.Format(
                    System.Globalization.CultureInfo.CurrentUICulture,
                    Strings.PleaseStopPrinoZo4ServiceBeforeContinuing,
                    "PrinoZo Transfer",
                    Environment.NewLine);
            
            _log.Error($"[PRERUN] running service database was found. (PrinoZo Transfer)");
            return BootstrapDecision.Show(
                CliExitCode.Error,
                message,
                requiredAction: nameof(DiagnosticFeatureKey.OpenServices));
        }

        _log.Info($"[PRERUN] No running service database was found.");
        
        // 3) Some service found running? → Stop Processes/Services
        _log.Info("[PRERUN] Checking if there is any service/process running...");
        if (BlockedProcessCheckService.HasBlockedProcesses(out var running))
        {
            // Distinct makes a process reported more than once appear only once in the
            // comma-separated list.
            var joined = string.Join(", ", running.Distinct());
            var message = string.Format(
                System.Globalization.CultureInfo.CurrentUICulture,
                Strings.MainFormSomeProcessMustBeClosedBeforeContinue,
                joined);
            
            _log.Error($"[PRERUN] one or more services/process was found. {message}");
            return BootstrapDecision.Show(
                CliExitCode.Error,
                message,
                requiredAction: nameof(DiagnosticFeatureKey.OpenServices));
        }

        // 4) Everything is fine. Run checks.
        _log.Info($"[PRERUN] no service/process running was found.");
        // Reached only when none of the three process checks matched.
        return BootstrapDecision.Exit(CliExitCode.Success);
    }
}
