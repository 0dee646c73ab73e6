// Stand-in for the System.Management package (WMI, which this machine lacks): a WQL event query.
namespace System.Management;

public class WqlEventQuery
{
    public string QueryString { get; }

    public WqlEventQuery(string queryString)
    {
        QueryString = queryString;
    }
}
