namespace ReadinessCheck.Services;

public static class LanguageArg
{
    /// <summary>The value of --lang=xx-XX, or null when it is not given.</summary>
    public static string? Parse(string[] args)
    {
        const string prefix = "--lang=";
        // The last --lang wins, whatever its case, and null entries are skipped.
        var arg = args?.LastOrDefault(a => a != null && a.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return arg?.Trim().Substring(prefix.Length).Trim().Trim('"');
    }
}
