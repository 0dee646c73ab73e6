/*
 * Values start at 1, so default(ELimitingMethod) matches no named member.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

public enum ELimitingMethod
{
	Setpoint = 0x01,
	Bandwidth = 0x02
}
