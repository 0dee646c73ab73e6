/*
 * Turns a TestConfigsPartition into the stages of a Df3Test, and runs and reads tests on TCM
 * devices. Each Df3TestExtensions builder writes one stage and returns the same Df3Test, so the
 * builders can be chained. TCMDeviceManager starts one TestRunner per request and keeps it in
 * _deviceUnderProcess while it runs, so busy checks and user prompt answers can find it, then
 * removes it. The state-change and completion handlers take that runner, update the device's
 * running test status and publish it. Stored results are read back by index through the device's
 * factory configuration.
 */
using RALMEFEN.GarvoNia.FileSystemDevices;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using RALMEFEN.Jallatix.Devices;
using System;
using RALMEFEN.Jallatix.Devices.DeviceAgent;
using Jallatix.WebAgent.Core.SignalR;
using Jallatix.WebAgent.Core.Authentication;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using RALMEFEN.Devices.XP3i;
using RALMEFEN.Devices.XP3i.Models;
using Microsoft.Extensions.Logging;
using Jallatix.WebAgent.Objects.Response;
using Jallatix.WebAgent.Objects.Request;
using System.Threading;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Jallatix.Devices.TestConfigModels;
using RALMEFEN.Devices.Factory;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Test.Common;
using StandardUnits;
using TypedUnits;
using RALMEFEN.Test.Creation;
using static Jallatix.WebAgent.Core.DeviceManagers.TCMDeviceManager;

namespace Jallatix.WebAgent.Core.DeviceManagers
{
    /// <summary>
    /// Fluent builders that each fill one stage of a Df3Test from configuration values and hand
    /// back the same instance.
    /// </summary>
    internal static class Df3TestExtensions
    {

        /// <summary>
        /// The cast to short wraps values outside its range in the default unchecked context, so
        /// 70000 readings per second becomes 4464.
        /// </summary>
        public static Df3Test BuildStageDataRate(this Df3Test df3Test, int dataRate)//DataRateStage
        {
            df3Test.DataRateStage.ReadingsPerSecond = (short)dataRate;
            return df3Test;
        }

        /// <summary>
        /// The filter value is copied as given, with no range check here.
        /// </summary>
        public static Df3Test BuildStageFilter(this Df3Test df3Test, int gaugeFilter)
        {
            df3Test.FilterStage.Value = gaugeFilter;
            return df3Test;
        }
        /// <summary>
        /// Compared with BreakDetectorDataSource and StopLimitDataSource using exact,
        /// case-sensitive equality. A value matching neither string leaves the DataSource on the
        /// detector or drive limit unset.
        /// </summary>
        private static readonly string loadDataSource = "load";
        private static readonly string extensionDataSource = "extension";
        /// <summary>
        /// Chooses which channels get auto-zeroed. A torque test zeroes only the primary torque
        /// channel, and a plain test with no aux channel zeroes only primary load. With an aux flag
        /// set, the matched aux sources decide the list. If none match, the list stays empty and no
        /// channel is zeroed.
        /// </summary>
        public static Df3Test BuildStageInitializeZero(this Df3Test df3Test, TestConfigsPartition testConfig, IDevice device)
        {
            List<DataSourceDescriptor> dataSources = new List<DataSourceDescriptor>();
            // A null device, or a device with no attached sources, makes aux null. Then aux?.Count
            // > 0 is false and nothing is added.
            var deviceDataSources = device?.AttachedDataSources;
            if (testConfig.TestType == TestTypes.TORQUE)
            {
                dataSources.Add(new DataSourceDescriptor(EDataSource.Primary, StandardUnits.EQuantity.Torque));
            }
            else
            {
                if (testConfig.IsAux1 || testConfig.IsAux2)
                {
                    // Only measuring devices whose Id equals Aux1Id or Aux2Id are used. An Id
                    // matching both is still listed once.
                    var aux = deviceDataSources?.OfType<IMeasuringDevice>().Where(x => x.Id == testConfig.Aux1Id || x.Id == testConfig.Aux2Id)
                                   .ToList();
                    if (aux?.Count > 0)
                    {
                        // If any matched aux source measures length, the list becomes primary
                        // extension plus aux load. The per-source entries of the else branch are
                        // then not added.
                        if (aux.Any(x => x.BaseUnit.UnitType.FromUnitType() == StandardUnits.EQuantity.Length))
                        {
                            dataSources.Add(DataSourceDescriptor.PrimaryExtension);
                            dataSources.Add(new DataSourceDescriptor(EDataSource.AuxLoad, EQuantity.Load));
                        }
                        else
                        {
                            dataSources.Add(DataSourceDescriptor.PrimaryLoad);
                            // Adds one aux entry per matched source, in that source's own
                            // quantity, after primary load. For example, two aux sources measuring
                            // load and pressure give three entries.
                            aux.ForEach(ms =>
                            {
                                var quantity = ms.BaseUnit.UnitType.FromUnitType();
                                dataSources.Add(new DataSourceDescriptor(EDataSource.AuxLoad, quantity));
                            });
                        }
                    }
                }
                else
                {
                    dataSources.Add(DataSourceDescriptor.PrimaryLoad);
                }
            }
            // Only the enabled flag follows HasAutoZero. The data sources below are filled either
            // way.
            df3Test.ZeroStage.IsEnabled = testConfig.HasAutoZero;
            df3Test.ZeroStage.DataSources = new MtmZeroDataSources(dataSources);
            // Sets every listed channel to automatic zeroing.
            foreach (var pair in df3Test.ZeroStage.DataSources)
            {
                df3Test.ZeroStage.DataSources[pair.Key] = EZero.Auto;
            }
            return df3Test;
        }

