// Stand-in devices for the device agent (no real gauges here): starts the gauges named on the command line on
// pseudo-terminals, plugs them in through the System.Management (WMI) and Hid.Net stand-ins, and unplugs them on exit.
//   DeviceStandIn [--xp3i] [--df3] [--tcm] [--tcm-state FACT|USER|...] [--hpc DRIVE-FOLDER] [--logs N] [--verbose]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DeviceStandIn;

var options = args.ToList();
string Option(string name, string fallback)
{
    var index = options.IndexOf(name);
    return index >= 0 && index + 1 < options.Count ? options[index + 1] : fallback;
}

SerialGauge.Verbose = options.Contains("--verbose");
var gauges = new List<SerialGauge>();
if (options.Contains("--xp3i"))
    gauges.Add(new Xp3iGauge(Option("--xp3i-serial", "230615"), int.Parse(Option("--logs", "2"))));
if (options.Contains("--df3"))
    gauges.Add(new Df3Gauge(Option("--df3-serial", "23061501")));
if (options.Contains("--tcm"))
    gauges.Add(new TcmStand(Option("--tcm-serial", "TCM230601"), Option("--tcm-state", "FACT")));
var hpc = Option("--hpc", null) is { } drive ? new HpcHid(drive) : null;
if (gauges.Count == 0 && hpc == null)
{
    Console.WriteLine("Usage: DeviceStandIn [--xp3i] [--df3] [--tcm] [--tcm-state FACT|USER|...] [--hpc DRIVE-FOLDER] [--logs N] [--verbose]");
    return 1;
}

gauges.ForEach(g => g.Plug());
hpc?.Plug();
Console.WriteLine("ready");
var stop = new ManualResetEventSlim();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
gauges.ForEach(g => g.Dispose());
hpc?.Unplug();
return 0;
