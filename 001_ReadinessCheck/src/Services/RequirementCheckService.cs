/*
 * Runs each registered requirement checker one at a time, in constructor order, and returns every
 * checker paired with its result. A linked token source adds a three-minute limit for the whole
 * run on top of the caller's token and passes it to every checker. Cancellation from either source
 * ends the loop early and returns the results collected so far. Any other exception is logged,
 * written to the console and rethrown.
 */
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;
using NLog;

namespace ReadinessCheck.Services;

public class RequirementCheckService
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    
    private readonly List<IRequirementChecker> _checkers;

    public RequirementCheckService(IEnumerable<IRequirementChecker> checkers)
    {
        // Copies the sequence so later changes to the caller's collection do not alter the run.
        _checkers = new List<IRequirementChecker>(checkers);
    }

    public async Task<List<(IRequirementChecker Checker, RequirementCheckModel Result)>> CheckAllAsync(CancellationToken cancellationToken = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The limit covers all checkers together, not each one separately.
        cts.CancelAfter(TimeSpan.FromMinutes(3));
        var ct = cts.Token;

        Logger.Info("[SERVICE]  >>   START checkers");
        var results = new List<(IRequirementChecker Checker, RequirementCheckModel Result)>();
        
        try
        {
            foreach (var checker in _checkers)
            {
                // Only the caller's token is checked here; the timeout reaches a checker through
                // ct.
                cancellationToken.ThrowIfCancellationRequested();

                Logger.Info($"[CHECKER] Running: {checker.Name}...");
                var result = await checker.CheckAsync(ct).ConfigureAwait(false);
                Logger.Info($"[CHECKER] Finished: {checker.Name}. Results: Passed={result.Passed}, {result.Progress}, Message={result.Message}");

                results.Add((checker, result));
            }
            Logger.Info($"[SERVICE]  <<  STOP checkers, Count={results.Count}");
            return results;
        }
        catch (OperationCanceledException)
        {
            Logger.Warn("CheckAllAsync checks cancelled due to timeout.");
            return results;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error inside CheckAllAsync");
            Console.WriteLine(ex);
            throw;
        }
    }
}
