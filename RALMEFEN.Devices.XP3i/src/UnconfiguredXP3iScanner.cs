/*
 * Finds XP3i serial ports and wraps each one in a ComCommunication that uses CRLF line endings and
 * a timeout of 60000. ScanAsync returns these links, and ScanDevicesAsync builds an
 * UnconfiguredXP3i on each one. Neither method opens a port.
 */
using RALMEFEN.Communication;
using RALMEFEN.Devices.Factory;

namespace RALMEFEN.Devices.XP3i;

public class UnconfiguredXP3iScanner : IScanner
{
    private const string NewLine = "\r\n";

    public async Task<IEnumerable<ICommunication>> ScanAsync(string[] excludeAddresses)
    {
        var ports = await XP3iComPorts.GetAsync();

        // Select is deferred, so new connection objects are created each time the returned
        // sequence is enumerated. Nothing is created before that.
        return ports.Select
        (
            port =>
            {
                var connection = new ComPortConnection(port);
                var communication = new ComCommunication(connection)
                {
                    NewLine = NewLine,
                    TimeOut = 60000
                };

                return communication;
            }
        );
    }

    public async Task<IEnumerable<IDevice>> ScanDevicesAsync(string[] excludeAddresses)
    {
        var ports = await XP3iComPorts.GetAsync();

        // The final ToList builds the devices once, so enumerating the result again yields the
        // same instances.
        return ports.Select
        (
            port =>
            {
                var connection = new ComPortConnection(port);
                var communication = new ComCommunication(connection)
                {
                    NewLine = NewLine,
                    TimeOut = 60000
                };

                return communication;
            }
        ).Select
        (
            com =>
            {
                return new UnconfiguredXP3i(com);
            }
        )
           .ToList();
    }
}
