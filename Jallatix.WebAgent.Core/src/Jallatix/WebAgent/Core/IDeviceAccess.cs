/*
 * Per-device access control: query the status, or assign and release a device for a named
 * application.
 */
using RALMEFEN.DeviceAgent.Common;

namespace Jallatix.WebAgent.Core
{
    public interface IDeviceAccess
    {
        Task<string> GetAccessStatus(DeviceInfo device);
        Task<bool> Assign(DeviceInfo device, string application);
        Task<bool> Release(DeviceInfo device, string application);
    }
}
