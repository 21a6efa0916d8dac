using ReadinessCheck.Models;

namespace ReadinessCheck.Services.Interface
{
    /// <summary>
    /// stores and gives access the required properties
    /// </summary>
    public interface IConfigurationService
    {
        ProductLine ProductLine { get; }
        ProductExtension ProductExtension { get; }
        InstallationMode InstallationMode { get; }
        string InstallationDir { get; }
        bool AdminMode { get; }

        ConfigurationModel Current { get; }
    }
}
