/*
 * Numeric command codes with explicit values; the factory test commands sit in a separate, higher
 * range from the regular ones, so each value matters more than declaration order.
 */
namespace RALMEFEN.GarvoNia.FileSystemDevices
{
	public enum EHpcHidCommand
	{
		GetDeviceId = 0x02,
		SetTime = 0x03,
		GetScreenCapture = 0x04,
		Reset = 0x05,
		UpdateActiveConfig = 0x06,
		UpdateUserCalData = 0x07,
		GetValues = 0x0A,

		//Factory Test Commands
		FactoryUnlock = 0x3E8,
		SetCurrentConfiguration = 0x3E9,
		SetFactoryDefault = 0x3EA,
		SetSambaMode = 0x3EB,
		UpdateRemoteModuleFile = 0x3EC,
		RemoteModuleFirmwareUpgrade = 0x3ED,
		SetDatalogging = 0x3EE,
		DisableDatalogging = 0x3EF
	}
}
