/*
 * Ends the run. When JSON output is selected it prints a payload built from the decision's exit
 * code, the options and the check results, then records the code and terminates the process with
 * it.
 */
using ReadinessCheck.Models;

namespace ReadinessCheck.Services;


public static class RunFinalizer
{
    public static int Finish(CliOptions opt, BootstrapDecision decision, bool isAdmin)
    {
        var code = decision.ExitCode;

        // Payload JSON
        if (opt.Output == OutputFormat.Json)
        {
            var payload = new CliRunPayload
            {
                status = Exit.ToStatusText(code),
                overallExitCode = (int)code,
                language = opt.Language,
                admin = isAdmin,
                options = opt.Setup,
                results = decision.Results is null ? null : JsonPrinter.ToCliResults(decision.Results),
            };
            JsonPrinter.PrintJsonResult(payload);
        }

        Exit.SetAndReturn(code);
        Environment.Exit((int)code);
        // Environment.Exit does not return, so this line is only there to satisfy the signature.
        return (int)code;
    }
}
