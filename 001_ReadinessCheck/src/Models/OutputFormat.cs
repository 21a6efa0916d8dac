/*
 * Selectable output formats for results; Json is the only member.
 */
namespace ReadinessCheck.Models
{
    public enum OutputFormat
    {
        Json
    }
}
