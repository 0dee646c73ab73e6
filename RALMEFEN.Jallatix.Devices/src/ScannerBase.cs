/*
 * Base for device scanners. Subclasses supply the connection scan, device creation and device
 * naming. ScanDevicesAsync turns each found connection into a device, connects it briefly to read
 * its configuration, names it from the model, serial number and port, disconnects it and adds it
 * to the result even when any of those steps failed. GetPortNames uses a WMI query to map USB
 * serial ports with a given vendor and product id to their captions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using NLog;
using RALMEFEN.Communication;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices;

public abstract class ScannerBase : IScanner
{
    protected static Logger Logger = LogManager.GetCurrentClassLogger();

    protected abstract DeviceBase GetDevice(ICommunication communication);
    protected abstract void SetName(IDevice device, string name);

    public abstract Task<IEnumerable<ICommunication>> ScanAsync(string[] excludeAddresses);

    protected IReadOnlyDictionary<string, string> GetPortNames(string vid, string pid)
    {
        var portNames = new Dictionary<string, string>();
        // The LIKE pattern uses % wildcards around the escaped VID and PID; each matching port
        // maps to its caption, or to its own name when it has none, and a repeated port name keeps
        // the last caption found.
        var serialPorts = new ManagementObjectSearcher($"SELECT DeviceID, Caption, PNPDeviceID FROM Win32_SerialPort WHERE PNPDeviceID LIKE 'USB%VID_{EscapeWql(vid)}&PID_{EscapeWql(pid)}%'");

        using (ManagementObjectSearcher searcher = serialPorts)
        {
            foreach (ManagementObject wmi in searcher.Get())
            {
                var portName = wmi["DeviceID"]?.ToString();
                var caption = wmi["Caption"]?.ToString();

                if (!string.IsNullOrEmpty(portName))
                {
                    portNames[portName] = caption ?? portName;
                    Logger.Debug("Found device - Port: " + portName + ", Caption: " + caption);
                }
                wmi.Dispose();
            }

            return portNames;
        }
    }

    private static string EscapeWql(string value)
    {
        // Backslashes are doubled and single quotes escaped so the value cannot end the WQL string
        // literal; a null value stays null and appears as nothing in the query.
        return value?.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    protected string GetName(string model, string sNo, string comPort)
    {
        // The doubled braces print literal braces: model "A", serial "12" and port "COM3" give "A
        // 12 {COM3}".
        return $"{model} {sNo} {{{comPort}}}";
    }

    protected virtual string GetModel(IDeviceConfiguration configuration)
    {
        return configuration.Model;
    }

    public virtual async Task<IEnumerable<IDevice>> ScanDevicesAsync(string[] excludeDevices)
    {
        var connections = await ScanAsync(excludeDevices);
        var devices = new List<IDevice>();
        foreach (ICommunication connection in connections)
        {

            var device = GetDevice(connection);
            try
            {
                //Quickly connect the device to fetch the configuration and build a decent name
                device.Connect();

                IDeviceConfiguration configuration = device.ReadConfiguration();
                if (configuration != null)
                {
                    var model = GetModel(configuration);
                    // SafeGet falls back to an empty serial number, so the name is still built
                    // when reading it fails.
                    var sNo = ExtendedMeasuringDeviceBase.SafeGet(() => configuration.SerialNumber, string.Empty);
                    SetName(device, GetName(model, sNo, connection.Connection.Connection));
                }
            }
            catch (System.Exception e)
            {
                // A failure while connecting or reading the configuration is only logged; the
                // device keeps its default name and is still returned.
                Logger.Debug(e, "Error occured while retrieving TCM capacity");
            }

            // Disconnecting only when connected leaves devices that never connected untouched.
            if (device.Connected)
            {
                device.Disconnect();
            }

            devices.Add(device);
        }

        return devices.ToArray();
    }
}
