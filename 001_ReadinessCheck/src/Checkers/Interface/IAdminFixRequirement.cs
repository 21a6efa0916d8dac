/*
 * Lets a checker declare whether applying its fix needs administrator rights.
 */
namespace ReadinessCheck.Checkers.Interface
{
    public interface IAdminFixRequirement
    {
        bool RequiresElevationForFix { get; }
    }
}
