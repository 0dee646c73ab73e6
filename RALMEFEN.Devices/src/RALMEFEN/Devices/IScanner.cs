/*
 * Searches asynchronously for channels or devices, skipping the given addresses.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RALMEFEN.Communication;

namespace RALMEFEN.Devices;

public interface IScanner
{
    Task<IEnumerable<ICommunication>> ScanAsync(string[] excludeAddresses);

    Task<IEnumerable<IDevice>> ScanDevicesAsync(string[] excludeAddresses);
}
