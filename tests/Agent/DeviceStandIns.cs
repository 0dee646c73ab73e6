using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Jallatix.WebAgent.Core.DeviceManagers;

namespace Jallatix.Tests.Agent
{
    /// <summary>
    /// Runs stubs/DeviceStandIn with the given options (e.g. "--xp3i", "--df3", "--tcm") until disposed (SIGTERM to its id).
    /// Its WMI and HID registrations go to folders of this test process, named to this process and the stand-in by
    /// RALMEFEN_WMI_DIR and RALMEFEN_HID_DIR, so the agent in the tests sees only the stand-ins the tests start.
    /// </summary>
    public class DeviceStandIns : IDisposable
    {
        private static readonly string Registrations = Directory.CreateTempSubdirectory("standins-").FullName;
        private readonly List<string> _output = new List<string>();
        private readonly Process _process;

        static DeviceStandIns()
        {
            Environment.SetEnvironmentVariable("RALMEFEN_WMI_DIR", Path.Combine(Registrations, "wmi"));
            Environment.SetEnvironmentVariable("RALMEFEN_HID_DIR", Path.Combine(Registrations, "hid"));
        }

        public DeviceStandIns(params string[] options)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeviceStandIn.dll"));
            options.ToList().ForEach(info.ArgumentList.Add);
            info.Environment["RALMEFEN_WMI_DIR"] = Environment.GetEnvironmentVariable("RALMEFEN_WMI_DIR");
            info.Environment["RALMEFEN_HID_DIR"] = Environment.GetEnvironmentVariable("RALMEFEN_HID_DIR");
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) =>
            {
                lock (_output)
                    _output.Add(e.Data);
            };
            _process.BeginOutputReadLine();
            if (!WaitFor("ready", TimeSpan.FromSeconds(30)))
            {
                Dispose();
                throw new InvalidOperationException("The device stand-ins did not start: " + Output);
            }

            Settle();
        }

        /// <summary>
        /// Waits until the agent's managers have rescanned on the device-change events (WMI stand-in, every 500 ms) and no
        /// scan has run for 1.5 s: scans open the gauges' ports, which a pty, unlike a COM port, does not keep exclusive.
        /// </summary>
        public static void Settle()
        {
            Thread.Sleep(1000);
            var quiet = Stopwatch.StartNew();
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60) && quiet.Elapsed < TimeSpan.FromSeconds(1.5); Thread.Sleep(100))
                if (DeviceManager.ScanInProgress)
                    quiet.Restart();
        }

        /// <summary>What the stand-ins printed so far (each device's port, flashing, ...).</summary>
        public string Output
        {
            get
            {
                lock (_output)
                    return string.Join("\n", _output);
            }
        }

        /// <summary>Waits until the stand-ins print a line containing the text.</summary>
        public bool WaitFor(string text, TimeSpan timeout)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < timeout; Thread.Sleep(100))
            {
                lock (_output)
                    if (_output.Any(line => line != null && line.Contains(text)))
                        return true;
                if (_process.HasExited)
                    return false;
            }

            return false;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        public void Dispose()
        {
            if (!_process.HasExited)
                kill(_process.Id, 15); // SIGTERM: the stand-ins unplug their devices
            if (!_process.WaitForExit(10000))
                _process.Kill();
            _process.Dispose();
            Settle();
        }
    }
}
