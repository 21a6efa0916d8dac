namespace ReadinessCheck.Models
{
    /// <summary>
    /// What config.json (beside the program) holds
    /// </summary>
    public class ConfigurationModel
    {
        public ProductLine ProductLine { get; set; }

        public ProductExtension ProductExtension { get; set; }

        public InstallationMode InstallationMode { get; set; }

        public string InstallationDir { get; set; } = string.Empty;

        public bool AdminMode { get; set; }
    }
}
