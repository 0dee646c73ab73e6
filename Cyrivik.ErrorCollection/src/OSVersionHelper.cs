/*
 * Writes a four-line operating system block to the given writer: a heading, its underline,
 * Environment.OSVersion's text and whether the OS is 64-bit.
 */
using System;
using System.IO;

namespace Cyrivik.ErrorCollection
{
    public static class OSVersionHelper
    {
        public static void GetSummary(TextWriter writer)
        {
            writer.WriteLine("Operating System Information");
            writer.WriteLine("----------------------------");
            writer.WriteLine("OS Version: " + Environment.OSVersion);
            writer.WriteLine("64 Bit OS: " + Environment.Is64BitOperatingSystem);
        }
    }
}
