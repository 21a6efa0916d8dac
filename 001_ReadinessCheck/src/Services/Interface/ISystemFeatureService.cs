using ReadinessCheck.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ReadinessCheck.Services.Interface
{
    /// <summary>
    /// Service to query and change Windows Features / Optional Features status
    /// </summary>
    public interface ISystemFeatureService
    {
        /// <summary>
        /// Determines the state of the given feature (e.g., IIS-WebServer).
        /// </summary>
        /// <param name="featureName">The feature name (case-insensitive).</param>
        /// <returns>The determined feature state.</returns>
        Task<FeatureState> GetFeatureStateAsync(string featureName);

        Task<IDictionary<string, FeatureState>> GetFeatureStatesAsync(IEnumerable<string> featureNames);

        Task<bool> EnableFeatureAsync(string featureName);

        bool IsIisInstalledByRegistry();
    }
}
