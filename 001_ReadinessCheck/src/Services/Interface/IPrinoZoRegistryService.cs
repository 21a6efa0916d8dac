using Microsoft.Win32;
using ReadinessCheck.Models;
using System.Collections.Generic;

namespace ReadinessCheck.Services.Interface
{
    public interface IPrinoZoRegistryService
    {
        // Backwards compatible: returns the first match across product lines (Mcc, then Mct)
        bool TryGetBasisPfad(out string basisPfad, out string usedSubKey);

        // Product-line aware query
        bool TryGetBasisPfad(ProductLine productLine, out string basisPfad, out string usedSubKey);

        // Returns all BasisPfad values for the product line and how they are found in the registry
        List<RegistryBasisPfad> GetAllBasisPfad(ProductLine productLine);

        /// <summary>
        /// The registry checker passes a match's SubKey and the value name "BasisPfad" here to
        /// build the registry path shown to the user.
        /// </summary>
        string BuildRegistryDisplayPath(string subKey, string valueName);
    }
}
