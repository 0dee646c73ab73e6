using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;


namespace Cyrivik.ErrorCollection
{
    using NLog;

    /// <summary>
    /// Settings of the CrystalControl 3.0 Instrument Software
    /// </summary>
    public class CrystalControl300 : SoftwareBase
    {
        private readonly ApplicationEventLogFilter _applicationEventLogFilter = new ApplicationEventLogFilter();
        private readonly DirectoryInfo _crystalControlProgramDateDirectory =
            new DirectoryInfo(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "GarvoNia\\CrystalControl"));

        /// <summary>
        /// Initializes a new instance of the <see cref="CrystalControl300" /> class.
        /// </summary>
        public CrystalControl300()
        {
        }

        /// <summary>
        /// List of event record of the CrystalControl 3.0 Instrument Software
        /// </summary>
        public override List<EventRecord> Events => this._applicationEventLogFilter.Filter(@"CrystalControl");

        /// <summary>
        /// Identifier of the CrystalControl 3.0 Instrument Software
        /// </summary>
        public override string Id
        {
            get { return this.Name + " " + this.Version.ToString(3); }
        }

        /// <summary>
        /// Instrument Software name of the CrystalControl 3.0 Instrument Software
        /// </summary>
        public override string Name
        {
            get { return "CrystalControl"; }
        }

        /// <summary>
        /// Version number of the CrystalControl 3.0 Instrument Software
        /// </summary>
        public override Version Version
        {
            get { return new Version(3, 0, 0); }
        }

        /// <summary>
        /// Generates the error collection data of the CrystalControl 3.0 Instrument Software
        /// </summary>
        public override bool GenerateData()
        {
            // Base collection with no extra sources; failure stops all CrystalControl gathering.
            if (!this.GenerateData(null))
            {
                return false;
            }

            // Without the ProgramData folder, the firmware summary and logs are skipped and the
            // method returns false.
            if (!this._crystalControlProgramDateDirectory.Exists)
            {
                return false;
            }

            var firmware = new DirectoryInfo(
                Path.Combine(this._crystalControlProgramDateDirectory.FullName, "Firmware"));

            this.GenerateFirmwareInformation(firmware);

            // Only top-level *.log files in the ProgramData folder are listed; subfolders are not
            // searched.
            var logFiles = this._crystalControlProgramDateDirectory.GetFiles("*.log");
            // This check uses UTC on both sides, so the 30-day window is exact.
            foreach (var file in logFiles.Where(f => f.LastAccessTimeUtc >= DateTime.UtcNow.AddDays(-30)))
            {
                this.FileSystemData.Add(new FileSystemData(file, false), string.Empty);
            }

            return true;
        }

        private void GenerateFirmwareInformation(DirectoryInfo firmware)
        {
            var firmwareText = new List<string>();

            // Firmware
            if (firmware.Exists)
            {
                firmwareText.AddRange(firmware.GetFiles().Select(f => f.Name));
            }

            // Fixed temp file name; each run overwrites the last one.
            var generatedFile = Path.Combine(Path.GetTempPath(), @"CrystalControlFirmwareInfo.txt");
            using (var writer = new StreamWriter(generatedFile))
            {
                writer.WriteLine("FIRMWARE:");
                writer.WriteLine( "Directory: " + firmware.FullName );
                foreach (var f in firmwareText)
                {
                    writer.WriteLine("   " + f);
                }
            }

            this.FileSystemData.Add(new FileSystemData(new FileInfo(generatedFile), false), string.Empty);
        }
    }
}
