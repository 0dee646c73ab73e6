// Stand-in for the System.Management package (WMI, which this machine lacks): the serial ports that WMI reports are the
// running stand-in devices, each registered as a JSON file of its Win32_SerialPort properties in the folder named by
// the RALMEFEN_WMI_DIR environment variable (default: ralmefen-wmi in the temp folder).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.Management;

public static class StandInDevices
{
    public static string Folder => Environment.GetEnvironmentVariable("RALMEFEN_WMI_DIR") is { Length: > 0 } folder
        ? folder
        : Path.Combine(Path.GetTempPath(), "ralmefen-wmi");

    /// <summary>Plugs a serial port in (DeviceID, Caption, PNPDeviceID ...); returns the registration file.</summary>
    public static string Register(string name, IDictionary<string, string> win32SerialPort)
    {
        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, $"{Environment.ProcessId}-{name}.json");
        File.WriteAllText(file + ".tmp", $"// Stand-in device registration: {name}, a serial port of the process {Environment.ProcessId}\n" + JsonSerializer.Serialize(win32SerialPort));
        File.Move(file + ".tmp", file, true);
        return file;
    }

    /// <summary>Unplugs the port registered in the file.</summary>
    public static void Unregister(string file) => File.Delete(file);

    /// <summary>The ports of running processes, by registration file.</summary>
    internal static Dictionary<string, Dictionary<string, object>> Read()
    {
        var ports = new Dictionary<string, Dictionary<string, object>>();
        if (!Directory.Exists(Folder))
            return ports;
        foreach (var file in Directory.GetFiles(Folder, "*.json").OrderBy(f => f))
        {
            try
            {
                if (!int.TryParse(Path.GetFileName(file).Split('-')[0], out var pid) || !IsRunning(pid))
                    continue;
                var properties = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip });
                ports[file] = properties.ToDictionary(p => p.Key, p => (object)p.Value, StringComparer.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                // Unplugged while being read.
            }
        }

        return ports;
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