        /// <summary>
        /// Does nothing unless PreconditionEnabled is set, so the stage keeps its prior state. The
        /// numeric part is the first space-separated token, so "5 N" gives 5. double.Parse uses the
        /// current culture and throws on text that is not a number. The amount takes the data
        /// source's unit, not the unit written in the text. A quantity other than length, time,
        /// load, force or torque throws ArgumentOutOfRangeException.
        /// </summary>
        public static Df3Test BuildStageStartCondition(this Df3Test df3Test, TestConfigsPartition testConfig)
        {
            if (testConfig.PreconditionEnabled)
            {
                df3Test.StartConditionStage.IsEnabled = testConfig.PreconditionEnabled;
                // PreconditionType is cast straight to EQuantity, so its numeric value must match
                // that enum.
                var preconditionType = (EQuantity)testConfig.PreconditionType;
                df3Test.StartConditionStage.DataSource = new DataSourceDescriptor(preconditionType.ToString(), EDataSource.Primary, preconditionType);
                var startConditionValue = double.Parse(testConfig.PreconditionValue.Split(" ")[0]);
                df3Test.StartConditionStage.Value = preconditionType switch
                {
                    EQuantity.Length => new MtmExtensionParameter(new Amount(startConditionValue, df3Test.StartConditionStage.DataSource.Unit)),
                    EQuantity.Time => new MtmTimeParameter(new Amount(startConditionValue, df3Test.StartConditionStage.DataSource.Unit)),
                    EQuantity.Load or EQuantity.Force => new MtmLoadParameter(new Amount(startConditionValue, df3Test.StartConditionStage.DataSource.Unit)),
                    EQuantity.Torque => new MtmTorqueParameter(new Amount(startConditionValue, df3Test.StartConditionStage.DataSource.Unit)),
                    _ => throw new ArgumentOutOfRangeException(nameof(df3Test.StartConditionStage)),
                };
            }
            return df3Test;
        }

