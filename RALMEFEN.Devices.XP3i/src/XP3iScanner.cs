using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using RALMEFEN.Communication;

namespace RALMEFEN.Devices.XP3i;

/// <summary>
///     Scans for available XP3i's and provides access to them via their Scan.
/// </summary>
public class XP3iScanner : IScanner
{
    /// <summary>
    ///     Logger
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    ///     Scans the com ports for available devices and returns an enumeration of communications
    /// </summary>
    /// <param name="excludeAddresses">
    ///     The exclude addresses
    /// </param>
    /// <returns>
    ///     The <see cref="Task{IEnumerable}" />
    /// </returns>
    public Task<IEnumerable<RALMEFEN.Communication.ICommunication>> ScanAsync(string[] excludeAddresses)
    {
        var coms = new List<ComCommunication>();
        Logger.Info("Scanning for com ports");
        // Every matching port gets its own connection, and a port is kept only if XP3i.Validate
        // accepts it.
        foreach (var port in XP3iComPorts.Get())
        {
            // A failure on one port is logged and the scan moves on, so a single bad port cannot
            // stop the whole scan.
            try
            {
                var con = new ComCommunication(new ComPortConnection(port));
                if (XP3i.Validate(con))
                {
                    coms.Add(con);


                    Logger.Info("Scanned for comPorts and made new comConnection on port:" + port);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e, "Could not load XP3i from port " + port);
            }
        }

        // The scan runs synchronously and returns a completed task, and excludeAddresses is never
        // consulted.
        return Task.FromResult<IEnumerable<RALMEFEN.Communication.ICommunication>>(coms);
    }

    /// <inheritdoc />
    public Task<IEnumerable<IDevice>> ScanDevicesAsync(string[] excludeAddresses)
    {
        // This follows the same probing steps as ScanAsync, but each confirmed connection is
        // wrapped in an XP3i device.
        var devices = new List<XP3i>();

        Logger.Info("Scanning for devices");
        foreach (var port in XP3iComPorts.Get())
        {
            try
            {
                var com = new ComCommunication(new ComPortConnection(port));
                if (XP3i.Validate(com))
                {
                    devices.Add(new XP3i(com));
                    Logger.Info(
                        "Scanned Devices. Found a XP3i and made new comConnection on port:" + port);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e, "Could not load XP3i from port " + port);
            }
        }

        return Task.FromResult<IEnumerable<IDevice>>(devices);
    }
}
