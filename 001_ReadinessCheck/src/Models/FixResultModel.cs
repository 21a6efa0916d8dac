namespace ReadinessCheck.Models
{
    /// <summary>
    /// Result of a checker's fix
    /// </summary>
    public class FixResultModel
    {
        public bool Success { get; private set; }

        public string Message { get; private set; } = string.Empty;

        public string? Details { get; private set; }

        /// <summary>A page the user can open to fix it by hand (e.g. a download page)</summary>
        public string? Link { get; private set; }

        public static FixResultModel Ok(string message) => new() { Success = true, Message = message };

        public static FixResultModel Fail(string message, string? details = null, string? link = null) =>
            new() { Success = false, Message = message, Details = details, Link = link };
    }
}
