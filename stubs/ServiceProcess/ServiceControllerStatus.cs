// Stand-in for the System.ServiceProcess.ServiceController package (Windows' service manager, a host these machines lack): a service's state.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }
}
