using NLog;
using ReadinessCheck.Checkers;
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;

namespace ReadinessCheck.Services;

/// <summary>
/// Builds the checks of a setup and runs them once (headless and silent mode; the main window uses the same checks).
/// </summary>
public static class CheckExecutionService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>The checks of the setup; those that read the install path share the given provider.</summary>
    public static List<IRequirementChecker> CreateCheckers(SetupOptions setup, ObservableInstallPathService installPath)
    {
        var registry = new PrinoZoRegistryService();
        var checkers = new List<IRequirementChecker>
        {
            new DiskSpaceChecker(installPath, registry, setup.InstallationMode),
            new DotNetFrameworkChecker(),
            new EdgeChromiumChecker(),
            new PrinterChecker(),
            new RegistryEntryChecker(registry, setup.ProdLine, setup.InstallationMode, setup.InstallationDir ?? string.Empty, installPath)
        };

        if (setup.ProdExtension == ProductExtension.WithWeb)
        {
            checkers.Add(new IISChecker(new SystemFeatureService(), new IisService()));
            checkers.Add(new DotNetHostingBundleChecker());
            checkers.Add(new DotNetCoreModuleV2Checker());
        }

        return checkers;
    }

    /// <summary>Error when a check failed, Warning when all passed but one is below 100, else Success.</summary>
    public static CliExitCode ExitCodeFor(IEnumerable<RequirementCheckModel> results)
    {
        var list = results.ToList();
        if (list.Any(r => !r.Passed)) return CliExitCode.Error;
        return list.Any(r => r.Progress < 100) ? CliExitCode.Warning : CliExitCode.Success;
    }

    /// <summary>The pre-checks, then (when they pass) all checks of the setup; the results are in the decision.</summary>
    public static BootstrapDecision RunAllOnce(CliOptions opt, bool runningAsAdmin, PreRunChecksService prechecker)
    {
        var preDecision = prechecker.PreFormChecks(opt);
        if (preDecision.ExitCode != CliExitCode.Success)
        {
            Logger.Error("[CHECK] {0}", preDecision.Message);
            return preDecision;
        }

        Logger.Info("[CHECK] Running all checks (admin={0})", runningAsAdmin);
        var checkers = CreateCheckers(opt.Setup, new ObservableInstallPathService(opt.Setup.InstallationDir));
        var results = new RequirementCheckService(checkers).CheckAllAsync().GetAwaiter().GetResult();
        var code = ExitCodeFor(results.Select(r => r.Result));

        return new BootstrapDecision { ExitCode = code, Results = results };
    }
}
