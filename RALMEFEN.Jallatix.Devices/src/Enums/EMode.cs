/*
 * Seven modes numbered 0 to 6 by order; reordering changes values.
 */
namespace RALMEFEN.Jallatix.Devices.Enums;

public enum EMode
{
	Normal,
	TensionPeak,
	CompressionPeak,
	TensionBreak,
	CompressionBreak,
	LoadAverage,
	ContactClosure
}
