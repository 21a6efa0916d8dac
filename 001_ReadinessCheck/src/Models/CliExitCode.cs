namespace ReadinessCheck.Models
{
    public enum CliExitCode : int
    {
        Success = 0,
        Error = 1,
        Warning = 2,

        InvalidArgs = 64,      // just to group all args
        NotAdmin = 65,
        MissingConfig = 66,
    }
}
