using ReadinessCheck.Helper;
using System.Text.Json.Serialization;

namespace ReadinessCheck.Models
{
    /// <summary>
    /// Installation mode
    /// </summary>
    [JsonConverter(typeof(InstallationModeJsonConverter))] // ensures German "New/Neu" out
    public enum InstallationMode
    {
        /// <summary>
        /// New installation mode
        /// </summary>
        Neu,

        /// <summary>
        /// Update installation mode
        /// </summary>
        Update
    }
}
