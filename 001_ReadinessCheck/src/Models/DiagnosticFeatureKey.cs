namespace ReadinessCheck.Models
{
    /// <summary>
    /// Actions the main window offers for a start-up issue
    /// </summary>
    public enum DiagnosticFeatureKey
    {
        RunAsAdmin,
        OpenServices
    }
}
