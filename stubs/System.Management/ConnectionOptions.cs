// Stand-in for the System.Management package (WMI, which this machine lacks): options of a scope; privileges need no enabling here.
namespace System.Management;

public class ConnectionOptions
{
    public bool EnablePrivileges { get; set; }
}
