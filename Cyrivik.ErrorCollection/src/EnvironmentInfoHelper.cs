using System;
using System.IO;

namespace Cyrivik.ErrorCollection
{
    /// <summary>
    /// Helps get the environment information
    /// </summary>
    public static class EnvironmentInfoHelper
    {
        /// <summary>
        /// Gets the summary.
        /// </summary>
        /// <param name="writer">TextWriter to set the results</param>
        public static void GetSummary(TextWriter writer)
        {
            writer.WriteLine("Environment Information");
            writer.WriteLine("----------------------------");
            // F2 formats the free space with two decimals, for example "12.35 GB".
            writer.WriteLine($"Free Space on C:\\ Drive : {EnvironmentInfo.GetFreeSpaceOnCDrive():F2} GB");
            writer.WriteLine(
                "Installed .NET Framework Version : " + EnvironmentInfo.GetInstalledDotNetFrameworkVersion());
        }
    }
}
