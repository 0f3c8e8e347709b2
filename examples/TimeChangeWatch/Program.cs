/*
 * A kiosk host in short: registers the notifier with AddDBus and writes one line for each
 * TimeChanged it raises.
 */
using Galdelin.Kiosk.Interfaces.DBus.Notifiers;
using Galdelin.Kiosk.SystemTasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddDBus();
using var host = builder.Build();
host.Services.GetRequiredService<ITimeChangeNotifier>().TimeChanged +=
    (_, _) => Console.WriteLine($"Time changed: {DateTime.Now}");
await host.RunAsync();
