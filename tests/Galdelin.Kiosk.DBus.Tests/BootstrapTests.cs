/*
 * Checks the wiring of AddDBus. One LinuxTimeChangeNotifier instance must come back as
 * ITimeChangeNotifierService, as the only IHostedService and as ITimeChangeNotifier, so the host
 * starts and stops the same object that kiosk code subscribes to.
 */
using DBus.Notifiers;
using DBus.Notifiers.Interfaces;
using Galdelin.Kiosk.Interfaces.DBus.Notifiers;
using Galdelin.Kiosk.SystemTasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Galdelin.Kiosk.DBus.Tests
{
    public class BootstrapTests
    {
        [Fact]
        public void AddDBusHandsOutOneLinuxNotifierUnderAllThreeTypes()
        {
            using var services = new ServiceCollection().AddLogging().AddDBus().BuildServiceProvider();

            var notifier = Assert.IsType<LinuxTimeChangeNotifier>(services.GetRequiredService<ITimeChangeNotifierService>());
            Assert.Same(notifier, Assert.Single(services.GetServices<IHostedService>()));
            Assert.Same(notifier, services.GetRequiredService<ITimeChangeNotifier>());
        }
    }
}
