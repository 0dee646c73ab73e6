/*
 * Builds an HPC gauge for each test from a scripted HID endpoint and a temporary folder laid out
 * as the gauge's drive. The tests check that HpcDevice reads its identity, settings, calibration
 * and data logs from the folder's XML and CSV files. They also check that it writes configuration
 * changes as new files, tells the gauge of each file over HID, and parses decimals the same way
 * under any culture.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using RALMEFEN.GarvoNia.FileSystemDevices;
using Xunit;

namespace Jallatix.Tests.Hpc;

/// <summary>
/// An HPC gauge: its HID interface a UsbGauge that reports success (byte 5), its drive a folder laid
/// out as the gauge lays it out. The device takes the drive's root from the folder's name, so the
/// folder sits in the working directory.
/// </summary>
public sealed class HpcTests : IDisposable
{
    /// <summary>
    /// A fresh name per instance. xUnit makes a new instance for each test and disposes it, so
    /// every test gets its own folder.
    /// </summary>
    private readonly string _drive = "hpc-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Product id 0x3000 here matches the connection's ProductId.
    /// </summary>
    private readonly UsbGauge _hid = new UsbGauge(0x3000, new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0 });
    private readonly HpcDevice _device;

    public HpcTests()
    {
        // Model HPC50 and serial 123 become the device name HPC50-123.
        Write(@"GarvoNia\Device.xml", "<Device><GUID>G1</GUID><Model>HPC50</Model><SerialNumber>123</SerialNumber>" +
            "<FirmwareVersion>2.0</FirmwareVersion><DataLoggerEnabled>true</DataLoggerEnabled><Modules><Module><Type>PG</Type>" +
            "<SerialNumber>9</SerialNumber><BaseUnit>PSI</BaseUnit><BaseUnitPrecision>2</BaseUnitPrecision></Module></Modules></Device>");
        Write("GarvoNia/Settings/ActiveConfiguration.xml",
            "<Settings><AutoOffTimeout>10</AutoOffTimeout><MessageStore>HI</MessageStore><PG><FilterTimeValue>0.5</FilterTimeValue></PG></Settings>");
        Write("GarvoNia/User Calibration/UserCalibration.xml",
            "<UserCalibration><Module><Type>PG</Type><Offset>1.5</Offset><Span>2</Span></Module></UserCalibration>");
        // Key,value header lines come first, then a blank line, then the column row Name,P1,P2 and
        // the data. The second Units entry, BAR, and the second sensor column, P2, belong to
        // sensor 2.
        Write(Path.Combine(@"GarvoNia\DataLog", "RUN1.csv"), "HPC50\nDate,2025-03-05\nRate,1\nRUN TAG,Pump A\n" +
            "Start,2025-03-05T09:00:00Z\nEnd,2025-03-05T10:00:00Z\nUnits,PSI,BAR\n\nName,P1,P2\n0,1,2\n");
        var connection = new RemovableDriveHidConnection
        {
            Connection = _hid.DeviceId, VendorId = 0x1FA2, ProductId = 0x3000, FileSystem = new DirectoryInfo(_drive)
        };
        // Built without Connect; the first test reads everything from the folder without
        // connecting.
        _device = new HpcDevice(new HidCommunication(connection));
    }

    private void Write(string file, string text)
    {
        var path = Path.Combine(_drive, file);
        // Creates the subfolders a path such as GarvoNia/User Calibration needs before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    public void Dispose()
    {
        _hid.Dispose();
        // Deletes the folder along with any files the tests added to it.
        Directory.Delete(_drive, true);
    }

    [Fact]
    public void DeviceIsReadFromItsDrive()
    {
        var configuration = (HpcConfiguration)_device.ReadConfiguration();
        var module = (HpcModuleConfiguration)Assert.Single(_device.AttachedDataSources).ReadConfiguration();
        var log = Assert.Single(_device.Logs);

        Assert.Equal(("HPC50-123", "2.0", true), (_device.Name, _device.FirmwareVersion, _device.DataLoggerEnabled));
        Assert.Equal((10, "HI"), (configuration.AutoOffTimeout, configuration.MessageStore));
        Assert.Equal(("PG", 2, 0.5, 1.5, 2.0), (module.Type, module.UnitPrecision, module.FilterTime, module.CalibrationOffset, module.CalibrationUserSpan));
        // Start is given with Z, so it reads as 9:00 UTC.
        Assert.Equal(("Pump A", new DateTime(2025, 3, 5, 9, 0, 0, DateTimeKind.Utc), "BAR", "P2"), (log.RunTag, log.StartTime, log.Sensor2Unit, log.Sensor2Name));
    }

    [Fact]
    public void ConfigurationChangeIsWrittenToANewFileThatTheGaugeIsToldOfOverHid()
    {
        _device.Connect();
        var configuration = (HpcConfiguration)_device.ReadConfiguration();

        // The indexer change and each setting in the XML lead to their own HID report, three in
        // all.
        configuration["AutoOffTimeout"] = new DeviceProperty("AutoOffTimeout", 30);
        configuration.WriteConfigurationFromXml("<HPC50Configuration><Settings><MessageStore>YO</MessageStore></Settings>" +
            "<UserCalibration><Module><Type>PG</Type><Offset>1</Offset></Module></UserCalibration></HPC50Configuration>");

        // Read as little-endian ints, the first four bytes of the three reports are 6, 6 and 7:
        // the two settings files, then the calibration file.
        Assert.Equal(new[] { 6, 6, 7 }, _hid.Written.Select(w => BitConverter.ToInt32(w, 0)));
        // Every report ends in a zero byte.
        Assert.All(_hid.Written, w => Assert.Equal(0, w[^1]));
        // The file name sits between the four-byte header and the trailing zero, hence offset 4
        // and length minus 5. The named file is then read from the drive to check the value it
        // holds.
        string Sent(int i, string folder, string element) => XDocument.Load(Path.Combine(_drive, "GarvoNia", folder,
            Encoding.ASCII.GetString(_hid.Written[i], 4, _hid.Written[i].Length - 5))).Descendants(element).Single().Value;
        // AutoOffTimeout 30 and MessageStore YO land in two separate settings files, and Offset 1
        // lands in a calibration file.
        Assert.Equal(("30", "YO", "1"), (Sent(0, "Settings", "AutoOffTimeout"), Sent(1, "Settings", "MessageStore"), Sent(2, "User Calibration", "Offset")));
    }

    [Fact]
    public void DecimalSettingsAreReadTheSameWhateverTheMachinesCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // German formatting uses a comma as the decimal separator, so parsing 0.5 or 1.5 with the
        // current culture would not give these values.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            // A new device is built under the changed culture, since _device was built before the
            // culture changed.
            var device = new HpcDevice(new HidCommunication(new RemovableDriveHidConnection
            {
                Connection = _hid.DeviceId, VendorId = 0x1FA2, ProductId = 0x3000, FileSystem = new DirectoryInfo(_drive)
            }));
            var module = (HpcModuleConfiguration)Assert.Single(device.AttachedDataSources).ReadConfiguration();
            Assert.Equal((0.5, 1.5), (module.FilterTime, module.CalibrationOffset));
        }
        finally
        {
            // Restores the thread's culture so that later code on this thread is not affected.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }
}
