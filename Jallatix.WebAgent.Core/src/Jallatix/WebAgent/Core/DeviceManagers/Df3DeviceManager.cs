/*
 * Exposes DF3 gauge operations to the web agent: calibration, live readings, attached data
 * sources, overloads, clock, configuration and language files, active test slot, test start,
 * password reset, recovery and system file reads. Each public method resolves a device through the
 * base class's GetDevice, most then require a Df3Device, and the work is bracketed between Connect
 * and Disconnect, except in SetTestConfigs, which leaves the device connected. Settings travel as
 * JSON: GetSettings merges the device's general file and one slot's test file into a single
 * document, and SetSettings splits a document of that shape back into configuration properties and
 * the slot's test file.
 */
using Mindscape.Raygun4Net.AspNetCore;
using Newtonsoft.Json;
using RALMEFEN.Jallatix.Devices;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.TestConfigModels;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using TypedUnits;

namespace Jallatix.WebAgent.Core.DeviceManagers
{
    public class Df3DeviceManager : JallatixDeviceManagerBase
    {
        /// <summary>
        /// The base class receives a new Df3Scanner here, so device discovery for this manager goes
        /// through that scanner.
        /// </summary>
        public Df3DeviceManager() : base(new Df3Scanner()) { }

        public override string Type => "DF3";


