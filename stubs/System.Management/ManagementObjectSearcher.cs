// Stand-in for the System.Management package (WMI, which this machine lacks): a WQL query answered from the running
// stand-in devices (Win32_SerialPort, Win32_PnPEntity); other classes have no instances here.
using System.Collections.Generic;
using System.Linq;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    public ManagementObjectSearcher(string queryString)
    {
        _query = queryString;
    }

    public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
    {
    }

    public ManagementObjectCollection Get()
    {
        var query = WqlQuery.Parse(_query);
        var found = new List<ManagementObject>();
        if (query.ClassName.Equals("Win32_SerialPort", StringComparison.OrdinalIgnoreCase))
            found.AddRange(StandInDevices.Read().Values.Select(p => new ManagementObject("Win32_SerialPort", p)));
        else if (query.ClassName.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
            found.AddRange(StandInDevices.Read().Values.Select(ManagementEventWatcher.PnPEntity));
        return new ManagementObjectCollection(found.Where(query.Matches).Select(o => query.Select(o.ClassName, o.Properties)).ToList());
    }

    public void Dispose()
    {
    }
}
