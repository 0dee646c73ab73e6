/*
 * Callback contract for WMI event arrivals, flagged by whether a device was plugged in.
 */
using System.Management;

namespace RALMEFEN.Jallatix.Devices.Helpers
{ 
    public interface IUsbWatcher
{
    void OnEventArrived(EventArrivedEventArgs args, bool pluggedIn);
}
}
