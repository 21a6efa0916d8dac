/*
 * Reads the local IIS configuration through Microsoft.Web.Administration and returns site names
 * and module names as string lists. Each Try method opens its own ServerManager and disposes it
 * before returning. Any exception becomes a false result, with the exception message in error,
 * instead of being thrown. The methods share no state, so they can be called in any order.
 */
using System.ServiceProcess;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using Microsoft.Web.Administration;
using ReadinessCheck.Services.Interface;


namespace ReadinessCheck.Services
{
    public class IisService : IIisService
    {
        /// <summary>
        /// On failure, siteNames is still a non-null list, and it keeps any names that were added
        /// before the exception was raised.
        /// </summary>
        public bool TryListSites(out IList<string> siteNames, out string? error)
        {
            siteNames = new List<string>();
            error = null;

            try
            {
                using (var serverManager = new ServerManager())
                {
                    foreach (Site site in serverManager.Sites)
                    {
                        siteNames.Add(site.Name);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool TryListModules(out IList<string> moduleNames, out string? error)
        {
            moduleNames = new List<string>();
            error = null;

            try
            {
                using (var serverManager = new ServerManager())
                {
                    var config = serverManager.GetApplicationHostConfiguration();
                    // Globally registered modules are read first. Blank names are skipped, but
                    // repeated names in this section are kept as they come.
                    var globalModulesSection = config.GetSection("system.webServer/globalModules");
                    var globalModulesCollection = globalModulesSection.GetCollection();


                    foreach (var module in globalModulesCollection)
                    {
                        string? moduleName = module.GetAttributeValue("name") as string;
                        if (!string.IsNullOrWhiteSpace(moduleName))
                        {
                            moduleNames.Add(moduleName);
                        }
                    }

                    var modulesSection = config.GetSection("system.webServer/modules");
                    var modulesCollection = modulesSection.GetCollection();

                    foreach (var module in modulesCollection)
                    {
                        string? moduleName = module.GetAttributeValue("name") as string;
                        // A name from the modules section is appended only when it is not already
                        // listed. The check uses case-sensitive List.Contains, so a module found
                        // in both sections appears once, at its global position.
                        if (!string.IsNullOrEmpty(moduleName) && !moduleNames.Contains(moduleName))
                        {
                            moduleNames.Add(moduleName);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

}
