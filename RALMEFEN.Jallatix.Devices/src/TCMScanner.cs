/*
 * Finds TCM gauges on the serial ports that match the TCM vendor and product ids. Each port is
 * first probed with an ASCII identification query and, only if that fails, with a binary
 * model-number request. A port that answers either probe is returned as a communication object,
 * and each probe closes the port in a finally block, so the returned objects come back closed. The
 * remaining overrides build the device with a name derived from the connection, format the model
 * string, and forward naming to TCM devices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Communication;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices
{
    public class TCMScanner : ScannerBase
    {
        /// <summary>
        /// Reads whole lines until one contains the end marker. Each failed read uses up one of
        /// five retries, and the count resets after every successful read, so only five failures in
        /// a row end the loop early. Trailing null characters are trimmed from each line.
        /// </summary>
        private string ReadResponse(ComCommunication serialPort, string endOfResponse)
        {
            var response = new StringBuilder();
            var line = string.Empty;
            var retries = 5;

            //read until end-of-file
            do
            {
                try
                {
                    line = serialPort.ReadLine();
                    response.AppendLine(line.TrimEnd('\0'));
                    retries = 5;
                }
                catch (System.Exception e)
                {
                    retries--;
                    Logger.Debug(e, "Error occured while trying to read/parse the Identification response");
                }
            } while (!line.Contains(endOfResponse) && retries > 0);
            return response.ToString();
        }

        protected override DeviceBase GetDevice(ICommunication communication)
        {
            // The doubled braces produce literal braces, so a connection of COM3 yields the name
            // "TCM-{COM3}".
            return new TCMDevice($"TCM-{{{communication.Connection.Connection}}}", communication);
        }

        protected override string GetModel(IDeviceConfiguration configuration)
        {
            // Example: a TCM configuration with model X and capacity 500 gives "X-500"; any other
            // configuration type gives an empty string.
            return configuration is TCMDeviceConfiguration deviceConfiguration
                ? deviceConfiguration.Model + "-" + deviceConfiguration.Capacity
                : string.Empty;
        }

        protected override void SetName(IDevice device, string name)
        {
            // Devices that are not TCM devices are left unnamed without an error.
            if (device is TCMDevice tcmDevice)
            {
                tcmDevice.SetDeviceName(name);
            }
        }

        public override async Task<IEnumerable<ICommunication>> ScanAsync(string[]? excludeDevices)
        {
            var tcmCommunications = new ConcurrentBag<ICommunication>();
            Logger.Debug("Begin scanning of TCM Devices...");
            // The port enumeration and the blocking serial probes, with their sleeps, run inside a
            // task-factory task that the method awaits.
            await Task.Factory.StartNew(() =>
            {
                IEnumerable<string> ports = GetPortNames(TCMDevice.VID, TCMDevice.PID).Keys;
                if (excludeDevices != null && excludeDevices.Any())
                {
                    // Excluded names are removed by exact string match against the port names.
                    ports = ports.Except(excludeDevices);
                }

                // Every candidate port uses 115200 baud, 8 data bits, no parity, no handshake, DTR
                // enabled and CRLF as the line ending.
                var ascii = ports.Select(p => new TCMComCommunication(new ComPortConnection(p, 115200)
                {
                    DtrEnable = true, DataBits = 8, Parity = Parity.None, Handshake = Handshake.None
                })
                {
                    NewLine = "\r\n"
                }).ToArray();
                Logger.Debug($"Found {ascii.Length} serial ports");

                foreach (var port in ascii)
                {
                    // Short-circuit evaluation means the binary probe only runs when the ASCII
                    // probe did not find a TCM.
                    if (TryScanAscii(port) || TryScanBinary(port))
                        tcmCommunications.Add(port);
                }
            });
            Logger.Debug($"Returning {tcmCommunications.Count} TCMs");
            // The result comes from a concurrent bag, so its order does not follow the port order.
            return tcmCommunications.ToArray();
        }

        private bool TryScanBinary(TCMComCommunication port)
        {
            var mgcFound = false;
            // Stays null if opening or sending throws before the assignment, and the finally block
            // then reports no device found.
            IResponse response = null!;
            try
            {
                Logger.Debug($"Testing {port.Connection.Connection} for a TCM connection");
                port.Open();
                port.Flush();
                Thread.Sleep(20);
                response = ModbusCommand<ETcmModbusCommand>.Execute(port, TCMDeviceConfiguration.DeviceAddress,
                    ETcmModbusCommand.ModelNumber, EAccess.Get);

                Logger.Debug($"Acknowledgement received for Identification of {port}: {response.Data}");
            }
            catch (ArgumentException e)
            {
                Logger.Debug(e, $"{port} is not recognized as a Serial Port. Exception message: {e.Message}");
            }
            catch (CommunicationException ce)
            {
                Logger.Debug(ce, $"{port} failed to open. Exception message: {ce.Message}");
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, $"{port} failed to open. Exception message: {ex.Message}");
            }
            finally
            {
                // A port counts as found when the response data, turned to a string and stripped
                // of null characters, is non-empty.
                mgcFound = !string.IsNullOrEmpty(response?.Data?.ToString()?.Trim('\0'));

                Logger.Debug($"Closing {port}");
                // The port is closed whether or not the probe succeeded or threw.
                port.Close();
            }

            return mgcFound;
        }

        private bool TryScanAscii(TCMComCommunication port)
        {
            Logger.Debug($"Testing {port.Connection.Connection} for a TCM connection");
            var mgcFound = false;
            try
            {
                port.Open();
                port.Flush();
                Thread.Sleep(20);
                //Trigger a "Data Over!" error response if there are any previous unattended data left in the port
                ClearCache(port);
                port.WriteLine("*IDN?");
                Thread.Sleep(25); //this delay is required for the TCM to reply properly
                // Up to three replies are read while none starts with "TCM"; a ReadLine exception
                // leaves the loop at once through the catch blocks instead of using a retry.
                var retries = 3;
                do
                {
                    var response = port.ReadLine();
                    Logger.Debug($"Acknowledgement received for Identification of {port}: {response}");
                    // After an "A,0" acknowledgement the identity follows on later lines, so the
                    // response is replaced by those lines, and the acknowledgement line itself is
                    // dropped before the "TCM" check.
                    if (response.Contains("A,0"))
                    {
                        //read until the EOF marker
                        response = ReadResponse(port, "EOF");
                    }

                    Logger.Debug($"The response returned from {port}: {response}");

                    mgcFound = response.StartsWith("TCM");
                    //ASCII device
                } while (--retries > 0 && !mgcFound);
            }
            catch (ArgumentException e)
            {
                Logger.Debug(e, $"{port} is not recognized as a Serial Port. Exception message: {e.Message}");
            }
            catch (CommunicationException ce)
            {
                Logger.Debug(ce, $"{port} failed to open. Exception message: {ce.Message}");
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, $"{port} failed to open. Exception message: {ex.Message}");
            }
            finally
            {
                Logger.Debug($"Closing {port}");
                port.Close();
            }

            return mgcFound;

            void ClearCache(TCMComCommunication port)
            {
                // Failures here are ignored so that a port with nothing to clear still goes on to
                // the identification query.
                try
                {
                    port.WriteLine(string.Empty);
                    Thread.Sleep(25);
                    port.ReadLine();
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
