namespace ReadinessCheck.Models
{
    /// <summary>
    /// What is to be installed or updated, and where
    /// </summary>
    public class SetupOptions
    {
        public bool AdminMode { get; set; }

        public ProductLine ProdLine { get; set; }

        public ProductExtension ProdExtension { get; set; }

        public InstallationMode InstallationMode { get; set; }

        public string? InstallationDir { get; set; }

        public bool ProdLineWasProvided { get; set; }

        public bool ProdExtensionWasProvided { get; set; }

        public bool InstallationDirWasProvided { get; set; }

        public bool InstallationModeWasProvided { get; set; }
    }
}
