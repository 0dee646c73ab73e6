// Stand-in for the System.Management package (WMI, which this machine lacks): a WMI namespace; the stand-in has only root\cimv2.
namespace System.Management;

public class ManagementScope
{
    public ConnectionOptions Options { get; set; } = new ConnectionOptions();

    public ManagementScope(string path)
    {
    }
}
