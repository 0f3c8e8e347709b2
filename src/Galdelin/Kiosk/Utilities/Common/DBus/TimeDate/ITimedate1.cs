/*
 * Declares the Tmds.DBus proxy contract for the org.freedesktop.timedate1 bus interface; the
 * notifier only watches its property changes.
 */
using Tmds.DBus;

namespace Galdelin.Kiosk.Utilities.Common.DBus.TimeDate
{
    [DBusInterface("org.freedesktop.timedate1")]
    public interface ITimedate1 : IDBusObject
    {
        Task SetTimeAsync(long usecUtc, bool relative, bool interactive);
        Task SetTimezoneAsync(string timezone, bool interactive);
        Task SetNTPAsync(bool enable, bool interactive);
        /// <summary>
        /// Calls action with each PropertiesChanged batch; disposing the returned handle ends the
        /// watch.
        /// </summary>
        Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> action, Action<Exception>? onError = null);
    }
}
