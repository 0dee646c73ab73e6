/*
 * Selects which XML configuration group a Mapper-handled property belongs to.
 */
namespace RALMEFEN.GarvoNia.FileSystemDevices
{
	public enum EXmlConfiguration
	{
		Device,
		ActiveConfiguration,
		UserCalibration
	}
}
