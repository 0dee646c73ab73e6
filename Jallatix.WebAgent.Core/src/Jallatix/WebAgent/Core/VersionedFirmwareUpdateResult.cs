/*
 * Firmware update result that also carries the version read back afterwards, null when it could
 * not be read.
 */
using RALMEFEN.Devices;

namespace Jallatix.WebAgent.Core {

    public class VersionedFirmwareUpdateResult : FirmwareUpdateResult
    {
        public string Version { get; set; }
    }
}
