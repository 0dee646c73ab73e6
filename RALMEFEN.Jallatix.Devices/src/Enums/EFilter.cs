/*
 * Three choices with implicit values 0 to 2 in declared order.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

public enum EFilter
{
	Reading,
	Peak,
	Filter
}
