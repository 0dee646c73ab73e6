/*
 * Reply to DevicePasswordValidation, holding only whether the password check succeeded.
 */
namespace Jallatix.WebAgent.Objects.Response
{
	public class DevicePasswordValidationResponse
	{
		public bool Success { get; set; }
	}
}
