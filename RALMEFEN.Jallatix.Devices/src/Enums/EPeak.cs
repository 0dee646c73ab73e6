/*
 * Three peak kinds with implicit values 0, 1 and 2.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

public enum EPeak
{
	Normal,
	Negative,
	Positive
}
