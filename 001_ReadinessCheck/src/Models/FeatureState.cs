namespace ReadinessCheck.Models
{
    /// <summary>
    /// Represents the state of a Windows optional feature.
    /// </summary>
    public enum FeatureState
    {
        /// <summary>
        /// The state of the feature is not checked yet.
        /// </summary>
        Unknown,

        /// <summary>
        /// Feature is enabled.
        /// </summary>
        Enabled,

        /// <summary>
        /// Feature is disabled.
        /// </summary>
        Disabled,

        /// <summary>
        /// Feature is not present on the system.
        /// </summary>
        NotPresent,

        /// <summary>
        /// Feature is in the process of enabling.
        /// </summary>
        EnablePending,

        /// <summary>
        /// Feature is in the process of disabling.
        /// </summary>
        DisablePending
    }
}
