// Stand-in for the USB HID data interface of an HPC pressure calibrator (VID 1FA2, PID 3000) whose drive is a folder: the
// single byte 02 asks its ID (the GUID in GarvoNia\Device.xml, as the agent names it); other requests are [command int32][ASCII data][0] and are
// answered [command int32][0][success][0 0 0][error int32]: SetTime, UpdateActiveConfig and UpdateUserCalData (merge the
// named file of the drive into ActiveConfiguration.xml / UserCalibration.xml, then delete it), Set/DisableDatalogging
// (DataLoggerEnabled in Device.xml), FactoryUnlock, Reset, and SetSambaMode (restarts the device).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Device.Net;

namespace DeviceStandIn;

internal class HpcHid : HidHost
{
    private readonly string _drive;
    private bool _unlocked;

    public HpcHid(string drive) : base("HPC", DeviceType.Usb, 0x1FA2, 0x3000)
    {
        _drive = drive;
    }

    private string DeviceFile => new[] { @"GarvoNia\Device.xml", "GarvoNia/Device.xml" }.Select(f => Path.Combine(_drive, f)).First(File.Exists);

    protected override byte[] Received(byte[] data)
    {
        if (data.Length == 1 && data[0] == 0x02)
            return Encoding.ASCII.GetBytes(XDocument.Load(DeviceFile).Root?.Element("GUID")?.Value ?? "").Concat(new byte[8]).ToArray();
        var command = BitConverter.ToInt32(data);
        var text = Encoding.ASCII.GetString(data, 4, data.Length - 4).TrimEnd('\0', '\r', '\n');
        var error = command switch
        {
            0x03 or 0x05 => 0,
            0x06 => Merge(Path.Combine(_drive, "GarvoNia/Settings", text), Path.Combine(_drive, "GarvoNia/Settings/ActiveConfiguration.xml"), e => e.Name.LocalName),
            0x07 => Merge(Path.Combine(_drive, "GarvoNia/User Calibration", text), Path.Combine(_drive, "GarvoNia/User Calibration/UserCalibration.xml"), e => (string)e.Element("Type")),
            0x3EE or 0x3EF => DataLogging(command == 0x3EE),
            0x3E8 => Unlock(),
            0x3EB when _unlocked => Restart(),
            _ => 1
        };
        if (command == 0x3EB)
            return null;
        var reply = new byte[16];
        BitConverter.GetBytes(command).CopyTo(reply, 0);
        reply[5] = (byte)(error == 0 ? 1 : 0);
        BitConverter.GetBytes(error).CopyTo(reply, 9);
        return reply;
    }

    /// <summary>Takes the new file's values into the device's file: leaf elements by name, modules by key.</summary>
    private static int Merge(string newFile, string deviceFile, Func<XElement, string> key)
    {
        if (!File.Exists(newFile))
            return 2;
        var update = XDocument.Load(newFile).Root;
        var target = File.Exists(deviceFile) ? XDocument.Load(deviceFile) : new XDocument(new XElement(update.Name));
        foreach (var element in update.Elements())
        {
            var current = target.Root.Elements(element.Name).FirstOrDefault(e => key(e) == key(element));
            if (current == null)
                target.Root.Add(new XElement(element));
            else if (element.HasElements)
                foreach (var leaf in element.Elements())
                    current.SetElementValue(leaf.Name, leaf.Value);
            else
                current.Value = element.Value;
        }

        target.Save(deviceFile);
        File.Delete(newFile);
        return 0;
    }

    private int DataLogging(bool enabled)
    {
        var device = XDocument.Load(DeviceFile);
        device.Root.SetElementValue("DataLoggerEnabled", enabled ? "true" : "false");
        device.Save(DeviceFile);
        return 0;
    }

    private int Unlock()
    {
        _unlocked = true;
        return 0;
    }

    private int Restart()
    {
        _unlocked = false;
        Unplug();
        Task.Delay(1000).ContinueWith(_ => Plug());
        return 0;
    }
}
