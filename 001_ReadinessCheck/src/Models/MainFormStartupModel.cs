using ReadinessCheck.Checkers.Interface;

namespace ReadinessCheck.Models
{
    /// <summary>
    /// What the main window starts with
    /// </summary>
    public class MainFormStartupModel
    {
        public bool SilentMode { get; set; }

        public bool ModeFromCli { get; set; }

        public SetupOptions SetupOptions { get; set; } = new();

        /// <summary>A start-up issue to show (e.g. a process to stop)</summary>
        public string? StartupMessage { get; set; }

        /// <summary>A DiagnosticFeatureKey name: what the user is offered to do about the start-up issue</summary>
        public string? RequiredAction { get; set; }

        public CliExitCode InitialExitCode { get; set; }

        /// <summary>Results of checks already run (silent mode)</summary>
        public List<(IRequirementChecker Checker, RequirementCheckModel Result)>? InitialResults { get; set; }
    }
}