        /// <summary>
        /// The detector is built every time but added only when break detection is enabled.
        /// LimitStage.IsEnabled follows only StopLimitEnabled. Detectors.Add appends, so calling
        /// this twice on one test adds two detectors.
        /// </summary>
        public static Df3Test BuildStageMachineDrive(this Df3Test df3Test, TestConfigsPartition testConfig, string model)
        {
            // Common configurations for both BreakDetector and DriveLimit
            var breakDetector = BuildDetectorChange(testConfig, model);
            // Null when the stop limit is off. It is then never assigned, so DriveLimit keeps its
            // previous value.
            var driveLimit = testConfig.StopLimitEnabled ? BuildDriveLimit(testConfig) : null;

            df3Test.LimitStage.IsEnabled = testConfig.StopLimitEnabled;

            if (testConfig.BreakDetectorEnabled)
            {
                df3Test.LimitStage.Detectors.Add(breakDetector);
            }
            if (testConfig.StopLimitEnabled)
            {
                df3Test.LimitStage.DriveLimit = driveLimit;
            }
            return df3Test;
        }

        /// <summary>
        /// Returns a new, unconfigured detector when break detection is off. Otherwise it sets
        /// threshold, data source and change type from the configuration.
        /// </summary>
        private static MtmDetectorChange BuildDetectorChange(TestConfigsPartition testConfig, string model)
        {
            MtmDetectorChange breakDetector = new MtmDetectorChange();
            if (testConfig.BreakDetectorEnabled)
            {
                breakDetector.IsEnabled = testConfig.BreakDetectorEnabled;
                // Only the number before the first space is used, and it is always read as
                // newtons, so "2 kN" gives 2 N.
                var threshold = double.Parse(testConfig.BreakDetectorActivationForce.Split(" ")[0]);
                breakDetector.Threshold = new MtmLoadParameter(new Amount(threshold, ForceUnits.Newton));
                breakDetector.AutoDetectionEnabled = model.ToLower().Contains("dfs") && testConfig.BreakDetectorEnabled;
                breakDetector.AutoDetectionEnabled = testConfig.BreakDetectorEnabled;

                if (testConfig.BreakDetectorDataSource == loadDataSource)
                {
                    breakDetector.DataSource = DataSourceDescriptor.PrimaryLoad;
                }
                else if (testConfig.BreakDetectorDataSource == extensionDataSource)
                {
                    breakDetector.DataSource = DataSourceDescriptor.PrimaryExtension;
                }

                // A fast drop maps to the break-detector change type. A percentage drop also takes
                // BreakDetectorValue as a unitless amount. Any other type leaves ChangeType and
                // ChangeValue at their defaults.
                if (testConfig.BreakDetectorType == BreakDetectorType.FASTDROP)
                {
                    breakDetector.ChangeType = MtmDetectorChange.EChangeType.BreakDetector;
                }
                else if (testConfig.BreakDetectorType == BreakDetectorType.PERCENTAGEDROP)
                {
                    breakDetector.ChangeType = MtmDetectorChange.EChangeType.Percentage;
                    breakDetector.ChangeValue = new MtmUnitlessParameter(testConfig.BreakDetectorValue);
                }
            }
            return breakDetector;
        }

        /// <summary>
        /// Speed is read from PreconditionSpeed, always in millimeters per minute, and is driven at
        /// constant speed on the primary extension channel. For example, "10 mm/min" gives 10
        /// mm/min.
        /// </summary>
        private static MtmDriveLimit BuildDriveLimit(TestConfigsPartition testConfig)
        {
            var driveLimit = new MtmDriveLimit();

            var speed = double.Parse(testConfig.PreconditionSpeed.Split(" ")[0]);
            driveLimit.Speed = new MtmSpeed(
                DataSourceDescriptor.PrimaryExtension,
                ESpeedType.Constant,
                new MtmSpeedParameter(new Amount(speed, SpeedUnits.MilliMeterPerMinute)));

            if (testConfig.StopLimitDataSource == loadDataSource)
            {
                driveLimit.DataSource = DataSourceDescriptor.PrimaryLoad;
            }
            else if (testConfig.StopLimitDataSource == extensionDataSource)
            {
                driveLimit.DataSource = DataSourceDescriptor.PrimaryExtension;
            }
            // Force and torque limits both become load amounts in newtons, and time limits become
            // seconds. Any other StopLimitType leaves Limit unset.
            if (testConfig.StopLimitType == Measures.FORCE || testConfig.StopLimitType == Measures.TORQUE)
            {
                var limit = double.Parse(testConfig.StopLimitValue.Split(" ")[0]);
                driveLimit.Limit = new MtmLoadParameter(new Amount(limit, ForceUnits.Newton));
            }
            else if (testConfig.StopLimitType == Measures.TIME)
            {
                var value = double.Parse(testConfig.StopLimitValue.Split(" ")[0]);
                driveLimit.Limit = new MtmTimeParameter(new Amount(value, TimeUnits.Second));
            }
            return driveLimit;
        }
    }

