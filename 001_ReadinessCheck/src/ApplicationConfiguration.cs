using System.Windows.Forms;

namespace ReadinessCheck;

/// <summary>
/// WinForms start-up settings (.NET Framework generates none).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
