namespace RALMEFEN.Devices.XP2i;

/// <summary>One EEPROM block to load into an XP2i, as the web agent receives it in JSON.</summary>
public class EEMemoryData
{
}