    /// <summary>
    /// Device manager for TCM devices. It tracks running tests and reports their state and results.
    /// </summary>
    public class TCMDeviceManager : JallatixDeviceManagerBase, ITestManager
    {
        public TCMDeviceManager() : base(new TCMScanner())
        {

        }

        public override string Type
        {
            get { return "TCM"; }
        }

        /// <summary>
        /// After the base handling, turns on clock sync at connect for each scanned device whose
        /// first attached data source is a Df3 source wrapping a Df3Device. Later sources are not
        /// checked.
        /// </summary>
        protected override void OnDeviceScanned(List<IDevice> scannedDevices)
        {
            base.OnDeviceScanned(scannedDevices);
            scannedDevices.ForEach(p =>
            {
                if (p.AttachedDataSources != null)
                {
                    if (p.AttachedDataSources.FirstOrDefault() is IDf3AttachedDataSource attachedDataSource && attachedDataSource.Device is Df3Device df3Device)
                    {
                        df3Device.DeviceOperations.SyncSystemTimeOnConnect = true;
                    }
                }
            });
        }
        /// <summary>
        /// Carries the originating request and the completed run's results, keyed by test name.
        /// </summary>
        public event EventHandler<Tuple<DeviceAgentRequest<DeviceInfo>, Dictionary<string, StringBuilder>>> TestCompleted;
        public Action<DeviceAgentRequest<DeviceInfo>, string> UserPrompt { get; set; }

        /// <summary>
        /// Finds the first running task whose device name or serial number matches, and passes the
        /// answer on only if it is a TestRunner. With no match, the answer is dropped.
        /// </summary>
        public void SetUserPromptResponse(DeviceInfo deviceInfo, bool value)
        {
            if (_deviceUnderProcess.Any())
            {
                var runner = _deviceUnderProcess.FirstOrDefault(
                    p => p.Device.Name == deviceInfo.Name || p.DeviceInfo.SerialNo == deviceInfo.SerialNo);
                if (runner is TestRunner trunner)
                {
                    trunner.SetUserPromptResponse(value);
                }
            }
        }

