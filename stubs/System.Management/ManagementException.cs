// Stand-in for the System.Management package (WMI, which this machine lacks): a failed WMI call.
namespace System.Management;

public class ManagementException : SystemException
{
    public ManagementException(string message) : base(message)
    {
    }
}
