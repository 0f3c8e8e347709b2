/*
 * Raises TimeChanged when the Linux wall clock is set or when the time zone or NTP setting
 * changes, using two independent sources. StartAsync connects to the system bus and watches
 * timedate1 property changes, then starts a background loop that blocks on a kernel timerfd, which
 * fails when the realtime clock jumps. Both paths lead into OnTimeChanged, which logs the event
 * and shields it from handler exceptions. StopAsync and Dispose share one teardown: it cancels the
 * loop token, drops the subscription and closes the connection.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Tmds.DBus;
using System.Runtime.InteropServices;

using Galdelin.Kiosk.Utilities.Common.DBus.TimeDate;
using System.Collections.Generic;
using DBus.Notifiers.Interfaces;

namespace DBus.Notifiers
{
    /// <summary>
    /// Erkennt Zeitänderungen unter Linux.
    /// Überwacht das DBus Interface org.freedesktop.timedate1 des Systems und zusätzlich den Kernel Timer.
    /// </summary>
    public class LinuxTimeChangeNotifier : ITimeChangeNotifierService, IDisposable
    {
        public event EventHandler? TimeChanged;

        private readonly ILogger<LinuxTimeChangeNotifier> _logger;
        /// <summary>
        /// Holds the property-change watch handle so that Dispose can end it; each StartAsync call
        /// adds at most one entry.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new();
        /// <summary>
        /// Created but not opened in the constructor; StartAsync must call ConnectAsync before the
        /// proxy can be made.
        /// </summary>
        private Connection _connection;
        private ITimedate1? _proxy;
        /// <summary>
        /// Tells the kernel loop to stop; cancelling wakes a pending read, and the loop checks it
        /// once per pass, after each read returns.
        /// </summary>
        private CancellationTokenSource? _kernelMonitorCts;

        public LinuxTimeChangeNotifier(ILogger<LinuxTimeChangeNotifier> logger)
        {
            _logger = logger;
            _connection = new Connection(Address.System);
        }

        #region Linux Kernel P/Invoke 

        private const int CLOCK_REALTIME = 0;
        private const int TFD_TIMER_ABSTIME = 0x1;
        private const int TFD_TIMER_CANCEL_ON_SET = 0x2;
        private const int TFD_CLOEXEC = 0x80000;
        private const int ECANCELED = 125;

        /// <summary>
        /// The pointer-sized fields match the native long width of the libc struct in both 32-bit
        /// and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Timespec
        {
            public IntPtr tv_sec;
            public IntPtr tv_nsec;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Itimerspec
        {
            public Timespec it_interval;
            public Timespec it_value;
        }

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int timerfd_create(int clockid, int flags);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int timerfd_settime(int fd, int flags, ref Itimerspec newValue, IntPtr oldValue);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buf, UIntPtr count);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int close(int fd);

        #endregion

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _kernelMonitorCts = new CancellationTokenSource();

            // 1. Startet den DBus Listener
            try
            {
                await _connection.ConnectAsync();
                _proxy = _connection.CreateProxy<ITimedate1>(
                    "org.freedesktop.timedate1",
                    new ObjectPath("/org/freedesktop/timedate1"));

                IDisposable d = await _proxy.WatchPropertiesAsync(
                    changes =>
                    {
                        // A change set that lacks Timezone yields null, so only signals that carry
                        // the property fire the event.
                        string timezone = changes.Get<string>("Timezone");
                        if (timezone != null)
                        {
                            _logger.LogInformation(
                                "Timezone changed via DBus: {Timezone}",
                                timezone);

                            OnTimeChanged();
                        }

                        // A single signal that carries both Timezone and NTP fires TimeChanged
                        // twice, once for each property.
                        bool? ntp = changes.GetStruct<bool>("NTP");
                        if (ntp != null)
                        {
                            _logger.LogInformation(
                                "NTP configuration changed via DBus: {Enabled}",
                                ntp.Value);

                            OnTimeChanged();
                        }
                    },
                    ex =>
                    {
                        _logger.LogError(
                            ex,
                            "Error in DBus timedate1 properties subscription.");
                    });

                _subscriptions.Add(d);
            }
            catch (Exception ex)
            {
                // A bus failure is only logged; the kernel loop below still starts, so clock jumps
                // are still detected without DBus.
                _logger.LogError(
                    ex,
                    "Failed to connect to org.freedesktop.timedate1 via DBus. " +
                    "Configuration change events will not be available.");
            }

            // 2. Start den Kernel Timer
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Runs on a pool thread because read blocks until the clock jumps; the task is not
                // awaited, so StartAsync returns at once.
                Task.Run(() => MonitorKernelTimeLoop(_kernelMonitorCts.Token), CancellationToken.None);
            }
        }

        private void MonitorKernelTimeLoop(CancellationToken token)
        {
            _logger.LogInformation("Linux kernel timerfd monitoring started successfully.");

            while (!token.IsCancellationRequested)
            {
                // The descriptor is closed after every read, so each pass creates and arms a new
                // one.
                int fd = timerfd_create(CLOCK_REALTIME, TFD_CLOEXEC);
                if (fd < 0)
                {
                    _logger.LogError("Failed to create timerfd. Physical clock change detection is disabled.");
                    return;
                }

                // An absolute expiry at the largest seconds value a pointer-sized field can hold
                // (long.MaxValue in a 64-bit process, int.MaxValue in a 32-bit one) means the
                // timer never expires by itself; the read wakes when the clock is set or the token
                // is cancelled.
                long farFutureSec = Environment.Is64BitProcess ? long.MaxValue : int.MaxValue;
                var spec = new Itimerspec();
                spec.it_value.tv_sec = (IntPtr)farFutureSec;
                spec.it_value.tv_nsec = IntPtr.Zero;

                // ABSTIME ties the expiry to the realtime clock, and CANCEL_ON_SET makes a pending
                // read fail with ECANCELED when that clock is set discontinuously.
                int flags = TFD_TIMER_ABSTIME | TFD_TIMER_CANCEL_ON_SET;
                if (timerfd_settime(fd, flags, ref spec, IntPtr.Zero) < 0)
                {
                    _logger.LogError("Failed to configure timerfd.");
                    close(fd);
                    return;
                }

                // A timerfd read needs a buffer of at least eight bytes, the size of its
                // expiration counter.
                byte[] buffer = new byte[8];
                // Cancelling re-arms the timer to expire at once, so that the read returns.
                CancellationTokenRegistration wake = token.Register(() =>
                {
                    var now = new Itimerspec();
                    now.it_value.tv_nsec = (IntPtr)1;
                    timerfd_settime(fd, 0, ref now, IntPtr.Zero);
                });
                IntPtr readBytes = read(fd, buffer, (UIntPtr)buffer.Length);
                // Captured before close, because close also records its own last error and would
                // overwrite the one from read.
                int error = Marshal.GetLastWin32Error();
                wake.Dispose();
                close(fd);

                // Any other outcome, such as a successful read or a different error, starts a new
                // pass without firing the event.
                if (readBytes.ToInt64() < 0 && error == ECANCELED)
                {
                    _logger.LogInformation("System clock change/skew detected via Linux Kernel (timerfd).");
                    OnTimeChanged();
                }

                // Restart the timer
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Shared by the DBus callback and the kernel thread; catching handler exceptions keeps one
        /// failing subscriber from ending the loop thread or the bus callback.
        /// </summary>
        private void OnTimeChanged()
        {
            try
            {
                var local = DateTime.Now;
                var utc = DateTime.UtcNow;

                _logger.LogInformation(
                    "TimeChanged event fired. Local={Local}, UTC={Utc}",
                    local,
                    utc);

                TimeChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while executing TimeChanged event handler.");
            }
        }
        
        public Task StopAsync(CancellationToken cancellationToken)
        {
            Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Also reached through StopAsync; a second call finds the token source null and the list
        /// empty, so only the connection dispose runs again.
        /// </summary>
        public void Dispose()
        {
            _kernelMonitorCts?.Cancel();
            _kernelMonitorCts?.Dispose();
            _kernelMonitorCts = null;

            foreach (var d in _subscriptions)
            {
                // Errors from one handle are swallowed so that the remaining handles and the
                // connection still get disposed.
                try { d.Dispose(); } catch { }
            }
            _subscriptions.Clear();

            try
            {
                _connection?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while disposing DBus connection.");
            }
        }
    }
}
