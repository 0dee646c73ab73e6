/*
 * Collects device-agent diagnostics. It first runs the base GenerateData step with no extra
 * entries, then checks the agent's folder under common application data. It writes a temp report
 * listing the firmware file names and whether Auth.lic exists. It also adds top-level AppLog files
 * accessed in the last 30 days to FileSystemData. It returns false, after logging, if the base
 * step fails, the agent folder is missing, or any exception occurs. Events come from Application
 * log entries whose first property contains either WebAgent string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace Cyrivik.ErrorCollection
{
    using System.Diagnostics.Eventing.Reader;
    using NLog;

    /// <summary>
    /// Settings of the CyrivikRalmefenDeviceAgent 1.0 Instrument Software
    /// </summary>
    public class CyrivikRalmefenDeviceAgent100 : SoftwareBase
    {
        private readonly ApplicationEventLogFilter _applicationEventLogFilter = new ApplicationEventLogFilter();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly DirectoryInfo _deviceAgentProgramDataDirectory = new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CYRIVIK, Inc\\RALMEFEN Device Agent"));

        /// <summary>
        /// Initializes a new instance of the <see cref="CyrivikRalmefenDeviceAgent100" /> class.
        /// </summary>
        public CyrivikRalmefenDeviceAgent100()
        {
        }

        /// <summary>
        /// List of event record of the CyrivikRalmefenDeviceAgent 1.0 Instrument Software
        /// </summary>
        public override List<EventRecord> Events => this._applicationEventLogFilter.Filter(new[] { "Jallatix.WebAgent.App", "Jallatix.WebAgent.Service" });

        /// <summary>
        /// Identifier of the CyrivikRalmefenDeviceAgent 1.0 Instrument Software
        /// </summary>
        public override string Id
        {
            // Version.ToString(3) keeps major, minor and build, so this yields "CYRIVIK RALMEFEN
            // Device Agent 1.0.0".
            get { return this.Name + " " + this.Version.ToString(3); }
        }

        /// <summary>
        /// Instrument Software name of the CyrivikRalmefenDeviceAgent 1.0 Instrument Software
        /// </summary>
        public override string Name
        {
            get { return "CYRIVIK RALMEFEN Device Agent"; }
        }

        /// <summary>
        /// Version number of the CyrivikRalmefenDeviceAgent 1.0 Instrument Software
        /// </summary>
        public override Version Version
        {
            get { return new Version(1, 0, 0); }
        }

        /// <summary>
        /// Generates the error collection data of the CyrivikRalmefenDeviceAgent 1.0 Instrument Software
        /// </summary>
        public override bool GenerateData()
        {
            try
            {
                // If the common collection step fails, nothing device-specific is gathered.
                if (!this.GenerateData((Dictionary<FileSystemData, string>)null))
                {
                    Logger.Error("Failed to generate data.");
                    return false;
                }

                // A missing root folder returns false before the firmware report is written.
                if (!this._deviceAgentProgramDataDirectory.Exists)
                {
                    Logger.Error($"The DA log directory {this._deviceAgentProgramDataDirectory} does not exist.");
                    return false;
                }

                Logger.Info("Generating relevent data for Device Agent.");

                // All three subfolder paths are built without checking them. AppLog, Firmware and
                // Data are each tested for existence only where used.
                var appLogDirectory = new DirectoryInfo(
                    Path.Combine(this._deviceAgentProgramDataDirectory.FullName, "AppLog"));
                var firmwareDirectory = new DirectoryInfo(
                    Path.Combine(this._deviceAgentProgramDataDirectory.FullName, "Firmware"));
                var dataDirectory = new DirectoryInfo(
                    Path.Combine(this._deviceAgentProgramDataDirectory.FullName, "Data"));

                Logger.Info($"{appLogDirectory}");

                // The report is produced even when Firmware and Data are missing, so the output
                // still records what was absent.
                this.GenerateFirmwareAndAuthenticationInformation(firmwareDirectory, dataDirectory);

                if (appLogDirectory.Exists)
                {
                    // GetFiles returns only the top level of AppLog, not subfolders.
                    var logFiles = appLogDirectory.GetFiles();

                    // The 30-day cut-off is based on last access, not last write, so a file that
                    // was only opened recently is still included.
                    foreach (var file in logFiles.Where(f => f.LastAccessTimeUtc >= DateTime.UtcNow.AddDays(-30)))
                    {
                        this.FileSystemData.Add(new FileSystemData(file, false), string.Empty);
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                // Entries already added to FileSystemData before the exception stay there,
                // although the caller receives false.
                Logger.Error(exception);
                return false;
            }
        }

        /// <summary>
        /// The report goes to a fixed file name in the temp folder, and StreamWriter overwrites it
        /// on every call.
        /// </summary>
        private void GenerateFirmwareAndAuthenticationInformation(DirectoryInfo firmware, DirectoryInfo data)
        {
            Logger.Info("Generating firmware and authenthication info.");
            Logger.Info($"{firmware}");
            Logger.Info($"{data}");

            var firmwareText = new List<string>();

            // Without a Firmware folder the report has only the header and directory line.
            if (firmware.Exists)
            {
                firmwareText.AddRange(firmware.GetFiles().Select(f => f.Name));
            }

            // Auth stays empty when the Data folder is missing, leaving a blank line under
            // AUTHENTICATION. A missing Auth.lic inside an existing Data folder produces the
            // warning text instead.
            var auth = string.Empty;

            if (data.Exists)
            {
                var fileToCheck = Path.Combine(data.FullName, "Auth.lic");

                auth = File.Exists(fileToCheck)
                    ? "Authorization file exists at " + fileToCheck
                    : "WARNING: NO AUTHORIZATION FILE FOUND AT " + fileToCheck;
            }

            var generatedFile = Path.Combine(Path.GetTempPath(), @"AMETEKSTCDeviceAgentFirmwareAuthorizationInfo.txt");

            using (var writer = new StreamWriter(generatedFile))
            {
                writer.WriteLine("FIRMWARE:");
                writer.WriteLine("Directory: " + firmware.FullName );

                foreach (var f in firmwareText)
                {
                    writer.WriteLine("   " + f);
                }

                // Environment.NewLine plus WriteLine's own terminator leaves a blank line between
                // the sections.
                writer.WriteLine(Environment.NewLine);
                writer.WriteLine("AUTHENTICATION:");
                writer.WriteLine("   " + auth);
            }

            // The file is added only after the using block disposes the writer, so its content is
            // flushed before collection.
            this.FileSystemData.Add(new FileSystemData(new FileInfo(generatedFile), false), "");
        }
    }
}
