using ReadinessCheck.Models.Interface;

namespace ReadinessCheck.Services.Interface
{
    public interface IFolderValidatorPrinozoService
    {
        FolderValidationService Validate(string rootPath, IPrinoZoFolder profile);

        FolderValidationService DetectAndValidate(string rootPath, params IPrinoZoFolder[] candidates);
    }
}
