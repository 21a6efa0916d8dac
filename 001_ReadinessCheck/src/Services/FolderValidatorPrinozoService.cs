/*
 * Checks whether a folder contains the directories and files that a profile requires, and picks
 * the best-matching profile when there are several. Validate joins each required relative name to
 * the root and records the names that do not exist. DetectAndValidate runs Validate for each
 * candidate profile and returns the first fully valid result, or else the result with the fewest
 * missing entries.
 */
using NLog;
using ReadinessCheck.Models;
using ReadinessCheck.Models.Interface;
using ReadinessCheck.Services.Interface;

namespace ReadinessCheck.Services;

public sealed class FolderValidatorPrinozoService : IFolderValidatorPrinozoService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public FolderValidationResult Validate(string rootPath, IPrinoZoFolder profile)
    {
        // root-missing special case
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            // The placeholder goes in the missing-directories list, so callers see one missing
            // entry and no missing files.
            return FolderValidationResult.Fail(rootPath ?? string.Empty, profile.ProductName, ["<root-missing>"], []);
        }

        var missingDirs = new List<string>();
        var missingFiles = new List<string>();

        foreach (var dir in profile.RequiredDirectoryNames ?? [])
        {
            var fullDir = Path.Combine(rootPath, NormalizeRel(dir));
            if (!Directory.Exists(fullDir))
            {
                // Records the name as the profile gives it, not the normalized path.
                missingDirs.Add(dir);
            }
        }

        foreach (var file in profile.RequiredFileNames ?? [])
        {
            var fullFile = Path.Combine(rootPath, NormalizeRel(file));
            if (!System.IO.File.Exists(fullFile))
            {
                missingFiles.Add(file);
            }
        }

        if (missingDirs.Count == 0 && missingFiles.Count == 0)
        {
            return FolderValidationResult.Ok(rootPath, profile.ProductName);
        }

        return FolderValidationResult.Fail(rootPath, profile.ProductName, missingDirs, missingFiles);
    }

    public FolderValidationResult DetectAndValidate(string rootPath, params IPrinoZoFolder[] candidates)
    {
        Logger.Info($"[SERVICE] FolderValidatorPrinozoService attempt to detect and validate: '{rootPath}'");
        
        if (candidates == null || candidates.Length == 0)
        {
            // When no candidates are passed, the two built-in folder profiles are tried in this
            // order.
            candidates = [ new PrinoZoFolder(), new PrinoZoTransferFolder() ];
        }

        FolderValidationResult? best = null;
        var bestScore = int.MaxValue;

        foreach (var c in candidates)
        {
            var r = Validate(rootPath, c);
            if (r.IsValid) return r;

            // Scores by total missing entries. Because the comparison is strict, a tie keeps the
            // earlier candidate: scores 3, 1, 1 select the second.
            var score = r.MissingDirectories.Count + r.MissingFiles.Count;
            if (score < bestScore)
            {
                bestScore = score;
                best = r;
            }
        }

        return best ?? FolderValidationResult.Fail(rootPath ?? string.Empty, "<unknown>", ["<root-missing>"], []);
    }

    private static string NormalizeRel(string rel)
        => rel?.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
}
