/*
 * Registers one OS-specific notifier as a singleton and exposes that same instance as a hosted
 * service and as ITimeChangeNotifier.
 */
using System.Runtime.InteropServices;
using Galdelin.Kiosk.Interfaces.DBus.Notifiers;
using DBus.Notifiers;
using DBus.Notifiers.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Galdelin.Kiosk.SystemTasks
{
    public static class Bootstrap
    {
        public static IServiceCollection AddDBus(this IServiceCollection services)
        {
            // Choose implementation based on OS
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                services.AddSingleton<ITimeChangeNotifierService, WindowsTimeChangeNotifier>();
            }
            else
            {
                // Any non-Windows system gets the Linux notifier, which there has only the DBus
                // path because the kernel loop starts on Linux alone.
                services.AddSingleton<ITimeChangeNotifierService, LinuxTimeChangeNotifier>();
            }

            // Register as IHostedService so the Host starts it lifecycle
            services.AddHostedService(sp => sp.GetRequiredService<ITimeChangeNotifierService>());

            // Register the library interface
            services.AddSingleton<ITimeChangeNotifier>(sp => sp.GetRequiredService<ITimeChangeNotifierService>());

            return services;
        }
    }
}
