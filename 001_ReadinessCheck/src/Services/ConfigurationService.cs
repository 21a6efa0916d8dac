/*
 * Wraps one ConfigurationModel that is fixed when the service is built. Each setting getter reads
 * straight from that model on every call, so no values are copied out of it.
 */
using ReadinessCheck.Models;
using ReadinessCheck.Services.Interface;

namespace ReadinessCheck.Services;

public class ConfigurationService : IConfigurationService
{
    /// <summary>The default values.</summary>
    public ConfigurationService()
        : this(new ConfigurationModel())
    {
    }

    public ConfigurationService(ConfigurationModel model)
    {
        // A null model is rejected here, so every getter below can read Current without a null
        // check.
        Current = model ?? throw new ArgumentNullException(nameof(model));
    }

    public ConfigurationModel Current { get; }

    public ProductLine ProductLine => Current.ProductLine;

    public ProductExtension ProductExtension => Current.ProductExtension;

    public InstallationMode InstallationMode => Current.InstallationMode;

    public string InstallationDir => Current.InstallationDir;

    public bool AdminMode => Current.AdminMode;
}
