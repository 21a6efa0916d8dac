/*
 * Entry point that parses the command line, validates it, handles elevation and then runs the
 * readiness checks in the requested mode: headless, GUI or silent. Parse errors and missing
 * elevation are dealt with before WinForms is initialized, and a form is started only on paths
 * that show a window. Effective configuration is copied into opt.Setup before the mode switch, so
 * every branch and every JSON payload sees the same values. The helpers build a
 * MainFormStartupModel, run the form and turn its FinalExitCode into the process exit code via
 * Exit.SetAndReturn. Headless runs, and silent runs that do not end in Error, finish through
 * RunFinalizer.Finish.
 */
using NLog;
using ReadinessCheck.Helper;
using ReadinessCheck.Models;
using ReadinessCheck.Resources;
using ReadinessCheck.Services;
using ReadinessCheck.Services.Interface;

namespace ReadinessCheck
{
    internal static class Program
    {
        /// <summary>
        /// WinForms dialogs and forms need a single-threaded apartment, so the attribute must stay
        /// on Main.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var logger = LogManager.GetCurrentClassLogger();

            try
            {
                logger.Info("[BOOT] ReadinessCheck starting...");

                // ------------------------------------------------------------
                // 1) Parse CLI options
                // ------------------------------------------------------------
                CliOptions opt = OptionParser.ParseAllOptions(args);
                // The culture is applied straight after parsing and before any console output or
                // form, so later resource strings can follow the chosen language.
                AppLanguage.ApplyCulture(opt.Language);

                // Handle argument errors BEFORE WinForms UI initialization
                if (opt.ParseErrors.Count > 0)
                {
                    // In GUI mode, argument errors are shown in the main form as an InvalidArgs
                    // decision, and the exit code then comes from ShowUiFromDecision.
                    if (opt.Mode == RunMode.Gui)
                    {
                        string msg = string.Join(Environment.NewLine, opt.ParseErrors);
                        var invalidDecision = BootstrapDecision.Show(CliExitCode.InvalidArgs, msg);

                        return ShowUiFromDecision(opt, invalidDecision);
                    }

                    // Headless / Silent: no UI
                    try
                    {
                        string msg = string.Join(Environment.NewLine, opt.ParseErrors);
                        // The errors go to both stdout and stderr, so callers that capture only
                        // one stream still see them.
                        Console.WriteLine("Invalid arguments:");
                        Console.WriteLine(msg);
                        Console.Error.WriteLine("Invalid arguments: ");
                        Console.Error.WriteLine(msg);
                    }
                    catch
                    {
                        // best effort
                    }

                    // When the output format is Json, ExitInvalidArgs also prints a payload before
                    // returning InvalidArgs.
                    return ExitInvalidArgs(opt);
                }

                // ------------------------------------------------------------
                // 2) Elevation checks / relaunch (before UI init)
                // ------------------------------------------------------------
                var elevation = new ElevationService();
                bool runningAsAdmin = elevation.IsProcessElevated();

                logger.Info("[SECURITY] Elevation check: runningAsAdmin={0} AdminMode={1}", runningAsAdmin, opt.Setup.AdminMode);

                // A relaunch is tried only when admin mode was requested and the process is not
                // already elevated.
                if (!runningAsAdmin && opt.Setup.AdminMode)
                {
                    // If the elevated relaunch starts, this non-elevated instance ends at once
                    // with NotAdmin and leaves the work to the relaunched process.
                    if (elevation.TryRelaunchAsAdmin(elevation.ReconstructArgs(args)))
                        return Exit.SetAndReturn(CliExitCode.NotAdmin);

                    // If the relaunch fails, headless mode reports without any window, while GUI
                    // and silent modes both get the elevation warning form.
                    if (opt.Mode == RunMode.Headless)
                        return ExitNotAdminHeadless(opt);

                    return ShowAdminWarningUiAndExit(
                        opt,
                        Strings.MainFormElevationRequiredWarning);
                }

                // The mode source is found by a raw prefix match, so "--mode" followed by anything
                // counts. It feeds the log line and ResolveForGui.
                bool modeFromCli = args.Any(a => a.StartsWith("--mode", StringComparison.OrdinalIgnoreCase));
                string source = modeFromCli ? "cli" : "config.json/default";
                logger.Info("[BOOT] Running mode resolved as '{0}' (source={1})", opt.Mode, source);

                // ------------------------------------------------------------
                // 3) Precheck + wizard
                // ------------------------------------------------------------
                PreRunChecksService prechecker = new PreRunChecksService();
                // The resolved values overwrite the parsed setup options before branching, so
                // later code reads the effective configuration rather than the raw arguments.
                IConfigurationService resolvedConfig = ConfigurationResolver.ResolveEffective(opt);

                opt.Setup.ProdLine = resolvedConfig.ProductLine;
                opt.Setup.ProdExtension = resolvedConfig.ProductExtension;
                opt.Setup.InstallationMode = resolvedConfig.InstallationMode;
                opt.Setup.InstallationDir = resolvedConfig.InstallationDir;

                #region switch mode

                switch (opt.Mode)
                {
                    case RunMode.Headless:
                        logger.Info("[BOOT] Initialize HEADLESS mode");

                        logger.Info(
                            "[BOOT] Effective setup options: productLine={0}, productExtension={1}, installationDir='{2}', installationMode={3}, adminModeRequested={4}, lang={5}, output={6}",
                            opt.Setup.ProdLine,
                            opt.Setup.ProdExtension,
                            opt.Setup.InstallationDir ?? "(none)",
                            opt.Setup.InstallationMode,
                            opt.Setup.AdminMode,
                            opt.Language,
                            opt.Output);

                        BootstrapDecision headlessDecision =
                            CheckExecutionService.RunAllOnce(opt, runningAsAdmin, prechecker);

                        return RunFinalizer.Finish(opt, headlessDecision, runningAsAdmin);

                    case RunMode.Gui:
                        logger.Info("[BOOT] Initialize GUI mode");

                        // If the pre-form checks ask for the UI, the decision form handles
                        // WinForms startup itself, and the normal startup below is skipped.
                        BootstrapDecision guiDecision = prechecker.PreFormChecks(opt);
                        if (guiDecision.OpenUi)
                        {
                            return ShowUiFromDecision(opt, guiDecision);
                        }

                        // 🔥 WICHTIG: jetzt erst WinForms initialisieren
                        ApplicationConfiguration.Initialize();

                        // modeFromCli is passed on so the GUI configuration can tell an explicit
                        // mode from one taken from config or a default.
                        IConfigurationService configService = ConfigurationResolver.ResolveForGui(opt, modeFromCli);

                        var model = new MainFormStartupModel
                        {
                            SilentMode = false,
                            SetupOptions = opt.Setup,
                            ModeFromCli = modeFromCli
                        };

                        var mainForm = new MainForm(configService, model);
                        System.Windows.Forms.Application.Run(mainForm);

                        // In GUI mode the exit code is whatever the form holds when
                        // Application.Run returns after it closes.
                        return Exit.SetAndReturn(mainForm.FinalExitCode);

                    case RunMode.Silent:
                    default:
                        logger.Info("[BOOT] Initialize SILENT mode");
                        BootstrapDecision silentDecision =
                            CheckExecutionService.RunAllOnce(opt, runningAsAdmin, prechecker);

                        // A silent run opens a window only when the checks end in Error. Every
                        // other result is finalized without UI.
                        if (silentDecision.ExitCode == CliExitCode.Error)
                        {
                            return ShowUiFromDecision(opt, silentDecision);
                        }

                        return RunFinalizer.Finish(opt, silentDecision, runningAsAdmin);
                }

                #endregion
                
            }
            catch (Exception ex)
            {
                // Only the message is logged here. The full exception, including the stack trace,
                // goes to stderr below.
                LogManager.GetCurrentClassLogger().Error(ex.Message);

                try
                {
                    Console.Error.WriteLine("Fatal error: " + ex);
                }
                catch
                {
                    // best effort
                }

                return Exit.SetAndReturn(CliExitCode.Error);
            }
        }

