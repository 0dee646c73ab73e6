/*
 * Normal, Admin and Super user levels, numbered 1 to 3; none is 0.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

public enum EDf3User
{
	Normal = 0x01,
	Admin = 0x02,
	Super = 0x03
}
