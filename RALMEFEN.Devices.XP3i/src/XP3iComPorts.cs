using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace RALMEFEN.Devices.XP3i;

/// <summary>
///     Defines the <see cref="XP3iComPorts" />
/// </summary>
public static class XP3iComPorts
{
    /// <summary>
    ///     Defines the Vid
    /// </summary>
    private const string Vid = "1FA2";

    /// <summary>
    ///     Defines the Pid
    /// </summary>
    private const string Pid = "3003";

    /// <summary>
    ///     The Get.
    /// </summary>
    /// <returns>The <see cref="List{string}" />.</returns>
    public static List<string> Get()
    {
        // The VID and PID are written into the WQL string literally, so changing the Vid or Pid
        // constants alone does not change which ports match.
        var query = "SELECT DeviceID, PNPDeviceID FROM Win32_SerialPort WHERE PNPDeviceID LIKE 'USB%VID_1FA2&PID_3003%'";
        var ports = new List<string>();
        var deviceIds = new Dictionary<string, string>();


        // Disposing the searcher frees the WMI query, and each returned port object is disposed
        // after its DeviceID is read.
        using var searcher = new ManagementObjectSearcher(query);
        foreach (ManagementObject port in searcher.Get())
        {
            var deviceId = port["DeviceID"]?.ToString();

            if (!string.IsNullOrEmpty(deviceId))
            {
                ports.Add(deviceId);
            }

            port.Dispose();
        }

        // Distinct removes repeated port names so that no port is opened twice, and an empty list
        // means no matching gauge was found.
        return ports.Distinct().ToList();
    }

    /// <summary>
    ///     The GetAsync.
    /// </summary>
    /// <returns>The <see cref="Task{List}" />.</returns>
    public static async Task<List<string>> GetAsync()
    {
        // Task.Run keeps the blocking WMI query off the caller's thread.
        return await Task.Run(Get).ConfigureAwait(false);
    }
}
