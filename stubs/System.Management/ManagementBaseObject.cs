// Stand-in for the System.Management package (WMI, which this machine lacks): one WMI object, a class name and its properties.
using System;
using System.Collections.Generic;

namespace System.Management;

public class ManagementBaseObject : IDisposable
{
    private readonly IDictionary<string, object> _properties;

    public string ClassName { get; }

    internal ManagementBaseObject(string className, IDictionary<string, object> properties)
    {
        ClassName = className;
        _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
    }

    public object this[string propertyName] => GetPropertyValue(propertyName);

    public object GetPropertyValue(string propertyName) =>
        _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");

    internal bool HasProperty(string propertyName) => _properties.ContainsKey(propertyName);

    internal IDictionary<string, object> Properties => _properties;

    public void Dispose()
    {
    }
}
