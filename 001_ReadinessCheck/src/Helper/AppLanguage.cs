using System.Globalization;
using ReadinessCheck.Resources;

namespace ReadinessCheck.Helper;

public static class AppLanguage
{
    /// <summary>
    /// Uses the given culture (e.g. "de-DE") for texts and formats; an empty or unknown name changes nothing.
    /// </summary>
    public static void ApplyCulture(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return;

        try
        {
            var culture = CultureInfo.GetCultureInfo(lang);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Strings.Culture = culture;
        }
        catch (CultureNotFoundException)
        {
            // keep the current culture
        }
    }
}
