/*
 * Parameter categories numbered 0 to 4; None (0) is the default.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

public enum EParameter
{
	None = 0,
	Identification,
	Property,
	Constant,
	RunTime
}
