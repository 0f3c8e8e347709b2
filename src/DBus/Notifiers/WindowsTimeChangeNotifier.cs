/*
 * Forwards the static SystemEvents.TimeChanged notification as this instance's TimeChanged event
 * and logs each occurrence. StartAsync attaches the handler and StopAsync detaches it, so events
 * only arrive between those two calls.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using DBus.Notifiers.Interfaces;

namespace DBus.Notifiers
{
    /// <summary>
    /// Klasse zum Benachrichtigen von Änderungen der PC Zeit
    /// </summary>
    public class WindowsTimeChangeNotifier : ITimeChangeNotifierService 
    {
        /// <summary>
        /// Wird ausgelöst, wenn die Systemzeit verändert wird
        /// </summary>
        public event EventHandler? TimeChanged;

        private readonly ILogger<WindowsTimeChangeNotifier> _logger;

        public WindowsTimeChangeNotifier(ILogger<WindowsTimeChangeNotifier> logger)
        {
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting WindowsTimeChangeNotifier...");
            SystemEvents.TimeChanged += OnTimeChanged;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Stopping WindowsTimeChangeNotifier...");
            // Detaching matters because SystemEvents is static and would otherwise keep a
            // reference to this instance.
            SystemEvents.TimeChanged -= OnTimeChanged;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Tritt auf Windows auf, wenn die Systemzeit geändert wird.
        /// </summary>
        private void OnTimeChanged(object? sender, EventArgs e)
        {
            _logger.LogInformation("System time changed (Windows).");
            // The sender is replaced by this notifier, so subscribers see the same source on every
            // platform.
            TimeChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
