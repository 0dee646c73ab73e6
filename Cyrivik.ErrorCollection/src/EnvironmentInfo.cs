/*
 * Reports the free disk space on the framework's drive and the .NET Framework version, read from
 * the registry Release value or else from the running runtime.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Cyrivik.ErrorCollection
{
    public static class EnvironmentInfo
    {
        /// <summary>Free space in GB on the drive that holds the framework (C:\ on Windows).</summary>
        public static double GetFreeSpaceOnCDrive()
        {
            // The drive comes from the root of the core library's path, not from a fixed letter.
            var drive = new DriveInfo(Path.GetPathRoot(typeof(object).Assembly.Location));
            // Dividing bytes by 1024³ as a double gives GB, e.g. 1610612736 bytes is 1.5.
            return drive.AvailableFreeSpace / (1024.0 * 1024 * 1024);
        }

        /// <summary>The 4.5+ version from the NDP Release value, else the running CLR version.</summary>
        public static string GetInstalledDotNetFrameworkVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                if (!(key?.GetValue("Release") is int release))
                    return Environment.Version.ToString();
                // Thresholds are checked from highest down, so the first one met wins: 461900
                // returns "4.7.2".
                if (release >= 533320) return "4.8.1";
                if (release >= 528040) return "4.8";
                if (release >= 461808) return "4.7.2";
                if (release >= 461308) return "4.7.1";
                if (release >= 460798) return "4.7";
                if (release >= 394802) return "4.6.2";
                if (release >= 394254) return "4.6.1";
                if (release >= 393295) return "4.6";
                return release >= 379893 ? "4.5.2" : release >= 378675 ? "4.5.1" : "4.5";
            }
        }
    }
}