        /// <summary>
        /// Throws NotSupportedException both when the device is not a Df3Device and when its
        /// DeviceOperations do not implement IDataSourceCalibration, because either case leaves
        /// calibration null.
        /// </summary>
        public async Task<ICalibrationInfo> GetCalibrationInfo(DeviceInfo deviceInfo)
        {
            var calibrationInstance = await GetDeviceAndCalibrationInstance(deviceInfo);
            var device = calibrationInstance?.Item1;
            var calibration = calibrationInstance?.Item2;

            if (calibration != null)
            {
                device.Connect();
                var info = calibration.CalibrationInfo;
                device.Disconnect();

                return info;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't provide CalibrationInfo");
        }

        /// <summary>
        /// Uses the same lookup and failure rules as GetCalibrationInfo, but reads
        /// TotalCalibrationPoints instead.
        /// </summary>
        public async Task<int> GetNumberOfCalibrationPoint(DeviceInfo deviceInfo)
        {
            var calibrationInstance = await GetDeviceAndCalibrationInstance(deviceInfo);
            var device = calibrationInstance?.Item1;
            var calibration = calibrationInstance?.Item2;

            if (calibration != null)
            {
                device.Connect();
                var totalPoints = calibration.TotalCalibrationPoints;
                device.Disconnect();

                return totalPoints;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't support number of calibration point");
        }

        /// <summary>
        /// Returns null when the resolved device is not a Df3Device. Otherwise it returns the
        /// device paired with its operations cast to IDataSourceCalibration, and Item2 is null when
        /// that cast fails. Callers read both items with ?., so a null tuple and a null Item2 end
        /// in the same branch.
        /// </summary>
        private async Task<Tuple<IDevice, IDataSourceCalibration>> GetDeviceAndCalibrationInstance(DeviceInfo deviceInfo)
        {
            Tuple<IDevice, IDataSourceCalibration> calibrationInstance = null;

            var device = await GetDevice(deviceInfo);

            if (device is Df3Device df3Device)
            {
                calibrationInstance = new Tuple<IDevice, IDataSourceCalibration>(device,
                    df3Device.DeviceOperations as IDataSourceCalibration);
            }

            return calibrationInstance;
        }

        /// <summary>
        /// Runs the base handling first, then sets SyncSystemTimeOnConnect on every scanned
        /// Df3Device that has DeviceOperations. Other device types, and DF3 devices whose
        /// DeviceOperations is null, are left unchanged.
        /// </summary>
        protected override void OnDeviceScanned(List<IDevice> scannedDevices)
        {
            base.OnDeviceScanned(scannedDevices);
            scannedDevices.ForEach(p =>
            {
                if (p is Df3Device df3Device && (df3Device.DeviceOperations != null))
                {
                    df3Device.DeviceOperations.SyncSystemTimeOnConnect = true;
                }
            });
        }

        /// <summary>
        /// Unlike the getters, the setters return normally and write nothing when the device offers
        /// no calibration interface.
        /// </summary>
        public async Task SetNumberOfCalibrationPoints(DeviceInfo deviceInfo, int calibrationPoints)
        {
            var calibrationInstance = await GetDeviceAndCalibrationInstance(deviceInfo);
            var device = calibrationInstance?.Item1;
            var calibration = calibrationInstance?.Item2;

            if (calibration != null)
            {
                device.Connect();
                calibration.TotalCalibrationPoints = calibrationPoints;
                device.Disconnect();
            }
        }

        /// <summary>
        /// Points are written in array order within a single connection. An empty array still
        /// connects and disconnects but writes nothing.
        /// </summary>
        public async Task SetCalibrationPoints(DeviceInfo deviceInfo, params CalibrationPoint[] calibrationPoints)
        {
            var calibrationInstance = await GetDeviceAndCalibrationInstance(deviceInfo);
            var device = calibrationInstance?.Item1;
            var calibration = calibrationInstance?.Item2;

            if (calibration != null)
            {
                device.Connect();
                foreach (var calibrationPoint in calibrationPoints)
                {
                    calibration.SetCalibrationPoint(calibrationPoint);
                }
                device.Disconnect();
            }
        }

        public async Task SetCalibrationDate(DeviceInfo deviceInfo, DateTime calibrationDate, DateTime calibrationDue)
        {
            var calibrationInstance = await GetDeviceAndCalibrationInstance(deviceInfo);
            var device = calibrationInstance?.Item1;
            var calibration = calibrationInstance?.Item2;

            if (calibration != null)
            {
                // The calibration date is written before the due date, and both writes happen
                // within the same connection.
                device.Connect();
                calibration.SetCalibrationDate(calibrationDate);
                calibration.SetCalibrationDue(calibrationDue);
                device.Disconnect();
            }
        }

        public async Task SetCalibrationWarningDue(DeviceInfo deviceInfo, int numberOfDays)
        {
            var calibrationInstance = await GetDeviceAndCalibrationInstance(deviceInfo);
            var device = calibrationInstance?.Item1;
            var calibration = calibrationInstance?.Item2;

            if (calibration != null)
            {
                device.Connect();
                calibration?.SetCalibrationDueWarning(numberOfDays);
                device.Disconnect();
            }
        }

        /// <summary>
        /// Accepts any IMeasuringDevice, not only a DF3. dataSource is passed unchanged to
        /// GetCurrentReading.
        /// </summary>
        public async Task<Amount> GetCurrentMeasurement(DeviceInfo deviceInfo, string dataSource)
        {
            var device = await GetDevice(deviceInfo);
            if (device is IMeasuringDevice mDevice)
            {
                device.Connect();
                var reading = mDevice.Measurement.GetCurrentReading(dataSource);
                device.Disconnect();

                return reading;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't provide measurement(s)");
        }

        /// <summary>
        /// Returns an empty list when no device is found or it has no attached sources. Each entry
        /// is an anonymous object holding the source Id and the name of the standard unit mapped
        /// from the source's base unit type.
        /// </summary>
        public async Task<List<object>> GetAttachedDataSources(DeviceInfo deviceInfo)
        {
            List<object> auxDataSources = new List<object>();
            var device = await GetDevice(deviceInfo, true);
            device?.Connect();
            if (device?.AttachedDataSources != null)
            {
                foreach (var item in device.AttachedDataSources)
                {
                    // This is a direct cast, so an attached source that is not an IMeasuringDevice
                    // throws InvalidCastException here.
                    var dataSource = (IMeasuringDevice)item;
                    var stand = StandardUnits.UnitTypeMapper.FromUnitType(dataSource.BaseUnit.UnitType);
                    auxDataSources.Add(new
                    {
                        Id = dataSource.Id,
                        ReadingType = stand.ToString()
                    });
                }
            }
            device?.Disconnect();

            return auxDataSources;

        }

        /// <summary>
        /// The overloads come back keyed by DateTime, exactly as the device operations return them.
        /// </summary>
        public async Task<Dictionary<DateTime, Amount>> GetOverloads(DeviceInfo deviceInfo)
        {
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                var overloads = df3Device.DeviceOperations.GetOverloads();
                device.Disconnect();

                return overloads;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't provide overload(s)");
        }

        public async Task ClearOverloads(DeviceInfo deviceInfo)
        {
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                df3Device.DeviceOperations.ClearOverload();
                device.Disconnect();

                return;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't provide overload(s)");
        }

        public async Task SetTime(DeviceInfo deviceInfo, DateTime time)
        {
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                df3Device.DeviceOperations.SetTime(time);
                device.Disconnect();

                return;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't allow to set time");
        }

        /// <summary>
        /// Reads the general file and the test file for the slot within one connection. For
        /// example, testNum 3 reads "testcfg/testcfg3.json". The slot file's "Test" section then
        /// replaces the "Test" key of the general settings, and the numeric language code is turned
        /// into a name before the result is serialized as indented JSON.
        /// </summary>
        public async Task<string> GetSettings(DeviceInfo deviceInfo, int testNum)
        {

            Logger.Info("Reading settings from device : " + deviceInfo.SerialNo);
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                string settingsString = df3Device.DeviceOperations.Read("cfg/df3cfg.json");
                string testSettingsString = df3Device.DeviceOperations.Read("testcfg/testcfg" + testNum + ".json");
                device.Disconnect();
                dynamic settings = JsonConvert.DeserializeObject(settingsString);
                dynamic testSettings = JsonConvert.DeserializeObject(testSettingsString);
                settings["Test"] = testSettings["Test"];
                ConvertLang(settings);
                return JsonConvert.SerializeObject(settings, Formatting.Indented);

            }
            else
                throw new NotSupportedException($"{deviceInfo} doesn't provide overload(s)");
        }


        /// <summary>
        /// setting must be a JSON object with "General" and "Test" sections, the shape GetSettings
        /// returns. General fields are saved to the device configuration first. Only then is the
        /// slot's test file rebuilt and written, and the method returns the result of that write.
        /// An exception from UpdateGeneralSettings is rethrown, so the test file is not written.
        /// </summary>
        public async Task<bool> SetSettings(DeviceInfo deviceInfo, string setting, int testNum)
        {
            Logger.Info("Set setting for device " + deviceInfo.SerialNo);
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                UpdateGeneralSettings(setting, df3Device);
                var data = UpdateTestSettings(testNum, df3Device, setting);
                var result = df3Device.DeviceOperations.Write("testcfg/testcfg" + testNum + ".json", data);
                device.Disconnect();
                return result;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't provide overload(s)");
        }


        /// <summary>
        /// Returns the slot number reported by ActiveTestSlot. This is the value GetSettings and
        /// SetSettings take as testNum.
        /// </summary>
        public async Task<int> GetActiveTest(DeviceInfo deviceInfo)
        {
            Logger.Info("Get active test from device : " + deviceInfo.SerialNo);
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                var activetest = df3Device.DeviceOperations.ActiveTestSlot();
                device.Disconnect();
                Logger.Info("Get active test from device : " + deviceInfo.SerialNo);
                return activetest;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't provide overload(s)");
        }

        public async Task<bool> SetActiveTest(DeviceInfo deviceInfo, int testNum)
        {
            Logger.Info("Set active test in device : " + deviceInfo.SerialNo);
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                df3Device.DeviceOperations.SetActiveTestSlot(testNum);
                device.Disconnect();

                return true;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't provide setting active test slot");
        }

        /// <summary>
        /// The name is checked before any device lookup, so a rejected name never opens a
        /// connection. It must be non-empty, contain no '/' or '\\', and not be "." or "..", so the
        /// write always targets an entry directly under "LANG/". For example, "fr.txt" is accepted
        /// and "../cfg" is rejected.
        /// </summary>
        public async Task<bool> SetLanguageFile(DeviceInfo deviceInfo, string fileName, string[] content)
        {
            Logger.Info("Set language file in device : " + deviceInfo.SerialNo);
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(new[] { '/', '\\' }) >= 0 ||
                fileName == "." || fileName == "..")
            {
                throw new ArgumentException("Language file name must be a plain file name", nameof(fileName));
            }

            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                // Lines are joined with a bare '\n', so { "a", "b" } is written as "a\nb" with no
                // trailing newline.
                var data = string.Join('\n', content);
                var succeed = df3Device.DeviceOperations.Write("LANG/" + fileName, data);
                device.Disconnect();
                return succeed;
            }

            throw new NotSupportedException($"{deviceInfo} doesn't provide setting language file");
        }
        /// <summary>
        /// Returns null both for a device that is not an IMeasuringDevice and for any exception,
        /// which is logged. On success it returns the device's Measurement object after the test
        /// has started. No Disconnect follows, so the device stays connected.
        /// </summary>
        public async Task<IMeasurement> SetTestConfigs(DeviceInfo deviceInfo, TestConfigsPartition testConfig)
        {
            try
            {
                var device = await GetDevice(deviceInfo);
                if (device is IMeasuringDevice mDevice)
                {
                    device?.Connect();
                    var dm = InitDf3Test(testConfig, device, deviceInfo?.Model);
                    // The collection mode is set before Configure and Start are called on the
                    // test.
                    dm.CollectionMode = ECollectionMode.Periodic;
                    dm.Configure(device);
                    dm?.Start();

                    return mDevice.Measurement;
                }

                return null;
            }
            catch (Exception Ex)
            {
                Logger.Error("Exception in device manager while uploading test config");
                Logger.Error(Ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns false instead of throwing for a non-DF3 device. The admin account is reset with
        /// the given password, and the configuration is then read back and saved while still
        /// connected.
        /// </summary>
        public async Task<bool> ResetPassword(DeviceInfo deviceInfo, string password)
        {
            Logger.Info("Resetting the password of the gauge " + deviceInfo.SerialNo);
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                df3Device.DeviceOperations.DeviceAccess.Reset(EDf3User.Admin.ToString(), password);
                df3Device.ReadConfiguration().Save();
                Logger.Info("Gauge `" + deviceInfo.SerialNo + "` password is resetted...");
                device.Disconnect();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Security is enabled with the admin credentials, and the configuration is saved before
        /// Recover is invoked, all within one connection.
        /// </summary>
        public async Task<bool> Recover(DeviceInfo deviceInfo, string password)
        {
            Logger.Info("Initiating the gauge '" + deviceInfo.SerialNo + "' Recover...");
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                df3Device.DeviceOperations.DeviceAccess.EnableSecurity(true, EDf3User.Admin.ToString(), password);
                df3Device.ReadConfiguration().Save();
                df3Device.DeviceOperations.Recover(ERecover.Device);
                Logger.Info("Gauge `" + deviceInfo.SerialNo + "` recover is completed...");
                device.Disconnect();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The read is wrapped between enabling security with the admin password and disabling it
        /// with an empty password. If the read throws, the disabling call is skipped. Returns null
        /// for a non-DF3 device.
        /// </summary>
        public async Task<string> GetSystemFile(DeviceInfo deviceInfo, string password, string fileName)
        {
            Logger.Info("Getting system file " + fileName + " from " + deviceInfo.SerialNo);
            var device = await GetDevice(deviceInfo);
            if (device is Df3Device df3Device)
            {
                device.Connect();
                df3Device.DeviceOperations.DeviceAccess.EnableSecurity(true, EDf3User.Admin.ToString(), password);
                var content = df3Device.DeviceOperations.Read(fileName);
                df3Device.DeviceOperations.DeviceAccess.EnableSecurity(false, EDf3User.Admin.ToString(), string.Empty);
                device.Disconnect();
                return content;
            }

            return null;
        }

        /// <summary>
        /// Builds a test that uses primary load as its only data source and its only execution
        /// source. The stages are chained in a fixed order: data rate, filter, initialize zero,
        /// start condition, machine drive. model is used only by the machine drive stage.
        /// </summary>
        private static Df3Test InitDf3Test(TestConfigsPartition testConfig, IDevice device, string model)
        {
            var df3Test = new Df3Test(
                new[] { DataSourceDescriptor.PrimaryLoad });

            df3Test.ExecutionDataSources = new[]
                {
                        DataSourceDescriptor.PrimaryLoad,
                };

            df3Test
                .BuildStageDataRate(testConfig.DataRate)
                .BuildStageFilter(testConfig.GaugeFilter)
                .BuildStageInitializeZero(testConfig, device)
                .BuildStageStartCondition(testConfig)
                .BuildStageMachineDrive(testConfig, model);

            return df3Test;
        }

        /// <summary>
        /// Copies the "General" section of setting onto the device configuration and saves it. Any
        /// failure is logged and rethrown, except a failure while setting ZeroOnBoot.
        /// </summary>
        private static void UpdateGeneralSettings(string setting, Df3Device df3Device)
        {
            try
            {


                dynamic settings = JsonConvert.DeserializeObject(setting);
                var deviceSettings = df3Device.ReadConfiguration() as Df3Configuration;
                var generalSetting = settings["General"];
                // Lang is cast to a string here, which matches the language name that ConvertLang
                // places in GetSettings output.
                deviceSettings.Language = (string)generalSetting["Lang"];
                // Each tuple pairs an on/off flag with its time value, for example AutoShutOn true
                // and AutoShutTime 10 give (true, 10).
                deviceSettings.AutoShutdown = Tuple.Create((bool)generalSetting["AutoShutOn"],
                    (int)generalSetting["AutoShutTime"]);
                deviceSettings.AutoDim = Tuple.Create((bool)generalSetting["AutoDimOn"],
                    (int)generalSetting["AutoDimTime"]);
                // Any DispNorm value other than true selects Inverted.
                deviceSettings.DisplayMode = ((bool)generalSetting["DispNorm"])
                    ? EDisplayMode.Normal
                    : EDisplayMode.Inverted;
                deviceSettings.DisplayBrightness = (int)generalSetting["Brightness"];
                deviceSettings.EnableBuzzer = (bool)generalSetting["BuzzerOn"];
                deviceSettings.EnablePointSeparator = (bool)generalSetting["SepIsPnt"];

                // A ZeroOnStart value that cannot be converted to a byte is logged and skipped.
                // For example, 300 overflows a byte, so ZeroOnBoot keeps its current value while
                // the other settings are still saved.
                try
                {
                    deviceSettings.ZeroOnBoot = (EDf3Zero)Convert.ToByte(generalSetting["ZeroOnStart"]);
                }
                catch (Exception exception)
                {
                    Logger.Info(exception, "Error occured while setting the Zero on boot");
                }

                deviceSettings.Save();
            }
            catch (Exception ex)
            {
                Logger.Info(ex, "Error occured while setting the general configuration");
                throw;
            }
        }

        /// <summary>
        /// Starts from the slot's current test file rather than an empty document, so keys the
        /// caller does not send are kept. Only the whole "Test" section and four "General" fields
        /// (UseDefRes, RdgFilter, PeakFilter, ZeroDef) come from setting. The file on the device
        /// must already contain a "General" object.
        /// </summary>
        private static string UpdateTestSettings(int testNum, Df3Device df3Device, string setting)
        {
            dynamic desTs = JsonConvert.DeserializeObject(df3Device.DeviceOperations.Read("testcfg/testcfg" + testNum + ".json"));
            dynamic newTs = JsonConvert.DeserializeObject(setting);
            desTs["Test"] = newTs["Test"];
            desTs["General"]["UseDefRes"] = newTs["General"]["UseDefRes"];
            desTs["General"]["RdgFilter"] = newTs["General"]["RdgFilter"];
            desTs["General"]["PeakFilter"] = newTs["General"]["PeakFilter"];
            desTs["General"]["ZeroDef"] = newTs["General"]["ZeroDef"];
            return JsonConvert.SerializeObject(desTs, Formatting.Indented);
        }

        /// <summary>
        /// Replaces the numeric General.Lang value in place. Codes 0 to 4 map to English, French,
        /// German, Spanish and Chinese, so 2 becomes "German". Any other number is left unchanged.
        /// </summary>
        private static void ConvertLang(dynamic settingStream)
        {
            var langNum = (int)settingStream["General"]["Lang"];

            switch (langNum)
            {
                case 0:
                    settingStream["General"]["Lang"] = "English";
                    break;
                case 1:
                    settingStream["General"]["Lang"] = "French";
                    break;
                case 2:
                    settingStream["General"]["Lang"] = "German";
                    break;
                case 3:
                    settingStream["General"]["Lang"] = "Spanish";
                    break;
                case 4:
                    settingStream["General"]["Lang"] = "Chinese";
                    break;
            }
        }
    }
}
