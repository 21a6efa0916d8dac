/*
 * Declares folder checks that validate a root path against one IPrinoZoFolder profile or detect
 * among candidate profiles.
 */
using ReadinessCheck.Models.Interface;

namespace ReadinessCheck.Services.Interface
{
    public interface IFolderValidatorPrinozoService
    {
        FolderValidationResult Validate(string rootPath, IPrinoZoFolder profile);

        FolderValidationResult DetectAndValidate(string rootPath, params IPrinoZoFolder[] candidates);
    }
}
