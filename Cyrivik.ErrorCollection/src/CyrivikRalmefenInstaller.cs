using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;

namespace Cyrivik.ErrorCollection
{
    using System;

    /// <summary>
    /// Settings of the CyrivikRalmefenInstaller 1.0 Instrument Software
    /// </summary>
    public class CyrivikRalmefenInstaller : SoftwareBase
    {
        /// <summary>
        /// List of event record of the CyrivikRalmefenInstaller 1.0 Instrument Software
        /// </summary>
        public override List<EventRecord> Events { get; }

        /// <summary>
        /// Gets the installer log files in the temp folder.
        /// </summary>
        private static Dictionary<FileSystemData, string> _fsData
        {
            get
            {
                // The dictionary is rebuilt on every read, so Path.GetTempPath() is evaluated at
                // collection time.
                return InstallerLogFiles();
            }
        }

       /// <summary>
       /// Maps the temp folder to one wildcard pattern per product installer log. Each key is a
       /// separate FileSystemData instance, so the same directory can appear six times without key
       /// clashes.
       /// </summary>
       private static Dictionary<FileSystemData, string> InstallerLogFiles()
        {
            var forceTestLogFileName = "DataLoggerXP_*.log";
            var jallatixLogFileName = "Jallatix_ForceTest_*.log";
            var crystalControlLogFileName = "CrystalControl_*.log";
            var RALMEFENLogFileName = "CYRIVIK_Device_Agent_*.log";
            var nexygenLogFileName = "NexygenPlus_*.log";
            var cs2sw = "Jallatix_CS2_Software_*.log";
            // Not recursive: only installer logs directly in the temp folder are matched.
            var fsData = new Dictionary<FileSystemData, string>
                            {
                                {new FileSystemData(new DirectoryInfo(Path.GetTempPath()), false), jallatixLogFileName},
                                {new FileSystemData(new DirectoryInfo(Path.GetTempPath()), false), forceTestLogFileName},
                                {new FileSystemData(new DirectoryInfo(Path.GetTempPath()), false), crystalControlLogFileName},
                                {new FileSystemData(new DirectoryInfo(Path.GetTempPath()), false), RALMEFENLogFileName},
                                {new FileSystemData(new DirectoryInfo(Path.GetTempPath()), false), nexygenLogFileName},
                                {new FileSystemData(new DirectoryInfo(Path.GetTempPath()), false), cs2sw}
            };
            return fsData;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CyrivikRalmefenInstaller" /> class.
        /// </summary>
        public CyrivikRalmefenInstaller()
        {
        }

        /// <summary>
        /// Generates the error collection data of the CyrivikRalmefenInstaller 1.0 Instrument Software
        /// </summary>
        public override bool GenerateData()
        {
            // Events is never assigned in this class, so it stays null for this package.
            return this.GenerateData(_fsData);
        }

        /// <summary>
        /// Identifier of the CyrivikRalmefenInstaller 1.0 Instrument Software
        /// </summary>
        public override string Id
        {
            get { return this.Name + " " + this.Version.ToString(3); }
        }

        /// <summary>
        /// Instrument Software name of the CyrivikRalmefenInstaller 1.0 Instrument Software
        /// </summary>
        public override string Name
        {
            get { return "CYRIVIK RALMEFEN Installer"; }
        }

        /// <summary>
        /// Version number of the CyrivikRalmefenInstaller 1.0 Instrument Software
        /// </summary>
        public override Version Version
        {
            get { return new Version(1, 0, 0); }
        }
    }
}
