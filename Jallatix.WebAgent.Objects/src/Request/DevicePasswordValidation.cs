/*
 * Request pairing a device with an optional password; the response reports only whether validation
 * succeeded.
 */
using RALMEFEN.DeviceAgent.Common;
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	public class DevicePasswordValidation : IReturn<DevicePasswordValidationResponse>
    {
        public DeviceInfo DeviceInfo { get; set; }
        public string? DevicePassword { get; set; }

    }
}
