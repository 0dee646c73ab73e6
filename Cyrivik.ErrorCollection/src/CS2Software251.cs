/*
 * Supplies the constants that CS2LDSoftwareBase uses to collect CS2 2.5.1 data, so its Id reads
 * "Jallatix CS2 software 2.5.1". CS2Software260 derives from this class and overrides only the
 * export name, console log name and version.
 */
using System;

namespace Cyrivik.ErrorCollection
{
    using System.Diagnostics.Eventing.Reader;
    using Microsoft.Win32;

    /// <summary>
    /// Settings of the CS2 Software 2.5.1 Instrument Software
    /// </summary>
    public class CS2Software251 : CS2LDSoftwareBase
    {
        protected override string Manufacturer
        {
            get { return "Jallatix"; }
        }

        protected override string Product
        {
            get { return "CS2"; }
        }

        protected override string[] EventFilter
        {
            // Each string is searched separately, so an event containing both is listed twice.
            get { return new[] { "CS2", "CSx" }; }
        }
        

        protected override string LogFolder
        {
            get { return "CYRIVIK, Inc\\Jallatix CS2 Software\\Logs"; }
        }

        protected override string RegFolder
        {
            get { return "Jallatix\\CSX"; }
        }

        protected override string ExportName
        {
            get { return "CSX251"; }
        }

        protected override string AppKey
        {
            get
            {
                // The base class puts this key into TypeLib\{key}\1.0\0\win32 under
                // HKEY_CLASSES_ROOT. The folder of that key's default value becomes the
                // application folder.
                return @"{4128544F-9C54-4E52-BDE1-185258CBAD2B}";
            }
        }

        /// <summary>
        /// An empty name makes the base skip the temp-folder console log.
        /// </summary>
        protected override string ConsoleLogName { get { return ""; } }

        /// <summary>
        /// Version number of the CS2 Software 2.5.1 Instrument Software
        /// </summary>
        public override Version Version
        {
            get { return new Version(2, 5, 1); }
        }
    }
}
