namespace ReadinessCheck.Checkers.Interface
{
    public interface IInstallPathBootstrap
    {
        /// <summary>
        /// Sets the initial installation path, if not already set.
        /// </summary>
        /// <param name="path">The installation path to set.</param>
        /// <param name="raiseEvent">Whether to raise the PathChanged event.</param>
        /// <returns>True if the path was set; false if it was already set.</returns>
        bool TrySetInitialPath(string path, bool raiseEvent);
    }
}
