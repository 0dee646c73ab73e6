/*
 * Exposes a TCM machine's settings and identity as properties that are read and written through an
 * ASCII property converter. The constructor builds that converter over this object, the device and
 * the command builder. Most getters and setters pass their own name through CallerMemberName. Each
 * such property carries a TCMExportableProperty attribute that pairs it with ASCII and Modbus
 * commands. Model and serial number are cached after their first non-empty read, and they can only
 * be changed while the device reports the Factory or Unprogrammed state. A firmware update first
 * puts the device into boot mode, then waits for the DFU device, flashes the file and reports
 * progress through FirmwareUpdating.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Cyrivik.DfuUtility;
using NLog;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Common;
using Newtonsoft.Json;

namespace RALMEFEN.Jallatix.Devices
{
    public class TCMDeviceConfiguration: IJallatixDeviceConfiguration
    {
        private readonly RALMEFEN.Jallatix.Devices.Interfaces.ICommandBuilder _commandBuilder;
        /// <summary>
        /// A serial number that equals this text, ignoring case, is reported as an empty string.
        /// </summary>
        private const string FactoryDefaultSerialNumber = "LTCMx Factory Serial Number";
        private readonly TCMDevice _device;

        public event EventHandler<RALMEFEN.Devices.Factory.ProgressEventArgs> FirmwareUpdating;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IPropertyConverter _asciiPropertyConverter;
        private string _model;
        private string _serialNo;

        /// <summary>
        /// The same fixed address is also returned by the public Address property.
        /// </summary>
        [Browsable(false)]
        internal static int DeviceAddress => 2;
        
        /// <summary>
        /// True only while a factory test is running. Properties then stops querying the device.
        /// </summary>
        internal bool IsDeviceBusy => Test != null && Test.IsTestRunning;

        [Browsable(false)]
        public RALMEFEN.Devices.IProperty this[string name]
        {
            // Spaces are removed so that a display name such as "Serial Number" resolves to the
            // SerialNumber property. The getter forces a fresh pull. The setter forwards
            // value?.Value, so a null property writes null.
            get => GetProperty(_asciiPropertyConverter, GetType().GetProperty(name.Replace(" ", string.Empty)), true);
            set => SetProperty(_asciiPropertyConverter, value?.Value, name.Replace(" ", string.Empty));
        }
        
        private RALMEFEN.Devices.IProperty[] _properties;
        [Browsable(false)]
        public RALMEFEN.Devices.IProperty[] Properties
        {
            get
            {
                // While a test runs, the last snapshot is returned instead of querying the device.
                // That snapshot is null if no read has happened yet.
                if (!IsDeviceBusy)
                {
                    _properties = GetProperties();
                }
                return _properties;
            }
        }

        [TCMExportableProperty(CanConfigure = true, Command = ETcmModbusCommand.ModelNumber,
                               AsciiCommand = ETcmAsciiCommand.ModelNumber,
                               IsConstant = false)]
        public string Model
        {
            get
            {
                // The cache is only filled by a non-empty read. An empty reply leaves _model
                // empty, so the next access asks the device again.
                if (string.IsNullOrEmpty(_model))
                {
                    _model = ToNullTruncatedString(this.GetProperty<string>(_asciiPropertyConverter));
                }
                return _model;
            }
        }

        [TCMExportableProperty(CanConfigure = true, Command = ETcmModbusCommand.SerialNumber,
                               AsciiCommand = ETcmAsciiCommand.SerialNumber,
                               IsConstant = false)]
        public string SerialNumber
        {
            get
            {
                if (string.IsNullOrEmpty(_serialNo))
                {
                    _serialNo = ToNullTruncatedString(this.GetProperty<string>(_asciiPropertyConverter));
                    // Both blank replies and the factory placeholder become string.Empty. Because
                    // IsNullOrEmpty is true for that value, the device is queried again on every
                    // later access.
                    if (string.IsNullOrWhiteSpace(_serialNo) ||
                        FactoryDefaultSerialNumber.Equals(_serialNo, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _serialNo = string.Empty;
                    }
                }
                return _serialNo;
            }
        }

        /// <summary>
        /// The capacity is derived from Model through the lookup table in GetCapacity, not read
        /// from the device.
        /// </summary>
        public string Capacity => ToNullTruncatedString(GetCapacity());

        [TCMExportableProperty(CanConfigure = false, 
                               AsciiCommand = ETcmAsciiCommand.Models,
                               IsConstant = true)]
        public string[] SupportedModels => StringToStringArray(this.GetProperty<string>(_asciiPropertyConverter));

        [TCMExportableProperty(CanConfigure = false,
                               AsciiCommand = ETcmAsciiCommand.MachineModes,
                               IsConstant = true)]
        public string[] AvailableTestModes => StringToStringArray(this.GetProperty<string>(_asciiPropertyConverter));

        [TCMExportableProperty(CanConfigure = false,
                               AsciiCommand = ETcmAsciiCommand.Mode,
                               IsConstant = true)]
        public string TestMode => ToNullTruncatedString(this.GetProperty<string>(_asciiPropertyConverter));


        [TCMExportableProperty(CanConfigure = false,
                               AsciiCommand = ETcmAsciiCommand.State,
                               IsConstant = true)]
        public string MachineState => ToNullTruncatedString(this.GetProperty<string>(_asciiPropertyConverter));

        public string BaseUnit => "mm";

        [TCMExportableProperty(CanConfigure = true, 
                               Command = ETcmModbusCommand.Unit,
                               AsciiCommand = ETcmAsciiCommand.Unit,
                               IsConstant = true)]
        public string Unit
        {
            // Trailing NUL padding and whitespace in the reply are stripped before the value is
            // returned.
            get => ToNullTruncatedString(this.GetProperty<string>(_asciiPropertyConverter));
            set => SetProperty(_asciiPropertyConverter, value);
        }
        
        [TCMExportableProperty(CanConfigure = true, AsciiCommand = ETcmAsciiCommand.Speed,
                               IsConstant = true)]
        public TypedUnits.Amount Speed
        {
            get
            {
                var speed = this.GetProperty<string>(_asciiPropertyConverter);
                // The reply is treated as a bare number in millimetres per minute. For example,
                // "120.5\0" becomes an Amount of 120.5 in that unit. A null or empty reply gives
                // null.
                return string.IsNullOrEmpty(speed) ? null
                    : new TypedUnits.Amount($"{ToNullTruncatedString(speed)} {StandardUnits.SpeedUnits.MilliMeterPerMinute.Symbol}");
            }
            set
            {
                // Null values and units that are not speeds are rejected. Any compatible unit is
                // converted, so 1 mm/s is sent as 60. Math.Round keeps 2 decimals, and midpoints
                // round to even.
                if (value == null || !value.Unit.IsCompatibleTo(StandardUnits.SpeedUnits.MilliMeterPerMinute))
                    throw new InvalidDataException("Invalid speed");

                SetProperty(_asciiPropertyConverter, Math.Round(value.ConvertedTo(StandardUnits.SpeedUnits.MilliMeterPerMinute).Value, 2));
            }
        }

        [TCMExportableProperty(CanConfigure = true, AsciiCommand = ETcmAsciiCommand.TtyPc, 
                               IsConstant = false)]
        public ComPortSetting PortSetting
        {
            // Returns null when the reply is missing, malformed or raises an error (see
            // GetPortSettings).
            get => GetPortSettings(ETcmAsciiCommand.TtyPc);
            set => SetPortSettings(ETcmAsciiCommand.TtyPc, value);
        }

        [TCMExportableProperty(CanConfigure = true, AsciiCommand = ETcmAsciiCommand.TtyDf,
                               IsConstant = false)]
        public ComPortSetting DfgPortSetting
        {
            get => GetPortSettings(ETcmAsciiCommand.TtyDf);
            set => SetPortSettings(ETcmAsciiCommand.TtyDf, value);
        }

        [TCMExportableProperty(
            CanConfigure = false, 
            Command = ETcmModbusCommand.FirmwareVersion,
            AsciiCommand = ETcmAsciiCommand.Identification,
            IsConstant = true)]
        public string FirmwareVersion
        {
            get
            {
                var fw = ToNullTruncatedString(this.GetProperty<string>(_asciiPropertyConverter));
                if (!string.IsNullOrEmpty(fw))
                {
                    // The identification reply spans several lines. Only a line of the form "CI
                    // VERSION:<value>" with exactly one colon is used, and its value part is
                    // returned untrimmed. For example, "CI VERSION: 1.4" yields " 1.4".
                    string[] lines = fw.Split(new[] {'\r', '\n'},StringSplitOptions.RemoveEmptyEntries);
                    foreach(string line in lines)
                    {
                        string[] li=line.Split(':');
                        if (li.Length==2 && li[0].Trim().Equals("CI VERSION"))
                            return li[1];
                    }
                }
                // Fallback when no such line is found: the value held in the last Properties
                // snapshot. This is null if Properties was never read.
                return _properties?.FirstOrDefault(p => p.Name == "FirmwareVersion")?.Value?.ToString();

            }
        }

        [TCMExportableProperty(CanConfigure = false,
                               AsciiCommand = ETcmAsciiCommand.SpeedRange,
                               IsConstant = true)]
        public RALMEFEN.Devices.Range<string> SpeedRange
        {
            // Null when the reply is empty or holds fewer than two millimetre values (see
            // StringToRange).
            get => StringToRange(this.GetProperty<string>(_asciiPropertyConverter));
        }

        [TCMExportableProperty(CanConfigure = false,
                               AsciiCommand = ETcmAsciiCommand.MachineUnits,
                               IsConstant = true)]
        public string[] AvailableUnits => StringToStringArray(this.GetProperty<string>(_asciiPropertyConverter));


        [Browsable(false)]
        public RALMEFEN.Devices.Factory.IFactoryTest Test { get; }

        [Browsable(false)]
        [TCMExportableProperty(AsciiCommand = ETcmAsciiCommand.Loopback)]
        public bool Loopback
        {
            get => GetLoopback();
            set => SetLoopback(value);
        }
        [Browsable(false)]
        public System.DateTime LastCalibrationDate => throw new NotSupportedException($"{nameof(LastCalibrationDate)} not supported");
        [Browsable(false)]
        public System.DateTime CalibrationDueDate => throw new NotSupportedException($"{nameof(CalibrationDueDate)} not supported");
        [Browsable(false)]
        public int DueDaysForCalibrationWarning
        {
            get => throw new NotSupportedException($"{nameof(DueDaysForCalibrationWarning)} not supported");
        }
        [Browsable(false)]
        public string HardwareVersion => throw new NotSupportedException();
        [Browsable(false)]
        public int Resolution {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        [Browsable(false)]
        public int Address => DeviceAddress;

        public void Refresh()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Maps known model names to travel capacity. Model is read through its cached getter.
        /// </summary>
        private string GetCapacity()
        {
            var capacityByModel = new Dictionary<string, string> 
            {
                { "TCM100S", "406 mm" },
                { "TCM350S", "406 mm" },
                { "TCM100E", "812 mm" },
                { "TCM350E", "812 mm" }
            };
            // A model not in the table yields "406" with no unit suffix.
            return capacityByModel.GetValueOrDefault(Model, "406");
        }

        private bool SetInternalDeviceProperty(ETcmAsciiCommand command, string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Logger.Error($"Cannot change the {command} as the given string empty/null");
                throw new ArgumentException($"Invalid {command}.");
            }

            // Only empty input throws. The state check and the write report failure as false, and
            // any exception is logged at debug level and swallowed.
            bool ret = false;
            try
            {
                var state = _device.GetDeviceState();
                // Identity fields may only be written in these two states. In any other state
                // nothing is sent and false is returned.
                if (state is ETCMState.Factory or ETCMState.Unprogrammed)
                {
                    ret = SetPropertyValue(command, data);
                }
                else
                {
                    Logger.Error($"Cannot change the {command} due to current state : {state}");
                }
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, $"Error while changing {command} : {data}");
            }

            return ret;
        }

        private void SetLoopback(bool enable)
        {
            // The Clear command is sent before the loopback write. ClearCacheCommands skips it
            // when the device is not connected.
            ClearCacheCommands();
            SetPropertyValue(ETcmAsciiCommand.Loopback, enable ? "on" : "off");
        }

        public void ClearCacheCommands()
        {
            if (_device.Connected)
            {
                _commandBuilder.Execute(_commandBuilder.Build(ETcmAsciiCommand.Clear, EAccess.Set));
            }
        }

        private bool GetLoopback()
        {
            ClearCacheCommands();
            var result = GetPropertyValue<string>(ETcmAsciiCommand.Loopback);
            // Accepts only "on" or "off", ignoring case. Any other reply throws
            // CommunicationException rather than guessing a state.
            if (result.Equals("off", StringComparison.InvariantCultureIgnoreCase))
                return false;
            else if (result.Equals("on", StringComparison.InvariantCultureIgnoreCase))
                return true;
            throw new CommunicationException("Couldn't read the loopback status");
        }

        private void SetPortSettings(ETcmAsciiCommand command, ComPortSetting setting)
        {
            try
            {
                // The wire format is whatever ComPortSetting.ToString produces. Failures are only
                // logged, so the property setter gives the caller no sign that the write failed.
                SetPropertyValue(command, setting.ToString());
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, $"Error occured while setting - {command}");
            }
        }

        private ComPortSetting GetPortSettings(ETcmAsciiCommand command)
        {
            try
            {
                var value = GetPropertyValue<string>(command);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // Expects four dash-separated fields: baud, data bits, parity and stop bits.
                    // For example, "9600-8-N-1" gives Baudrate 9600, DataBits 8, Parity "N" and
                    // StopBits "1". Any other count returns null, and non-numeric numbers raise
                    // FormatException, which is caught and also gives null.
                    var tokens = value.Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Count() == 4)
                    {
                        return new ComPortSetting
                        {
                            Baudrate = Convert.ToInt32(tokens[0]),
                            DataBits = Convert.ToInt32(tokens[1]),
                            Parity = tokens[2],
                            StopBits = tokens[3]
                        };
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, $"Error occured while getting COM settings - {command}");
            }
            return null;
        }

        private string ConvertFileToDFU(string firmwareFile)
        {
            if (!firmwareFile.EndsWith(".tcm", StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.Error($"Error while converting the file {firmwareFile} to DFU");
                throw new ArgumentException("Firmware file in invalid format");
            }

            return firmwareFile;
        }

        protected string[] StringToStringArray(string responseData)
        {
            // Only the first line is used. Spaces and NULs both act as separators, and empty
            // entries are dropped, so "A B\0\0" gives ["A", "B"]. An empty string gives null.
            using var sr = new StringReader(responseData);
            return sr.ReadLine()?.Split(new [] { " ", "\0" }, StringSplitOptions.RemoveEmptyEntries);
        }
   
        /// <summary>
        /// Virtual so that a subclass can supply its own property list. Properties calls it
        /// whenever no test is running.
        /// </summary>
        protected virtual RALMEFEN.Devices.IProperty[] GetProperties()
        {
            return _asciiPropertyConverter.GetProperties<TCMDeviceConfiguration>();
        }
        
        private RALMEFEN.Devices.IProperty GetProperty(IPropertyConverter propertyConverter, PropertyInfo property, bool forcePull = false, bool throwIfNotSupported = false)
        {
            return propertyConverter.GetProperty(property, forcePull, throwIfNotSupported);
        }

        /// <summary>
        /// The compiler fills propertyName with the calling member's name, so a call inside the
        /// Model getter passes "Model".
        /// </summary>
        private TResult GetProperty<TResult>(IPropertyConverter propertyConverter, [CallerMemberName] string propertyName = "")
        {
            return propertyConverter.GetProperty<TResult>(null, propertyName);
        }

        /// <summary>
        /// Wraps a single value in a one-element array for the array overload.
        /// </summary>
        private void SetProperty(IPropertyConverter propertyConverter, object data, [CallerMemberName] string propertyName = "")
        {
            SetProperty(propertyConverter, new [] { data }, propertyName);
        }
        private void SetProperty(IPropertyConverter propertyConverter, object[] data, [CallerMemberName] string propertyName = "")
        {
            propertyConverter.SetProperty(null, data, propertyName);
        }

        internal TResult GetPropertyValue<TResult>(ETcmAsciiCommand command, object optionalParam = null)
        {
            // The cast depends on the converter built in the constructor being a
            // PropertyConverter<TCMDeviceConfiguration, ETcmAsciiCommand>. Any other type would
            // throw InvalidCastException. This path addresses a command directly instead of a
            // property name.
            return ((PropertyConverter<TCMDeviceConfiguration, ETcmAsciiCommand>)_asciiPropertyConverter).GetPropertyValue<TResult>(command, optionalParam, Array.Empty<object>());
        }

        internal bool SetPropertyValue(ETcmAsciiCommand command, object data)
        {
            return ((PropertyConverter<TCMDeviceConfiguration, ETcmAsciiCommand>)_asciiPropertyConverter).SetPropertyValue(command, null, new[] { data });
        }
        private void OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e)
        {
            // Converts the updater's progress into the factory progress type: success is the
            // inverse of IsFailed, and the total is fixed at 100.
            FirmwareUpdating?.Invoke(this, new RALMEFEN.Devices.Factory.ProgressEventArgs(e.Percentage, e.Message, !e.IsFailed, 100));
        }
        private RALMEFEN.Devices.Range<string> StringToRange(string response)
        {
            RALMEFEN.Devices.Range<string> range = null;
            if (!string.IsNullOrEmpty(response))
            {
                using var sr = new StringReader(response);
                // Matches numbers with at most one decimal digit followed by "mm", ignoring case.
                // For example, "Range 1mm 500.5mm" yields Minimum "1mm" and Maximum "500.5mm".
                // Only the first two matches are used.
                var matchCollection = System.Text.RegularExpressions.Regex.Matches(sr.ReadLine(), @"\d+(\.\d)?mm", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (matchCollection.Count >= 2)
                {
                    range = new RALMEFEN.Devices.Range<string>()
                    {
                        Minimum = matchCollection[0].Value,
                        Maximum = matchCollection[1].Value
                    };
                }
            }
            return range;
        }

        public bool SetSerialNumber(string serialNumber)
        {
            // Returns false when the device is not in the Factory or Unprogrammed state or the
            // write fails. It throws on an empty value.
            return SetInternalDeviceProperty(ETcmAsciiCommand.SerialNumber, serialNumber);
        }

        public bool SetModel(string model)
        {
            return SetInternalDeviceProperty(ETcmAsciiCommand.ModelNumber, model);
        }

        public string GetLog(int logNumber)
        {
            Logger.Debug($"Getting Log{logNumber}");
            // The log number travels as the command's optional parameter.
            return GetPropertyValue<string>(ETcmAsciiCommand.Log, logNumber);
        }

        public void SetBootMode()
        {
            // The boot mode command carries no data, so null is sent as its single value.
            SetPropertyValue(ETcmAsciiCommand.BootMode, null);
        }

        public RALMEFEN.Devices.FirmwareUpdateResult UpdateFirmware(string firmware, bool eraseAll = false)
        {
            // An empty path throws before anything is sent to the device.
            if (string.IsNullOrEmpty(firmware))
            {
                Logger.Error($"firmware file cannot be empty/null");
                throw new ArgumentException("Invalid Test Type.");
            }

            try
            {

                Logger.Debug("Setting device to Boot mode");
                // Boot mode has to come first. The updater then waits for the device to show up as
                // a DFU device before flashing.
                SetBootMode();

                var updater = new DfuSeFirmwareUpdate(DeviceIdentifiers.VID.cyrivik_welvonogroup, DeviceIdentifiers.PID.tcm);
                updater.OnFirmwareUpdateProgress += OnFirmwareUpdateProgress;

                Logger.Info("------------Initiating Firmware update - File: " + firmware + "-----------");
                // Task.Run(...).Result blocks the caller until flashing ends. Exceptions thrown
                // inside arrive wrapped and are caught below, where they become a failed result
                // instead of propagating.
                var result = Task.Run(async () =>
                            {
                                var upgradeResult = new RALMEFEN.Devices.FirmwareUpdateResult();
                                bool dfuDeviceAvailable = await updater.WaitForDfuSeDeviceToBeAvailable();
                                // If the DFU device never appears, the file is not flashed and a
                                // failed result is returned.
                                if (dfuDeviceAvailable)
                                {
                                    var flashResult = await updater.UpdateFirmware(new FileInfo(firmware));
                                    upgradeResult.Success = flashResult.Success;
                                    upgradeResult.Error = flashResult.ErrorMessage;
                                }
                                else
                                {
                                    upgradeResult.Success = false;
                                    upgradeResult.Error = "Unable to retrieve device after switching to DFUse mode.";
                                }

                                return upgradeResult;
                            }).Result;
                Logger.Info("Firmware update is " + (result.Success ? "successful" : "failed - " + result.Error));
                return result;
            }
            catch (System.Exception ex)
            {
                var error = $"Error while updating the firmware ex: {ex.Message}";
                Logger.Error(ex, error);
                return new RALMEFEN.Devices.FirmwareUpdateResult()
                {
                    Error = error,
                    Success = false
                };
            }
        }

        public void Save()
        {
            //can Not be implemented
        }
        /// <summary>
        /// The device must be a TCMDevice. With any other type, _device is null and every later
        /// device call made through it fails.
        /// </summary>
        public TCMDeviceConfiguration(RALMEFEN.Devices.IDevice device, RALMEFEN.Jallatix.Devices.Interfaces.ICommandBuilder commandBuilder)
        {
            _commandBuilder = commandBuilder;

            _device = device as TCMDevice;

            // The factory test and the converter are both built over the same device, and the
            // converter also receives this object so it can reach its properties.
            Test = new TCMFactoryTest(_device);

            _asciiPropertyConverter = new AsciiPropertyConverter<TCMDeviceConfiguration>(this, _device, commandBuilder);
        }

        /// <summary>
        /// Strips whitespace, then NUL padding, then whitespace again, so "12.3\0\0 " becomes "12.3".
        /// </summary>
        public string ToNullTruncatedString(string value)
        {
            // Null input returns null through the ?. operator.
            return value?.Trim().Trim('\0').Trim();
        }
    }
}
