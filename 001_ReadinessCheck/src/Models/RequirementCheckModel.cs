namespace ReadinessCheck.Models
{
    /// <summary>
    /// Result of one requirement check
    /// </summary>
    public class RequirementCheckModel
    {
        public bool Passed { get; set; }

        public string Message { get; set; } = string.Empty;

        /// <summary>0..100; a passed check below 100 is a warning</summary>
        public int Progress { get; set; }
    }
}
