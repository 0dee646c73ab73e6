/*
 * Writes a hardware summary to the given writer in a fixed order: a title, an underline, then one
 * labelled line for each value read from HardwareInfo.
 */
using System.IO;

namespace Cyrivik.ErrorCollection
{
    public static class HardwareInfoHelper
    {
        public static void GetSummary(TextWriter writer)
        {
            writer.WriteLine("Hardware Information");
            writer.WriteLine("----------------------------");
            writer.WriteLine(string.Format("RAM: {0}", HardwareInfo.GetPhysicalMemory()));
            writer.WriteLine(string.Format("Processor: {0}", HardwareInfo.GetProcessorInformation()));
            writer.WriteLine(string.Format("CPU Manufacturer: {0}", HardwareInfo.GetCPUManufacturer()));
            // The GHz suffix follows the speed with no space between them, so a speed of 2.5
            // prints as "CPU Speed: 2.5GHz".
            writer.WriteLine(string.Format("CPU Speed: {0}{1}", HardwareInfo.GetCpuSpeedInGHz(), "GHz"));
            writer.WriteLine(string.Format("Computer Name: {0}", HardwareInfo.GetComputerName()));
        }
    }
}
