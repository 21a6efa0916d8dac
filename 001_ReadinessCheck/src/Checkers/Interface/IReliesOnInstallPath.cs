namespace ReadinessCheck.Checkers.Interface
{
    /// <summary>
    /// Marks a checker whose result depends on the installation path: it runs again when the path changes.
    /// </summary>
    public interface IReliesOnInstallPath
    {
    }
}
