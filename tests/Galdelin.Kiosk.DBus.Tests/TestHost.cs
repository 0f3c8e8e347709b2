/*
 * Points DBUS_SYSTEM_BUS_ADDRESS at a socket of this test run before any test reads it (Tmds.DBus
 * reads it once per process), so no test reaches the machine's real system bus: only the PrivateBus
 * fixture serves that socket, and outside its collection nothing listens there. Tests run one at a
 * time, because a clock set or a bus signal reaches every notifier that is alive.
 */
using System.Runtime.CompilerServices;
using Galdelin.Kiosk.Interfaces.DBus.Notifiers;
using Galdelin.Kiosk.SystemTasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galdelin.Kiosk.DBus.Tests
{
    public static class TestHost
    {
        public static readonly string BusSocket =
            Path.Combine(Path.GetTempPath(), $"kiosk-test-bus-{Environment.ProcessId}");

        [ModuleInitializer]
        internal static void PointSystemBusAtTestSocket() =>
            Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", "unix:path=" + BusSocket);

        /// <summary>
        /// Builds and starts a host as a kiosk host does: AddDBus, then a TimeChanged subscriber.
        /// </summary>
        public static async Task<IHost> StartKioskHostAsync(EventHandler onTimeChanged)
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddDBus();
            var host = builder.Build();
            host.Services.GetRequiredService<ITimeChangeNotifier>().TimeChanged += onTimeChanged;
            await host.StartAsync();
            return host;
        }
    }
}
