namespace ReadinessCheck.Models
{
    /// <summary>
    /// The JSON printed by a run with --out=json
    /// </summary>
    public class CliRunPayload
    {
        public string status { get; set; } = string.Empty;

        public int overallExitCode { get; set; }

        public string language { get; set; } = string.Empty;

        public bool admin { get; set; }

        public SetupOptions? options { get; set; }

        public List<CliCheckerResult>? results { get; set; }
    }

    /// <summary>
    /// One check in the JSON payload
    /// </summary>
    public class CliCheckerResult
    {
        public string name { get; set; } = string.Empty;

        public bool passed { get; set; }

        public int progress { get; set; }

        public string message { get; set; } = string.Empty;
    }
}
