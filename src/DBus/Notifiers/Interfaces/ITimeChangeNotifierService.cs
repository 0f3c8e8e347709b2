/*
 * An OS-specific notifier: the host starts and stops it as a hosted service, and kiosk code sees it
 * as ITimeChangeNotifier.
 */
using Galdelin.Kiosk.Interfaces.DBus.Notifiers;
using Microsoft.Extensions.Hosting;

namespace DBus.Notifiers.Interfaces
{
    public interface ITimeChangeNotifierService : ITimeChangeNotifier, IHostedService
    {
    }
}
