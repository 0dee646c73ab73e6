// Stand-in for the System.Management package (WMI, which this machine lacks): the handler of a watcher's events.
namespace System.Management;

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);