        /// <summary>
        /// Returns null when the device is not found or its configuration is not a factory
        /// configuration. The device is not connected first.
        /// </summary>
        public async Task<string[]> GetTestTypes(DeviceInfo deviceInfo)
        {
            string[] testTypes = null;
            var device = await GetDevice(deviceInfo);
            if (device != null)
            {
                if (device.ReadConfiguration() is IFactoryConfiguration configuration)
                {
                    testTypes = configuration.Test.Tests;
                }
            }
            return testTypes;
        }
        /// <summary>
        /// A negative index reads every stored result from 0 upward. It stops after the first set
        /// that contains the error text, and that set is still returned. A non-negative index reads
        /// only that one result, since ++result &lt; testResultIndex fails after the first pass.
        /// Each set is inserted at the front, so the array runs from the last index read back to
        /// the first. Empty or null testNames return an empty array.
        /// </summary>
        public async Task<Dictionary<string, StringBuilder>[]> GetTestResults(DeviceInfo deviceInfo, 
            int testResultIndex, params string[] testNames)
        {
            var completeTestResults = new List<Dictionary<string, StringBuilder>>();
            if (testNames != null && testNames.Any())
            {
                var device = await GetDevice(deviceInfo);
                if (device != null)
                {
                    // Saved so that only a connection opened here is closed again, leaving an
                    // already-connected device connected.
                    var prevDeviceConnected = device.Connected;
                    // Blocks the calling thread for 100 ms before connecting.
                    Thread.Sleep(100);
                    device.Connect();
                    if (device.ReadConfiguration() is IFactoryConfiguration deviceConfiguration)
                    {
                        int result = 0;
                        if (testResultIndex < 0)
                        {
                            testResultIndex = int.MaxValue;
                        }
                        else
                        {
                            result = testResultIndex;
                        }
                        do
                        {
                            var testResults = deviceConfiguration.Test.GetTestResults(result, testNames);
                            var id = 0;
                            var errorOccured = false;
                            var testResult = new Dictionary<string, StringBuilder>();
                            foreach (var testName in testNames)
                            {
                                // The device's result array is read in the same order as
                                // testNames, one entry per name.
                                var results = testResults[id++];
                                testResult.Add(testName, new StringBuilder(results));
                                errorOccured |= results.Contains(TestResultErrorString);
                            }
                            completeTestResults.Insert(0, testResult);
                            if (errorOccured)
                                break;
                        } while (++result < testResultIndex);
                    }
                    if (!prevDeviceConnected && device.Connected)
                    {
                        device.Disconnect();
                    }
                }
            }
            return completeTestResults.ToArray();
        }
        /// <summary>
        /// Returns false when the device is not found, and throws when it is busy. Otherwise it
        /// awaits the whole run. The runner is in _deviceUnderProcess only while running, and the
        /// finally block removes and disposes it even if the run throws.
        /// </summary>
        public async Task<bool> RunTest(DeviceAgentRequest<DeviceInfo> request, params string[]testName)
        {
            var device = await GetDevice(request.Request);
            if (device != null)
            {
                if (!IsDeviceBusy(device))
                {
                    Logger.Debug("Found the IDevice and initiate the test");
                    var task = new TestRunner(this, request, device, testName);
                    _deviceUnderProcess.Add(task);
                    bool result = false;
                    try
                    {
                        result = await task.RunTest();
                    }
                    finally
                    {
                        _deviceUnderProcess.Remove(task);
                        task.Dispose();
                    }
                    return result;
                }
                else
                {
                    throw new Exception("Cannot perform the operation as the device is busy");
                }
            }

            return false;
        }
        /// <summary>
        /// Logs "Test Started" on every state change. For a TestRunner it records the task name and
        /// current test name, then publishes the device status.
        /// </summary>
        public void OnTestStateChanged(IDeviceTask dup, TestEventArgs e)
        {
            Logger.Info("Test Started - " + e.Name + " in " + dup.Device.Name);
            if (dup is TestRunner taskRunner)
            {
                var deviceInfo = taskRunner.Request.Request;
                UpdateRunningTestStatus(deviceInfo, taskRunner.TaskName, e.Name);
                Logger.Info("DeviceStatusUpdated for " + dup.Device.Name);
                OnDeviceStatusUpdated(taskRunner.Request);
            }
        }
        /// <summary>
        /// Raises TestCompleted, clears the running test status with empty strings, then publishes
        /// the status. Exceptions from subscribers or the update are logged and not rethrown.
        /// </summary>
        public void OnTestRunCompleted(IDeviceTask dup, Dictionary<string, StringBuilder> results)
        {
            try {
                if (dup is TestRunner taskRunner)
                {
                    TestCompleted?.Invoke(this,
                        new Tuple<DeviceAgentRequest<DeviceInfo>, Dictionary<string, StringBuilder>>(
                            taskRunner.Request, results));
                    UpdateRunningTestStatus(taskRunner.Request.Request, string.Empty, string.Empty);
                    OnDeviceStatusUpdated(taskRunner.Request);
                } 
            } catch (Exception ex ) { 
                Logger.Error(ex, "Error while processing Test completion results");
            }
        }
    }
}
