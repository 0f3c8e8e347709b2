/*
 * Stand-in for systemd-timedated, which can't run on machines without systemd (and whose
 * SetTimezone would rewrite the machine's /etc/localtime). It owns org.freedesktop.timedate1 on the
 * bus that Address.System names (DBUS_SYSTEM_BUS_ADDRESS) and emits PropertiesChanged with the
 * value that each SetTimezone or SetNTP call is given. It never touches the machine's time zone or
 * clock.
 */
using Tmds.DBus;

var connection = new Connection(Address.System);
await connection.ConnectAsync();
await connection.RegisterObjectAsync(new Timedated());
await connection.RegisterServiceAsync("org.freedesktop.timedate1");
await Task.Delay(Timeout.Infinite);

[DBusInterface("org.freedesktop.timedate1")]
public interface ITimedated : IDBusObject
{
    Task SetTimezoneAsync(string timezone, bool interactive);
    Task SetNTPAsync(bool enable, bool interactive);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}

class Timedated : ITimedated
{
    public event Action<PropertyChanges>? PropertiesChanged;

    public ObjectPath ObjectPath => new ObjectPath("/org/freedesktop/timedate1");

    public Task SetTimezoneAsync(string timezone, bool interactive) => Emit("Timezone", timezone);

    public Task SetNTPAsync(bool enable, bool interactive) => Emit("NTP", enable);

    public Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler) =>
        SignalWatcher.AddAsync(this, nameof(PropertiesChanged), handler);

    private Task Emit(string name, object value)
    {
        PropertiesChanged?.Invoke(PropertyChanges.ForProperty(name, value));
        return Task.CompletedTask;
    }
}
