/*
 * The contract every readiness check follows: a display name and description, a cancellable check
 * that produces a result model, and a fix attempt whose availability CanFix reports.
 */
using ReadinessCheck.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ReadinessCheck.Checkers.Interface
{
    public interface IRequirementChecker
    {
        string Name { get; }
        string Description { get; }
        bool CanFix { get; }
        string FixInformationMessage { get; } // possibly show more info on how to fix it

        Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken = default);
        Task<FixResultModel> TryFixAsync();
    }
}
