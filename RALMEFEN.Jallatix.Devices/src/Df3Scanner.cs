/*
 * Finds DF3 gauges on serial ports. ScanAsync runs ScanAll on a background task. ScanAll lists the
 * ports that match the DF3 VID/PID, drops excluded names, and probes each port in parallel at
 * every given baud rate (only 9600 here). Df3Connection opens a port and, for non-TCM
 * communications, first stops any running test and burst mode. It then flushes, asks for the
 * device identification, and always closes the port again, returning a name or an empty string.
 * Responding ports are gathered in a concurrent dictionary keyed by that name.
 */
using NLog;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RALMEFEN.Jallatix.Devices
{
    public class Df3Scanner : ScannerBase
    {
        private readonly int _baudRate = 9600;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected override DeviceBase GetDevice(ICommunication communication)
        {
            // The device name is "DF3-" followed by the connection's own Connection string.
            return new Df3Device("DF3-" + communication.Connection.Connection, communication);
        }

        protected override void SetName(IDevice device, string name)
        {
            (device as Df3Device)?.SetDeviceName(name);
        }

        public override async Task<IEnumerable<ICommunication>> ScanAsync(string[] excludeDevices)
        {
            // Only the communications are returned; the identification names used as keys are
            // dropped.
            return (await ScanAll(excludeDevices, _baudRate)).Values.ToList();
        }

        internal string Df3Connection(ICommunication communication)
        {
            var deviceID = string.Empty;
            IResponse deviceIdentity = null;
            try
            {
                _logger.Debug($"Testing {communication.Connection.Connection} for a connection");
                communication.Open();
                // Stop commands are only sent on non-TCM communications. A failure is expected
                // when no test is running and does not end the probe.
                if (!(communication is TCMComCommunication))
                {
                    try
                    {
                        ModbusCommand<EDf3Command>.Execute(communication, Df3Configuration.DeviceAddress, EDf3Command.STOPTEST, EAccess.Set, null, null);
                        ModbusCommand<EDf3Command>.Execute(communication, Df3Configuration.DeviceAddress, EDf3Command.BURST_MODE_SEND, EAccess.Clear, null, 0);
                        _logger.Debug("Stop BURST MODE is sent...");
                    }
                    catch (System.Exception e)
                    {
                        _logger.Debug(e, "On scan and connect: Error occured while stopping the test. This could be because test isn't running");
                    }
                }

                // Discards buffered data so it is not read as the identification reply.
                communication.Flush();
                deviceIdentity = ModbusCommand<EDf3Command>.Execute(communication, Df3Configuration.DeviceAddress, EDf3Command.DEVICEIDENTIFICATION, EAccess.Get, null, 0);
            }
            catch (ArgumentException ae)
            {
                _logger.Debug(ae, $"{communication} is not recognized as a Serial Port. Exception message: {ae.Message}");
            }
            catch (CommunicationException ce)
            {
                _logger.Debug(ce, $"{communication} failed to open. Exception message: {ce.Message}");
            }
            catch (System.Exception e)
            {
                _logger.Debug(e, $"{communication} failed to open. Exception message: {e.Message}");
            }
            finally
            {
                // This runs even after an exception, but deviceIdentity is then still null, so the
                // result stays empty. For example, "DF3 1234 V1 X" has four tokens and becomes
                // "DF3 - 1234". A reply with three or fewer tokens is kept as the raw string,
                // including any NUL padding, since the trim applies only to the check.
                if (!string.IsNullOrEmpty(deviceIdentity?.Data?.ToString()?.Trim('\0')))
                {
                    deviceID = deviceIdentity.Data.ToString();
                    var data = deviceID.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (data.Count() > 3)
                    {
                        deviceID = $"{data[0]} - {data[1]}";
                    }
                }

                _logger.Debug($"Closing {communication}");
                // The port is always closed, so a returned communication must be reopened by
                // whoever uses it.
                communication.Close();
            }
            return deviceID;
        }

        /// <summary>
        /// TryAdd keeps the first entry per name. Two ports reporting the same name therefore yield
        /// only one communication, and so does a port that answers at several baud rates.
        /// </summary>
        private async Task<ConcurrentDictionary<string, ICommunication>> ScanAll(string[] excludeDevices, params int[] baudrates)
        {
            var df3Communications = new ConcurrentDictionary<string, ICommunication>();
            _logger.Debug("Fetching available serial ports.");
            // Wraps the blocking Parallel.ForEach so the awaiting caller is not blocked.
            await Task.Factory.StartNew(() =>
            {
                // to filter matching devices from GetPortNames()
                IEnumerable<string> comPorts = GetPortNames(Df3Device.VID, Df3Device.PID).Keys;
                if (excludeDevices != null && excludeDevices.Any())
                    comPorts = comPorts.Except(excludeDevices);
                System.Threading.Tasks.Parallel.ForEach(comPorts, (portName) =>
                {
                    Array.ForEach(baudrates, (baud) =>
                    {
                        // Each baud rate gets its own communication instance with an empty
                        // NewLine.
                        var comm = new ComCommunication(new ComPortConnection(portName, baud) { NewLine = string.Empty });
                        var name = Df3Connection(comm);
                        if (!string.IsNullOrEmpty(name))
                        {
                            df3Communications.TryAdd(name, comm);
                        }
                    });
                });
            });
            _logger.Debug($"Returning {df3Communications.Count} devices");
            return df3Communications;
        }
    }
}
