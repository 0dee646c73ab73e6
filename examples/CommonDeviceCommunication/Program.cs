// Example for CommonDeviceCommunication: commands to a stand-in XP3i on its pseudo-terminal through CommonDeviceCommunication; the port is
// the one given, else the XP3i that WMI (its stand-in) lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using NLog;
using RALMEFEN.Communication;
using Communication = CommonDeviceCommunication.CommonDeviceCommunication;

LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteToConsole("  log ${level}: ${message}"));
var port = args.FirstOrDefault() ?? new ManagementObjectSearcher("SELECT DeviceID FROM Win32_SerialPort WHERE PNPDeviceID LIKE 'USB%VID_1FA2&PID_3003%'")
    .Get().Cast<ManagementObject>().Select(p => p["DeviceID"]?.ToString()).FirstOrDefault();
if (port == null)
{
    Console.WriteLine("No XP3i found; start one with: dotnet run --project stubs/DeviceStandIn -- --xp3i");
    return 1;
}

var device = new Communication(new ComCommunication(new ComPortConnection(port)));
device.Open();
Console.WriteLine($"XP3i on {port}");
Console.WriteLine($"?MOD -> {device.SendCommandToDevice("?MOD")}");
Console.WriteLine($"!RCL 1234 (a wrong password, refused with N, and sent once more) -> {device.SendCommandToDevice("!RCL 1234")}");
Console.WriteLine($"?GEU (lines up to EOU) -> {device.SendCommandToDeviceWithMultiLineResponse("?GEU", new List<string> { "EOU" })}");
device.Close();
return 0;
