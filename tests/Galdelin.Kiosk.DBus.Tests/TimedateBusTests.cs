/*
 * Runs a private bus (dbus-daemon) at TestHost.BusSocket and the timedate1 stand-in from
 * stubs/Timedated on it, and changes its settings through the project's own ITimedate1 proxy.
 */
using System.Diagnostics;
using DBus.Notifiers;
using Galdelin.Kiosk.Utilities.Common.DBus.TimeDate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Tmds.DBus;
using Xunit;

namespace Galdelin.Kiosk.DBus.Tests
{
    /// <summary>
    /// Shared fixture for the "private bus" collection: starts dbus-daemon on TestHost.BusSocket
    /// and the Timedated process on that bus, then hands the tests a proxy; DisposeAsync kills both
    /// processes and removes the socket.
    /// </summary>
    public sealed class PrivateBus : IAsyncLifetime
    {
        private int _busPid;
        private Process? _standIn;
        /// <summary>
        /// Address.System resolves to the test socket because TestHost's module initializer set
        /// DBUS_SYSTEM_BUS_ADDRESS before any test ran.
        /// </summary>
        private readonly Connection _connection = new Connection(Address.System);

        public ITimedate1 Timedate { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            // Removes a socket file left at this path so the daemon can bind it.
            File.Delete(TestHost.BusSocket);
            var daemon = Process.Start(new ProcessStartInfo("dbus-daemon",
                $"--session --address=unix:path={TestHost.BusSocket} --fork --print-pid") { RedirectStandardOutput = true })!;
            // With --fork the started process exits after forking, and --print-pid writes the
            // forked daemon's own pid; that pid is the one DisposeAsync kills.
            _busPid = int.Parse(daemon.StandardOutput.ReadLine()!);
            _standIn = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Timedated.dll"));

            await _connection.ConnectAsync();
            // The Timedated process registers its name on its own schedule, so the bus is polled
            // up to 100 times at 100 ms, about ten seconds, until that name is owned.
            for (int i = 0; i < 100 && !await _connection.IsServiceActiveAsync("org.freedesktop.timedate1"); i++)
            {
                await Task.Delay(100);
            }
            Timedate = _connection.CreateProxy<ITimedate1>(
                "org.freedesktop.timedate1", new ObjectPath("/org/freedesktop/timedate1"));
        }

        public Task DisposeAsync()
        {
            _connection.Dispose();
            _standIn?.Kill();
            Process.GetProcessById(_busPid).Kill();
            File.Delete(TestHost.BusSocket);
            return Task.CompletedTask;
        }
    }

    [CollectionDefinition("private bus")]
    public class PrivateBusCollection : ICollectionFixture<PrivateBus>
    {
    }

    [Collection("private bus")]
    public class TimedateBusTests(PrivateBus bus)
    {
        /// <summary>
        /// xUnit builds a new TimedateBusTests for each test, so this count starts at zero in each
        /// one.
        /// </summary>
        private int _count;

        /// <summary>
        /// Waits up to five seconds for the count to reach expected, then half a second more so that
        /// a second event for the same signal is counted too.
        /// </summary>
        private async Task<int> CountAfterSignalAsync(int expected)
        {
            for (int i = 0; i < 50 && Volatile.Read(ref _count) < expected; i++)
            {
                await Task.Delay(100);
            }
            await Task.Delay(500);
            return Volatile.Read(ref _count);
        }

        [Fact]
        public async Task TimezoneAndNtpChangesEachRaiseTimeChangedOnce()
        {
            using var host = await TestHost.StartKioskHostAsync((_, _) => Interlocked.Increment(ref _count));

            // The stub emits one PropertiesChanged per call, so each call must raise TimeChanged
            // exactly once: the count is 1 after the time zone change and 2 after the NTP change.
            await bus.Timedate.SetTimezoneAsync("Europe/Berlin", false);
            Assert.Equal(1, await CountAfterSignalAsync(1));
            await bus.Timedate.SetNTPAsync(true, false);
            Assert.Equal(2, await CountAfterSignalAsync(2));
            await host.StopAsync();
        }

        [Fact]
        public async Task StoppedHostNoLongerRaisesTimeChanged()
        {
            using var host = await TestHost.StartKioskHostAsync((_, _) => Interlocked.Increment(ref _count));
            await bus.Timedate.SetTimezoneAsync("Europe/Berlin", false);
            Assert.Equal(1, await CountAfterSignalAsync(1));

            await host.StopAsync();
            await bus.Timedate.SetTimezoneAsync("America/New_York", false);
            // After StopAsync nothing raises TimeChanged, so the wait runs its full five and a
            // half seconds and the count stays at 1.
            Assert.Equal(1, await CountAfterSignalAsync(2));
        }
    }

    public class UnreachableBusTests
    {
        [Fact]
        public async Task StartAsyncLogsTheConnectErrorAndGoesOn()
        {
            // This class is outside the "private bus" collection, so nothing listens on the test
            // socket; StartAsync must still return, and it must log the connect failure as an
            // error together with its exception.
            var logger = new FakeLogger<LinuxTimeChangeNotifier>();
            using var notifier = new LinuxTimeChangeNotifier(logger);

            await notifier.StartAsync(CancellationToken.None);

            Assert.Contains(logger.Collector.GetSnapshot(), r => r.Level == LogLevel.Error && r.Exception != null);
        }
    }
}