        // ============================================================
        // Helpers
        // ============================================================
        private static int ShowUiFromDecision(CliOptions opt, BootstrapDecision decision)
        {
            // Shows the main form seeded with a decision's message, required action, exit code and
            // results, then works out the exit code from the form's result and the decision.
            var logger = LogManager.GetCurrentClassLogger();

            logger.Info(
                "[UI] ShowUiFromDecision: exitCode={0}, requiredAction={1}, message={2}",
                decision.ExitCode,
                decision.RequiredAction ?? "(none)",
                decision.Message ?? "(null)");

            // WinForms is initialized here because callers reach this helper before any other
            // initialization on their path.
            ApplicationConfiguration.Initialize();

            IConfigurationService? configService = null;
            try
            {
                // modeFromCli is fixed to true on this path. If resolution throws, the error is
                // logged and the form receives a null configuration service.
                configService = ConfigurationResolver.ResolveForGui(opt, modeFromCli: true);
            }
            catch (Exception exCfg)
            {
                logger.Error(exCfg,
                    "[UI] Failed to resolve configuration for GUI. Continuing with null configService.");
            }

            var model = new MainFormStartupModel
            {
                SilentMode = false,
                StartupMessage = decision.Message,
                RequiredAction = decision.RequiredAction,
                InitialExitCode = decision.ExitCode,
                SetupOptions = opt.Setup,
                InitialResults = decision.Results
            };

            var mainForm = new MainForm(configService, model);
            System.Windows.Forms.Application.Run(mainForm);

            CliExitCode effective = mainForm.FinalExitCode;
            // A Success from the form is overridden only when the decision was an error and
            // carried no results. For example, an InvalidArgs decision with an empty Results list
            // returns InvalidArgs even if the form closes with Success, while a list with entries
            // keeps the form's Success.
            if (effective == CliExitCode.Success && Exit.IsError(decision.ExitCode))
            {
                if (decision.Results == null || decision.Results.Count == 0)
                {
                    effective = decision.ExitCode;
                }
            }

            return Exit.SetAndReturn(effective);
        }

