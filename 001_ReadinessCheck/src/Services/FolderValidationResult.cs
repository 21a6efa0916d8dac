/*
 * Holds the outcome of checking a folder for a product. The Ok factory is the only path that sets
 * IsValid to true. Fail leaves IsValid false and records the names of the missing directories and
 * files.
 */
namespace ReadinessCheck.Services;

/// <summary>
/// Result of validating a folder against a PrinoZo installation profile.
/// </summary>
public class FolderValidationResult
{
    public string RootPath { get; private set; } = string.Empty;

    public string ProductName { get; private set; } = string.Empty;

    public bool IsValid { get; private set; }

    public List<string> MissingDirectories { get; private set; } = [];

    public List<string> MissingFiles { get; private set; } = [];

    public static FolderValidationResult Ok(string rootPath, string productName) =>
        new() { RootPath = rootPath, ProductName = productName, IsValid = true };

    /// <summary>
    /// Both sequences are copied with ToList, so they must not be null. Later changes to the
    /// caller's collections do not alter this result.
    /// </summary>
    public static FolderValidationResult Fail(string rootPath, string productName, IEnumerable<string> missingDirectories, IEnumerable<string> missingFiles) =>
        new()
        {
            RootPath = rootPath,
            ProductName = productName,
            MissingDirectories = missingDirectories.ToList(),
            MissingFiles = missingFiles.ToList()
        };
}
