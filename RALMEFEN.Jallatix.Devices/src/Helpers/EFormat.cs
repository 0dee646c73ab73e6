/*
 * Lists four data format choices: Binary, Ascii, Mixed and Hex.
 */
namespace RALMEFEN.Jallatix.Devices.Helpers
{
    public enum EFormat
    {
        Binary,
        Ascii,
        Mixed,
        Hex
    }
}
