/*
 * Holds the configuration of a device whose files are reached through a removable drive, with all
 * paths built from the connection's FileSystem.Name. Construction reads the device file for
 * identity and attached modules and attaches those modules to the device. It then reads the active
 * configuration and the user calibration, both of which look modules up by Type. Each write builds
 * XML, saves it to a randomly named file in its target's folder and only then sends the device a
 * command carrying the bare file name. The class also toggles data logging and runs a firmware
 * update through SambaDevice.
 */
using System;
using RALMEFEN.Devices;
using System.Xml.Linq;
using System.Linq;
using System.IO;
using System.Xml;
using System.Threading.Tasks;
using System.Threading;
using RALMEFEN.Communication;
using NLog;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public class HpcConfiguration : DeviceConfiguration
    {
        /// <summary>
        /// Uses the same name as the base class logger, so code in this class logs under this
        /// class's own logger.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every file path depends on this device's connection being an IRemovableDrive; otherwise
        /// each cast throws InvalidCastException.
        /// </summary>
        private readonly HpcDevice _hpcDevice;

        [Configure(true)]
        public string PartNumber { get; private set; }

        [Configure(true)]
        public bool DataLoggerEnabled { get; private set; }

        /// <summary>
        /// Reported as constant in Properties and, like the other Device-type members, cannot be
        /// set through the indexer.
        /// </summary>
        [Configure(true, isConstant: true)]
        public string SettingFileLocation { get; private set; }

        /// <summary>
        /// Settable and typed ActiveConfiguration, so setting it through the indexer rewrites and
        /// resends the whole active configuration.
        /// </summary>
        [Configure(EXmlConfiguration.ActiveConfiguration, true, true)]
        public int AutoOffTimeout { get; set; }

        [Configure(EXmlConfiguration.ActiveConfiguration, true, true)]
        public string MessageStore { get; set; }

        [Configure(EXmlConfiguration.ActiveConfiguration, true, true)]
        public DateTime CalibrationDate { get; set; }

        [Configure(EXmlConfiguration.ActiveConfiguration, true, true)]
        public DateTime CalibrationDue { get; set; }

        [Configure(EXmlConfiguration.ActiveConfiguration, true, true)]
        public int CalibrationWarningDays { get; set; }

        [Configure(EXmlConfiguration.ActiveConfiguration, true, true)]
        public int CalibrationWarningType { get; set; }

        public HpcConfiguration(HpcDevice device)
        {
            _hpcDevice = device;
                
            // Set before the file reads; LoadConfigurations assigns no Unit of its own to this
            // object.
            Unit = "PSI";

            // Runs file reads inside the constructor, so a missing device file makes construction
            // throw.
            LoadConfigurations();
        }

        /// <summary>
        /// Example: with root E:\ and ActiveConfiguration, the target folder is
        /// E:\GarvoNia\Settings and the result is a random name there ending in .xml, so the live
        /// file itself is not written here.
        /// </summary>
        private string GetTempFileName(EXmlConfiguration xmlConfigurationType)
        {
            string deviceConfig;

            switch (xmlConfigurationType)
            {
                case EXmlConfiguration.ActiveConfiguration:
                    deviceConfig = DeviceConfiguration.ActiveConfigurationFile;
                    break;
                case EXmlConfiguration.UserCalibration:
                    deviceConfig = DeviceConfiguration.UserCalibrationFile;
                    break;
                default:
                    deviceConfig = String.Empty;
                    break;
            }

            //we have to use device root, because some devices mounts configuration file and some of them mounts internal 
            //storage. In internal storage case we face a problem to write configuration file. This is a default settings that work
            //but not sure if it works in the different devices.
            var deviceRoot = ((IRemovableDrive)_hpcDevice.Communication.Connection).FileSystem.Name;

            //create a file on the same partition under a random file name
            var tempFile = Path.Combine(deviceRoot, deviceConfig);
            // Only the file name is sent to the device later, so the file is placed in the same
            // folder as its target file.
            return Path.Combine(Path.GetDirectoryName(tempFile), Path.GetRandomFileName() + Path.GetExtension(tempFile));
        }

        private void LoadConfigurations()
        {
            // Loaded without an existence check, unlike the other two files, so a missing device
            // file throws here.
            var deviceConfig = XDocument.Load(Path.Combine(((IRemovableDrive)_hpcDevice.Communication.Connection).FileSystem.Name, DeviceFile));
            var rootElement = deviceConfig.Root;

            if (rootElement != null)
            {
                // A missing element leaves the member null.
                Model = rootElement.Element("Model")?.Value;
                SerialNumber = rootElement.Element("SerialNumber")?.Value;
                FirmwareVersion = rootElement.Element("FirmwareVersion")?.Value;
                PartNumber = rootElement.Element("PartNumber")?.Value;
                SettingFileLocation = rootElement.Element("SettingsFile")?.Value;
                // Only the exact lowercase text "true" counts; "True" or a missing element gives
                // false.
                DataLoggerEnabled = rootElement.Element("DataLoggerEnabled")?.Value?.Equals("true") ?? false;

                // Every Module element in the document becomes an HpcModuleConfiguration, and the
                // PartNumber element feeds Model. Convert.ToInt32 turns a missing precision into 0
                // and non-numeric text into a FormatException.
                var attachedModules = deviceConfig.Descendants("Module").Select(r => new HpcModuleConfiguration()
                {
                    Type = r.Element("Type")?.Value,
                    Model = r.Element("PartNumber")?.Value,
                    SerialNumber = r.Element("SerialNumber")?.Value,
                    Unit = r.Element("BaseUnit")?.Value,
                    UnitPrecision = Convert.ToInt32(r.Element("BaseUnitPrecision")?.Value),
                    OverPressureCount = Convert.ToInt32(r.Element("OverpressureCount")?.Value ?? "0")
                }).ToArray().Select(configuration => new HpcModule(configuration)
                {
                    Model = configuration.Model,
                    SerialNumber = configuration.SerialNumber,
                    Unit = configuration.Unit
                }).Cast<IAttachedDataSource>();

                // Modules must be attached before the two reads below, which find them by Type
                // among AttachedDataSources.
                _hpcDevice.AttachDataSources(attachedModules.ToArray());
            }

            ReadActiveConfiguration();
            ReadUserCalibration();
        }

        public override void ReadActiveConfiguration()
        {
            var settingsFile = Path.Combine(((IRemovableDrive)_hpcDevice.Communication.Connection).FileSystem.Name, ActiveConfigurationFile);
            // A missing file leaves the current values untouched.
            if (File.Exists(settingsFile))
            {
                var settingsDoc = XDocument.Load(settingsFile);

                if (settingsDoc.Root != null)
                {
                    //base settings
                    var rootElement = settingsDoc.Root;

                    // Leaf elements fill this object's own settings; elements with children are
                    // module sections handled in the loop below.
                    XElementToObject(rootElement, EXmlConfiguration.ActiveConfiguration);

                    //attached modules settings
                    foreach (var childrenElement in rootElement.Elements().Where(p => p.HasElements))
                    {
                        // The child element's name is matched against each module's Type, and the
                        // first match wins. The hard cast throws if any source's configuration is
                        // not an HpcModuleConfiguration.
                        var dataSource = _hpcDevice.AttachedDataSources
                                                   .Where(dataSource => ((HpcModuleConfiguration)dataSource.ReadConfiguration()).Type == childrenElement.Name.LocalName)
                                                   .Select(dataSource => (HpcModuleConfiguration)dataSource.ReadConfiguration())
                                                   .FirstOrDefault();
                        if (dataSource != null)
                        {
                            dataSource.ReadConfiguration(childrenElement);

                            // Removing the handler before adding it keeps one handler per module
                            // when the configuration is read again.
                            dataSource.ConfigurationChanged -= ModuleConfiguration_ConfigurationChanged;
                            dataSource.ConfigurationChanged += ModuleConfiguration_ConfigurationChanged;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// A module's change rewrites the whole file of that type, because the writes below rebuild
        /// it from this object and every modified module.
        /// </summary>
        private void ModuleConfiguration_ConfigurationChanged(object sender, EXmlConfiguration configurationType)
        {
            if (configurationType == EXmlConfiguration.ActiveConfiguration)
            {
                this.WriteConfiguration();
            }
            else if (configurationType == EXmlConfiguration.UserCalibration)
            {
                this.WriteUserCalibration();
            }
        }


        public override void WriteConfiguration()
        {
            //get only configurable properties that has underline ActiveConfiguration type
            var settingElements = Mapper.ObjectToDictionary(this, EXmlConfiguration.ActiveConfiguration)
                                        .Select(p => new XElement(p.Key, p.Value)).ToArray();
            var configuration = new XDocument(new XElement("Settings", settingElements));

            //if the active configuration of modules is modified, add their configurations to the active configuration file
            Array.ForEach(_hpcDevice.AttachedDataSources, p =>
            {
                var moduleConfiguration = p.ReadConfiguration() as HpcModuleConfiguration;

                // Modules not flagged IsModified add no section to the file.
                if (moduleConfiguration != null && moduleConfiguration.IsModified)
                {
                    moduleConfiguration.WriteConfiguration(configuration.Root);
                }
            });

            // Must write _first_ to a file and _then_ tell the device the file name.
            var tempFile = GetTempFileName(EXmlConfiguration.ActiveConfiguration);
            // The file is saved completely before the command below names it.
            configuration.Save(tempFile);

            // The command goes through Read to get a reply; its Data is only logged, so a failed
            // update raises nothing here.
            var response = _hpcDevice.Read(new DeviceCommand() { Command = EHpcHidCommand.UpdateActiveConfig, Data = Path.GetFileName(tempFile) });
            Logger.Debug($"Write configuration completed with the success status {response.Data}");
        }

        public override void WriteConfigurationFromXml(string newConfigXml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Invalid XML throws XmlException here, before anything is written.
            xmlDoc.LoadXml(newConfigXml);


            //We need both Settings and User Calibration 
            XmlNodeList nodes = xmlDoc.SelectNodes("/HPC50Configuration/Settings");
            XmlNodeList userNodes = xmlDoc.SelectNodes("/HPC50Configuration/UserCalibration");

            // Each matching Settings node is written and sent on its own, so several nodes mean
            // several updates in order, and none means no update.
            foreach (XmlNode node in nodes)
            {
                //This function writes active config
                WriteActiveConfigFromXml(node.OuterXml);
            }
            foreach (XmlNode node in userNodes)
            {
                //This function writes user config
                WriteUserConfigFromXml(node.OuterXml);
            }
        }

        //Write Active Configuration
        private void WriteActiveConfigFromXml(string xml)
        {
            // Must write _first_ to a file and _then_ tell the device the file name.
            var tempFile = GetTempFileName(EXmlConfiguration.ActiveConfiguration);
            // OuterXml gives the node alone, without an XML declaration, and that text is written
            // as-is.
            File.WriteAllText(tempFile, xml);
            var response = _hpcDevice.Read(new DeviceCommand() { Command = EHpcHidCommand.UpdateActiveConfig, Data = Path.GetFileName(tempFile) });
            Logger.Debug($"Write active configuration completed with the success status {response.Data}");
        }

        private void WriteUserConfigFromXml(string xml)
        {
            var tempFile = GetTempFileName(EXmlConfiguration.UserCalibration);
            File.WriteAllText(tempFile, xml);
            // Follows the same pattern as the active configuration but is sent with the user
            // calibration command.
            var response = _hpcDevice.Read(new DeviceCommand() { Command = EHpcHidCommand.UpdateUserCalData, Data = Path.GetFileName(tempFile) });
            Logger.Debug($"Write user configuration completed with the success status {response.Data}");
        }

        public override void ReadUserCalibration()
        {
            var userCalFile = Path.Combine(((IRemovableDrive)_hpcDevice.Communication.Connection).FileSystem.Name, UserCalibrationFile);
            // A missing file leaves module calibrations as they were.
            if (File.Exists(userCalFile))
            {
                var userCalDoc = XDocument.Load(userCalFile);

                if (userCalDoc.Root != null)
                {
                    // Each Module element is matched by its Type text; modules with no matching
                    // data source are skipped by the null check.
                    foreach (var child in userCalDoc.Root.Descendants("Module").Select(e => e).ToArray())
                    {
                        var typeElement = child.Element("Type");

                        var dataSource = _hpcDevice.AttachedDataSources
                                                   .Where(dataSource => ((HpcModuleConfiguration)dataSource.ReadConfiguration()).Type == typeElement.Value)
                                                   .Select(dataSource => (HpcModuleConfiguration)dataSource.ReadConfiguration())
                                                   .FirstOrDefault();

                        dataSource?.ReadUserCalibration(child);
                    }
                }
            }
        }

        public override void WriteUserCalibration()
        {
            // If no module is modified, an empty UserCalibration root is still saved and sent.
            var userCalibration = new XDocument(new XElement("UserCalibration"));

            Array.ForEach(_hpcDevice.AttachedDataSources, p =>
            {
                var moduleConfiguration = p.ReadConfiguration() as HpcModuleConfiguration;

                if (moduleConfiguration != null && moduleConfiguration.IsModified)
                {
                    moduleConfiguration.WriteUserCalibration(userCalibration.Root);
                }
            });

            // Must write _first_ to a file and _then_ tell the device the file name.
            var tempFile = GetTempFileName(EXmlConfiguration.UserCalibration);
            userCalibration.Save(tempFile);

            var response = _hpcDevice.Read(new DeviceCommand() { Command = EHpcHidCommand.UpdateUserCalData, Data = Path.GetFileName(tempFile) });
            Logger.Debug($"Write use calibration completed with the success status {response.Data}");
        }

        public string ReadConfigurationsAsSingleXml()
        {
            // None of the three loads checks for existence, so any missing file throws.
            var deviceConfig = XDocument.Load(Path.Combine(((IRemovableDrive)_hpcDevice.Communication.Connection).FileSystem.Name, DeviceFile));

            var activeConfig = XDocument.Load(Path.Combine(((IRemovableDrive)_hpcDevice.Communication.Connection).FileSystem.Name, ActiveConfigurationFile));

            var userCalibration = XDocument.Load(Path.Combine(((IRemovableDrive)_hpcDevice.Communication.Connection).FileSystem.Name, UserCalibrationFile));

            var combinedXml = new XDocument();
            combinedXml.Add(new XElement("HpcConfigurations"));

            // Add copies each root, since it already belongs to its own document; the result holds
            // the device, active and user calibration roots, in that order, under
            // HpcConfigurations.
            combinedXml.Root.Add(deviceConfig.Root);
            combinedXml.Root.Add(activeConfig.Root);
            combinedXml.Root.Add(userCalibration.Root);

            return combinedXml.ToString();
        }

        public void EnableDataLogging()
        {
            Logger.Debug("Enabling DataLogging on HPC50.");
            // Sent with empty data; only the reply's Data is logged.
            var response = _hpcDevice.Read(new DeviceCommand() { Command = EHpcHidCommand.SetDatalogging, Data = "" });
            Logger.Debug($"Enable data logging completed with the success status {response.Data}");
        }

        public void DisableDataLogging()
        {
            Logger.Debug("Disabling DataLogging on HPC50.");
            var response = _hpcDevice.Read(new DeviceCommand() { Command = EHpcHidCommand.DisableDatalogging, Data = "" });
            Logger.Debug($"Disable data logging completed with the success status {response.Data}");
        }

        /// <summary>
        /// Runs synchronously up to the first await, so SetSambaMode and the ten-second sleep block
        /// the caller's thread before detection begins.
        /// </summary>
        public async Task FirmwareUpdate(string firmwareFile, FirmwareUpgradeStatusMonitor upgradeMonitor)
        {
            Logger.Debug("Starting FW upgade");

            Logger.Debug("Setting device into samba mode");
            this.SetSambaMode();

            upgradeMonitor.Progress(10, "Waiting for device to reboot");
            Logger.Debug("Waiting for device to reboot");

            // A fixed wait with no readiness check; if the device is not found afterwards,
            // IOException is thrown below.
            Thread.Sleep(10000);

            upgradeMonitor.Progress(15, "Starting firmware write");

            var sambaDevice = SambaDevice.DetectSambaDevice();

            if (sambaDevice == null)
            {
                throw new IOException("Could not find connected SAMBA device");
            }

            await sambaDevice.FirmwareUpgrade(firmwareFile, upgradeMonitor);
        }
                
        public void SetSambaMode()
        {
            // The unlock is sent first through Read, with its reply discarded, and the mode
            // command follows through Write.
            _hpcDevice.Read(new DeviceCommand() { Command = EHpcHidCommand.FactoryUnlock });

            Logger.Debug("Setting Samba mode on HPC50.");
            _hpcDevice.Write(new DeviceCommand() { Command = EHpcHidCommand.SetSambaMode });
        }
    }
}
