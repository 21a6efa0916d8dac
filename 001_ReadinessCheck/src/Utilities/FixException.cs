namespace ReadinessCheck.Utilities;

/// <summary>
/// A fix that could not be applied, with details for the user.
/// </summary>
public class FixException : Exception
{
    public FixException(string message, string? details, Exception? inner)
        : base(message, inner)
    {
        // Details is optional extra text and may be null.
        Details = details;
    }

    public string? Details { get; }
}
