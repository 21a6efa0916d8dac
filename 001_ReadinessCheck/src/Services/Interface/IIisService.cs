using System.Collections.Generic;

namespace ReadinessCheck.Services.Interface
{
    /// <summary>
    /// Provides access to IIS metadata needed for diagnostic checks.
    /// </summary>
    public interface IIisService
    {
        /// <summary>
        /// Attempts to list all site names from IIS.
        /// </summary>
        /// <param name="siteNames">When successful, contains a list of discovered site names; otherwise null.</param>
        /// <param name="error">When unsuccessful, contains a human-readable reason.</param>
        /// <returns>True if the site list could be retrieved; otherwise false.</returns>
        bool TryListSites(out IList<string> siteNames, out string error);

        /// <summary>
        /// Attempts to list all globally registered IIS modules (case-insensitive dedup).
        /// </summary>
        /// <param name="moduleNames">When successful, contains a list of module names; otherwise null.</param>
        /// <param name="error">When unsuccessful, contains a human-readable reason.</param>
        /// <returns>True if modules could be enumerated; otherwise false.</returns>
        bool TryListModules(out IList<string> moduleNames, out string error);
    }
}
