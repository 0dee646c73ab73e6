// Example for Jallatix.WebAgent.Service's WindowsServiceController: finds the "RALMEFEN Device Agent" service and starts it with sc.exe (the
// service manager's stand-ins: stubs/ServiceProcess, with its sc.exe on PATH).
using System;
using System.Threading;
using Jallatix.WebAgent.Service;
using NLog;

LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteToConsole("  log ${level}: ${message}"));
var controller = new WindowsServiceController();
var changed = new ManualResetEventSlim();
controller.ConnectionStatusChanged += (s, e) =>
{
    Console.WriteLine($"ConnectionStatusChanged: Installed {controller.Installed}, Running {controller.Running}");
    changed.Set();
};
Console.WriteLine($"Installed {controller.Installed}, Running {controller.Running}");
Console.WriteLine("Start");
controller.Start();
if (!changed.Wait(5000))
    Console.WriteLine($"No ConnectionStatusChanged: Installed {controller.Installed}, Running {controller.Running}");