        private static int ExitInvalidArgs(CliOptions opt)
        {
            // Used before the ElevationService instance exists, so the admin flag in the payload
            // comes from the static elevation check.
            CliExitCode code = CliExitCode.InvalidArgs;

            if (opt.Output == OutputFormat.Json)
            {
                JsonPrinter.PrintJsonResult(new CliRunPayload
                {
                    status = Exit.ToStatusText(code),
                    overallExitCode = (int)code,
                    language = opt.Language,
                    admin = ElevationService.IsProcessElevatedStatic(),
                    options = opt.Setup
                });
            }

            return Exit.SetAndReturn(code);
        }

        private static int ExitNotAdminHeadless(CliOptions opt)
        {
            // Reached only after the process was found not to be elevated, so the admin flag in
            // the payload is set to false directly.
            CliExitCode code = CliExitCode.NotAdmin;

            if (opt.Output == OutputFormat.Json)
            {
                JsonPrinter.PrintJsonResult(new CliRunPayload
                {
                    status = Exit.ToStatusText(code),
                    overallExitCode = (int)code,
                    language = opt.Language,
                    admin = false,
                    options = opt.Setup
                });
            }

            return Exit.SetAndReturn(code);
        }

        private static int ShowAdminWarningUiAndExit(CliOptions opt, string message)
        {
            // The initial code Error is only the value shown to the form. The returned code is the
            // form's FinalExitCode.
            CliExitCode code = CliExitCode.Error;
            ApplicationConfiguration.Initialize();

            var model = new MainFormStartupModel
            {
                SilentMode = false,
                InitialExitCode = code,
                StartupMessage = message,
                RequiredAction = DiagnosticFeatureKey.RunAsAdmin.ToString(),
                SetupOptions = opt.Setup
            };

            // A new ConfigurationService is used instead of the resolver, so the warning form does
            // not depend on configuration resolution succeeding.
            var defaultConfig = new ConfigurationService();

            var mainForm = new MainForm(defaultConfig, model);
            System.Windows.Forms.Application.Run(mainForm);

            return Exit.SetAndReturn(mainForm.FinalExitCode);
        }
    }
}
