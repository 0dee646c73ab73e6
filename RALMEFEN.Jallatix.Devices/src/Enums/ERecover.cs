/*
 * Recovery targets numbered 1 to 3; no member has value 0.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

public enum ERecover
{
	Sensor = 0x01,
	Device = 0x02,
	Configuration = 0x03
}
