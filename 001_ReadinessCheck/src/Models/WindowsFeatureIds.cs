/*
 * Holds Windows optional-feature IDs for IIS and its management, logging, tracing, monitoring and
 * static-compression parts as string constants. They fit the featureName arguments of
 * ISystemFeatureService, whose documentation gives IIS-WebServer as an example, and keep a single
 * spelling for each ID.
 */
namespace ReadinessCheck.Models
{
    /// <summary>
    /// Central collection of Windows DISM/DeploymentInfra feature IDs.
    /// (IIS/HttpFeatures)
    /// </summary>
    public static class WindowsFeatureIds
    {
        public const string IisWebServer = "IIS-WebServer";
        public const string IisManagementTools = "IIS-WebServerManagementTools";
        public const string IisManagementConsole = "IIS-ManagementConsole";
        public const string IisManagementService = "IIS-ManagementService";
        public const string IisCustomLogging = "IIS-CustomLogging";
        public const string IisHttpTracing = "IIS-HttpTracing";
        public const string IisLoggingLibraries = "IIS-LoggingLibraries";
        public const string IisRequestMonitor = "IIS-RequestMonitor";
        public const string IisHttpCompressionStatic = "IIS-HttpCompressionStatic";
    }
}
