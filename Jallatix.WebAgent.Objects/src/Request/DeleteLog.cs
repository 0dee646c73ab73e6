/*
 * Request to delete logs from a device, carrying a DeleteAll flag, an optional log name and an
 * optional device password.
 */
using RALMEFEN.DeviceAgent.Common;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
    public class DeleteLog : IReturn<DeleteLogResponse>
    {
        public DeviceInfo DeviceInfo { get; set; }
        public bool DeleteAll { get; set; }
        public string? LogName { get; set; }
        public string? DevicePassword { get; set; }
    }
}
