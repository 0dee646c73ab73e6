// Stand-in for the System.Management package (WMI, which this machine lacks): an instance returned by a query.
using System.Collections.Generic;

namespace System.Management;

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(string className, IDictionary<string, object> properties) : base(className, properties)
    {
    }
}
