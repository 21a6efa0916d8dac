using System;

namespace ReadinessCheck.Services.Interface
{
    public interface IInstallPathProvider
    {
        /// <summary>
        /// The registry checker uses this as the expected install root only while
        /// HasManualSelection is true.
        /// </summary>
        string CurrentPath { get; }

        /// <summary>
        /// True, wenn der Pfad aktuell vom Benutzer manuell gesetzt/überschrieben wurde.
        /// </summary>
        bool HasManualSelection { get; }

        event Action<string>? PathChanged; // ensures that it is not only set per user control, but also per internal non-user events

        bool TrySetInitialPath(string path, bool raiseEvent);
    }
}
