/*
 * Combinable bit flags; All adds 1, 2 and 4 into 7.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

[Flags]
public enum EDf3Zero
{
	None = 0,
	PrimarySource = 1,
	Extension = 1 << 1,
	Results = 1 << 2,
	All = PrimarySource + Extension + Results
}
