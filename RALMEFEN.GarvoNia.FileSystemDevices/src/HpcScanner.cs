/*
 * Finds HPC units by pairing two views of the same hardware: removable drives whose
 * GarvoNia\Device.xml carries a GUID, and USB HID devices with the vendor and product ids below.
 * Each HID device is opened, asked for its serial and closed. When the serial equals a drive GUID,
 * a HidCommunication over a RemovableDriveHidConnection joins the HID id with that drive.
 * ScanDevicesAsync wraps each match in an HpcDevice.
 */
using Device.Net;
using Hid.Net.Windows;
using MoreLinq;
using NLog;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public class HpcScanner : IScanner
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        private const uint VendorId = 0x1FA2; // 8098
        private const uint ProductId1 = 0x3000;// 12288
        private const uint ProductId2 = 0x3002; // 12290

        private static readonly DebugLogger DebugLogger = new DebugLogger();
        private static readonly DebugTracer DebugTracer = new DebugTracer();

        /// <summary>
        /// Registers the Windows HID factory with the Device.Net logger and tracer once per
        /// process, before any scan reaches DeviceManager.Current.
        /// </summary>
        static HpcScanner()
        {
            WindowsHidDeviceFactory.Register(DebugLogger, DebugTracer);
        }

        /// <summary>
        /// Scans the system for connected FileSystem device.
        /// </summary>
        /// <returns>Removable drives keyed by the device GUID.</returns>
        private Dictionary<string, FileSystemInfo> ScanHpcDrive()
        {
            // A drive qualifies only if it is removable and holds GarvoNia\Device.xml with a
            // non-empty GUID. That GUID is later matched against the serial number the HID
            // interface reports.
            Dictionary<string, FileSystemInfo> hpcRemovableDrives = new Dictionary<string, FileSystemInfo>();
            var driveInfo = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable);
            driveInfo.ToList().ForEach(p =>
            {
                var deviceFile = Path.Combine(p.Name, "GarvoNia\\Device.xml");
                if (File.Exists(deviceFile))
                {
                    try
                    {
                        var deviceXml = XDocument.Load(deviceFile);
                        var guid = deviceXml.Root?.Element("GUID")?.Value;
                        if (!string.IsNullOrEmpty(guid))
                        {
                            // Add throws on a GUID already seen, so a second drive with the same
                            // GUID is logged by the catch below and skipped.
                            hpcRemovableDrives.Add(guid, new DirectoryInfo(p.Name));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Info(e, $"Cound't extract the GUID from {deviceFile}");
                    }
                }
            });
            return hpcRemovableDrives;
        }

        public async Task<IEnumerable<ICommunication>> ScanAsync(string[] excludeAddresses)
        {
            var hpcRemovableDrives = ScanHpcDrive();

            var hpcDevices = new List<ICommunication>();

            var devices = await DeviceManager.Current.GetDevicesAsync(new List<FilterDeviceDefinition>
            {
                new FilterDeviceDefinition {DeviceType = DeviceType.Usb, VendorId = VendorId, ProductId = ProductId1},
                new FilterDeviceDefinition {DeviceType = DeviceType.Usb, VendorId = VendorId, ProductId = ProductId2},
            });

            // A device matching both filters could be listed twice; keeping the first per DeviceId
            // means each one is opened only once.
            devices = devices.DistinctBy(p => p.DeviceId).ToList();
            foreach (var device in devices)
            {
                try
                {
                    await device.InitializeAsync();
                    var readResult = await device.WriteAndReadAsync(new byte[] {0x02});
                    // Strips control and other invisible characters from the reply, so a serial
                    // padded with NUL bytes, such as "ABC" followed by zeros, compares as "ABC".
                    var serialNumber = Regex.Replace(Encoding.ASCII.GetString(readResult.Data), @"\p{C}+", string.Empty);
                    // Only devices whose serial equals a drive GUID are returned; the others are
                    // just closed.
                    if (hpcRemovableDrives.ContainsKey(serialNumber))
                    {
                        var connection = new RemovableDriveHidConnection
                        {
                            Connection = device.DeviceId,
                            VendorId = (uint)device.ConnectedDeviceDefinition.VendorId.GetValueOrDefault(),
                            ProductId = (uint)device.ConnectedDeviceDefinition.ProductId.GetValueOrDefault(),
                            FileSystem = hpcRemovableDrives[serialNumber],
                        };
                        ICommunication communication = new HidCommunication(connection);
                        hpcDevices.Add(communication);
                    }
                    device.Close();
                }
                catch (Exception e)
                {
                    // A device that fails to open or answer is logged at debug level and left out
                    // of the results.
                    Logger.Debug(e, $"Device scan failed for {device}");
                }
                finally
                {
                    if (device.IsInitialized)
                        device.Close();
                }
            }
            return hpcDevices.ToArray();
        }

        public async Task<IEnumerable<RALMEFEN.Devices.IDevice>> ScanDevicesAsync(string[] excludeAddresses)
        {
            IEnumerable<ICommunication> communications = await ScanAsync(excludeAddresses);
            // Each HpcDevice reads its log folder in its constructor, so this step touches the
            // disk once per match.
            return communications.Select(device => new HpcDevice(device)).ToArray();
        }
    }
}
