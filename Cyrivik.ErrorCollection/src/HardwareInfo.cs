/*
 * Reports host hardware as text. Each CPU query goes through CpuValue, which reads /proc/cpuinfo
 * when that file exists and otherwise the registry key of processor 0. ProcValue pulls one "name :
 * value" field out of a /proc file. Memory makes the same choice between /proc/meminfo and
 * ComputerInfo.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Cyrivik.ErrorCollection
{
    /// <summary>
    /// Reads the first processor's registry description on Windows and /proc on Linux (Mono).
    /// </summary>
    public static class HardwareInfo
    {
        private const string CpuKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";

        public static string GetPhysicalMemory()
        {
            // MemTotal is given in kB: "16314512 kB" keeps the number before the space and
            // multiplies it by 1024.
            var bytes = File.Exists("/proc/meminfo")
                ? ulong.Parse(ProcValue("/proc/meminfo", "MemTotal").Split(' ')[0]) * 1024
                : new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;
            // Binary gigabytes with two decimals, so 17179869184 bytes gives "16.00 GB", printed
            // with the current culture's decimal mark.
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        }

        public static string GetProcessorInformation() => CpuValue("ProcessorNameString", "model name");

        public static string GetCPUManufacturer() => CpuValue("VendorIdentifier", "vendor_id");

        /// <summary>
        /// Both sources give MHz, parsed with the invariant culture so that "2400.000" means 2400
        /// on any locale, which is 2.4 GHz.
        /// </summary>
        public static double GetCpuSpeedInGHz() => Convert.ToDouble(CpuValue("~MHz", "cpu MHz"), System.Globalization.CultureInfo.InvariantCulture) / 1000;

        public static string GetComputerName() => Environment.MachineName;

        private static string CpuValue(string registryName, string cpuinfoName)
        {
            // The /proc file wins whenever it exists, so the registry is read only where that file
            // is missing.
            if (File.Exists("/proc/cpuinfo"))
                return ProcValue("/proc/cpuinfo", cpuinfoName);
            using (var key = Registry.LocalMachine.OpenSubKey(CpuKey))
                return Convert.ToString(key?.GetValue(registryName), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ProcValue(string file, string name)
        {
            // The first matching line is taken, which in /proc/cpuinfo lies in processor 0's
            // block; no match gives null.
            var line = File.ReadLines(file).FirstOrDefault(l => l.Split(':')[0].Trim() == name);
            // Only the text after the first colon is kept, trimmed.
            return line?.Substring(line.IndexOf(':') + 1).Trim();
        }
    }
}
