/*
 * Registry access addressed by hive, view and subkey path, covering single values, key existence
 * and subkey names, plus a value lookup that takes no view argument.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace ReadinessCheck.Services.Interface
{
    public interface IRegistryService
    {
        object GetValue(RegistryHive hive, RegistryView view, string subKey, string valueName);

        bool KeyExists(RegistryHive hive, RegistryView view, string subKey);

        // Bitness consideration
        object GetValueWithWowFallback(RegistryHive hive, string subKey, string valueName);
        IEnumerable<string> GetSubKeyNames(RegistryHive hive, RegistryView view, string subKey);
    }
}
