// Stand-in for the System.Management package (WMI, which this machine lacks): watches the stand-in devices' registration
// folder every 500 ms and raises Win32_DeviceChangeEvent (EventType 2 arrival, 3 removal; as an __AggregateEvent with a
// Representative under GROUP WITHIN) or __InstanceCreationEvent/__InstanceDeletionEvent with a Win32_PnPEntity
// TargetInstance, when a device starts or stops.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace System.Management;

public class ManagementEventWatcher : IDisposable
{
    private readonly WqlQuery _query;
    private CancellationTokenSource _stop;

    public event EventArrivedEventHandler EventArrived;

    public ManagementEventWatcher(WqlEventQuery query)
    {
        _query = WqlQuery.Parse(query.QueryString);
    }

    public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query) : this(query)
    {
    }

    public void Start()
    {
        Stop();
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        var known = StandInDevices.Read();
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(500, token).ContinueWith(_ => { });
                var now = StandInDevices.Read();
                var events = Events(known, now).Where(_query.Matches).ToList();
                known = now;
                if (_query.Grouped && events.Count > 0)
                    events = new List<ManagementBaseObject> { Event("__AggregateEvent", ("NumberOfEvents", (uint)events.Count), ("Representative", events[0])) };
                foreach (var e in events.TakeWhile(_ => !token.IsCancellationRequested))
                {
                    try
                    {
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(e));
                    }
                    catch (Exception)
                    {
                        // A failing handler does not stop the watcher.
                    }
                }
            }
        });
    }

    public void Stop()
    {
        _stop?.Cancel();
        _stop = null;
    }

    public void Dispose() => Stop();

    internal static ManagementObject PnPEntity(Dictionary<string, object> port) =>
        new ManagementObject("Win32_PnPEntity", new Dictionary<string, object>
        {
            ["DeviceID"] = port.GetValueOrDefault("PNPDeviceID"),
            ["PNPDeviceID"] = port.GetValueOrDefault("PNPDeviceID"),
            ["Caption"] = port.GetValueOrDefault("Caption"),
            ["Name"] = port.GetValueOrDefault("Caption")
        });

    private IEnumerable<ManagementBaseObject> Events(Dictionary<string, Dictionary<string, object>> before, Dictionary<string, Dictionary<string, object>> after)
    {
        var added = after.Keys.Except(before.Keys).Select(k => (after[k], true));
        var removed = before.Keys.Except(after.Keys).Select(k => (before[k], false));
        foreach (var (port, arrived) in added.Concat(removed))
        {
            if (_query.ClassName.Equals("Win32_DeviceChangeEvent", StringComparison.OrdinalIgnoreCase))
                yield return Event("Win32_DeviceChangeEvent", ("EventType", (ushort)(arrived ? 2 : 3)), ("TIME_CREATED", (ulong)DateTime.UtcNow.ToFileTimeUtc()));
            else if (_query.ClassName.Equals(arrived ? "__InstanceCreationEvent" : "__InstanceDeletionEvent", StringComparison.OrdinalIgnoreCase))
                yield return Event(_query.ClassName, ("TargetInstance", PnPEntity(port)));
        }
    }

    private static ManagementBaseObject Event(string className, params (string Name, object Value)[] properties) =>
        new ManagementBaseObject(className, properties.ToDictionary(p => p.Name, p => p.Value));
}
