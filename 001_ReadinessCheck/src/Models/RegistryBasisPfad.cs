using Microsoft.Win32;

namespace ReadinessCheck.Models
{
    /// <summary>
    /// A BasisPfad value found in the registry, and where it was found
    /// </summary>
    public class RegistryBasisPfad
    {
        public RegistryView View { get; set; }

        public string SubKey { get; set; } = string.Empty;

        public string BasisPfad { get; set; } = string.Empty;

        /// <summary>The path as Regedit shows it</summary>
        public string? FullRegistryPath { get; set; }
    }
}
