// Stand-in for the System.Management package (WMI, which this machine lacks): the result of a query.
using System.Collections;
using System.Collections.Generic;

namespace System.Management;

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> _objects;

    internal ManagementObjectCollection(List<ManagementObject> objects)
    {
        _objects = objects;
    }

    public int Count => _objects.Count;

    public IEnumerator GetEnumerator() => _objects.GetEnumerator();

    public void Dispose()
    {
    }
}
