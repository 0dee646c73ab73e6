/*
 * Finds devices and communication links by running three concrete scanners one after another: TCM,
 * then Df3, then Df2. Results are appended to one list in that order. A scanner returning null or
 * nothing adds nothing. An exception from any scanner ends the whole scan, and the scanners after
 * it never run.
 */
using RALMEFEN.Jallatix.Devices.DF2;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace RALMEFEN.Jallatix.Devices
{

    public class DeviceScanner : RALMEFEN.Devices.IScanner
    {

        /// <summary>
        /// Appends one scanner's links to the shared list; the exclude list is passed through
        /// unchanged.
        /// </summary>
        async Task RetrieveCommunications(IScanner scanner, List<ICommunication> communications, string[] excludeAddresses)
        {
            var comms = await scanner.ScanAsync(excludeAddresses);
            if (comms != null && comms.Any())
            {
                communications.AddRange(comms);
            }
        }

        /// <summary>
        /// Same as RetrieveCommunications, but for devices.
        /// </summary>
        async Task RetrieveDevices(IScanner scanner, List<IDevice> devices, string[] excludeAddresses)
        {
            var items = await scanner.ScanDevicesAsync(excludeAddresses);
            if (items != null && items.Any())
            {
                devices.AddRange(items);
            }
        }
        public async Task<IEnumerable<ICommunication>> ScanAsync(string[] excludeAddresses)
        {
            var communications = new List<ICommunication>();
            // Each scanner is awaited before the next starts, so scans never overlap.
            await RetrieveCommunications(new TCMScanner(), communications, excludeAddresses);
            await RetrieveCommunications(new Df3Scanner(), communications, excludeAddresses);
            await RetrieveCommunications(new Df2Scanner(), communications, excludeAddresses);

            return communications;
        }

        public async Task<IEnumerable<IDevice>> ScanDevicesAsync(string[] excludeAddresses)
        {
            var devices = new List<IDevice>();
            await RetrieveDevices(new TCMScanner(), devices, excludeAddresses);
            await RetrieveDevices(new Df3Scanner(), devices, excludeAddresses);
            await RetrieveDevices(new Df2Scanner(), devices, excludeAddresses);

            return devices;
        }
    }
}
