using ReadinessCheck.Checkers.Interface;

namespace ReadinessCheck.Models
{
    /// <summary>
    /// What the start-up (pre-checks and checks) decided: open the UI, or exit with a code
    /// </summary>
    public class BootstrapDecision
    {
        public bool OpenUi { get; set; }

        public CliExitCode ExitCode { get; set; }

        public string? Message { get; set; }

        /// <summary>A DiagnosticFeatureKey name: what the UI offers the user to do</summary>
        public string? RequiredAction { get; set; }

        public List<(IRequirementChecker Checker, RequirementCheckModel Result)>? Results { get; set; }

        public static BootstrapDecision Show(CliExitCode code, string message, string? requiredAction = null) =>
            new() { OpenUi = true, ExitCode = code, Message = message, RequiredAction = requiredAction };

        public static BootstrapDecision Exit(CliExitCode code) => new() { OpenUi = false, ExitCode = code };
    }
}
