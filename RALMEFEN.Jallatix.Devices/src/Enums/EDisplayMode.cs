/*
 * Two display modes with implicit values: Normal 0, Inverted 1.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

public enum EDisplayMode
{
	Normal,
	Inverted
}
