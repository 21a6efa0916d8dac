namespace ReadinessCheck.Models
{
    /// <summary>
    /// The parsed command line
    /// </summary>
    public class CliOptions
    {
        public string Language { get; set; } = "en-GB";

        /// <summary>Gui when no --mode is given</summary>
        public RunMode Mode { get; set; } = RunMode.Gui;

        /// <summary>null: no JSON output</summary>
        public OutputFormat? Output { get; set; }

        public List<string> ParseErrors { get; } = [];

        public SetupOptions Setup { get; } = new();
    }
}
