/*
 * The library interface that kiosk code subscribes to; TimeChanged is raised whenever the machine's
 * time, time zone or NTP setting changes.
 */
namespace Galdelin.Kiosk.Interfaces.DBus.Notifiers
{
    public interface ITimeChangeNotifier
    {
        event EventHandler? TimeChanged;
    }
}
