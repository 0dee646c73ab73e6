// Stand-in for the System.Management package (WMI, which this machine lacks): the event a watcher received.
namespace System.Management;

public class EventArrivedEventArgs : EventArgs
{
    public ManagementBaseObject NewEvent { get; }

    internal EventArrivedEventArgs(ManagementBaseObject newEvent)
    {
        NewEvent = newEvent;
    }
}
