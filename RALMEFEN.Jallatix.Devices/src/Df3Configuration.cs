/*
 * Maps typed device settings onto device commands through the property converter, command builder
 * and measuring source inherited from the base configuration. Simple settings go through the base
 * getters and setters, while composite ones (load averaging, load and test limits, break
 * detection, start and stop conditions) are split across several commands or packed into byte
 * blocks and rebuilt on read. Test results are requested with retries, parsed from comma-separated
 * text and paired with the enabled data sources. Firmware updates send `.axm` files to a data
 * source's own updater; other files are unzipped and flashed over DFU after the device enters boot
 * mode. When a DFU update completes without failure, the test configurations are reset and
 * language text files from the firmware folder are uploaded.
 */
using Cyrivik.DfuUtility;
using StandardUnits;
using TypedUnits;
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using RALMEFEN.Test.Common;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace RALMEFEN.Jallatix.Devices
{
    /// <summary>
    /// Each exported property carries an ExportableProperty attribute with its device command and
    /// flags for export, configuration and constancy.
    /// </summary>
    public class Df3Configuration : Configuration, IDf3Configuration
    {
        internal Df3Configuration(ICommandBuilder commandBuilder, IMeasuringDevice measuringSource) : base(commandBuilder, measuringSource)
        {
        }
        
        /// <summary>
        /// Static, so one value is shared by every instance; Address only reports it, and only code
        /// in the same assembly can change it.
        /// </summary>
        internal static int DeviceAddress { get; set; } = 16;

        [ExportableProperty(IsExportable = false, Command = EDf3Command.NUMBEROFOVERLOADS)]
        public int NumberOfOverloads => GetProperty<int>();

        [ExportableProperty(IsExportable = false, Command = EDf3Command.DEVICEADDRESS)]
        public int Address => DeviceAddress;

        [ExportableProperty(IsExportable = true, Command = EDf3Command.LANGUAGE)]
        public string Language
        {
            get => GetProperty<string>();
            // Passes null as the first argument, where EnableBuzzer passes index 1; the string
            // goes to the device unchanged.
            set => SetProperty(null, value);
        }
                
        [ExportableProperty(CanConfigure = false, Command = EDf3Command.DECIMAL_SEPARATOR)]
        public bool EnablePointSeparator
        {
            get => GetProperty<bool>();
            // The flag is sent as the integer 1 or 0, not as a bool.
            set => SetProperty(null, value ? 1 : 0);
        }

        [ExportableProperty(CanConfigure = false, Command = EDf3Command.CAPACITY, IsConstant = true)]
        public float Capacity
        {
            get => GetProperty<float>();
            set => SetProperty(null, value);
        }

        [ExportableProperty(CanConfigure = false, Command = EDf3Command.DISPLAYMODE)]
        public EDisplayMode DisplayMode
        {
            // Read as a byte and cast to the enum; the setter passes the enum value as is.
            get => (EDisplayMode)GetProperty<byte>();
            set => SetProperty(null, value);
        }

        [ExportableProperty(CanConfigure = false, Command = EDf3Command.FEATUREENABLE)]
        public bool EnableBuzzer
        {
            // Reads and writes only the entry at index 1 of the FEATUREENABLE command, sent as 1
            // or 0; no other entry of that command is touched in this class.
            get => GetProperty<bool>(1);
            set => SetProperty(1, value ? 1 : 0);
        }

        [ExportableProperty(CanConfigure = false, Command = EDf3Command.DISPLAYBRIGHTNESS)]
        public int DisplayBrightness
        {
            get => GetProperty<int>();
            set => SetProperty(null, value);
        }

        [ExportableProperty(IsExportable = false, CanConfigure = false, Command = EDf3Command.AUTOSHUTDOWN)]
        [Browsable(false)]
        public Tuple<bool, int> AutoShutdown
        {
            // The tuple is (enabled, value); SetTupleProperty and GetTupleProperty handle both
            // halves in one command.
            get => GetTupleProperty(EDf3Command.AUTOSHUTDOWN);
            set => SetTupleProperty(EDf3Command.AUTOSHUTDOWN, value);
        }

        [ExportableProperty(IsExportable = false, CanConfigure = false, Command = EDf3Command.AUTODIM)]
        [Browsable(false)]
        public Tuple<bool, int> AutoDim
        {
            get => GetTupleProperty(EDf3Command.AUTODIM);
            set => SetTupleProperty(EDf3Command.AUTODIM, value);
        }

        [Browsable(false)]
        public EMode Mode
        {
            // The getter always reports Normal and the setter always throws, so callers must not
            // assign this property.
            get => EMode.Normal;
            set => throw new NotSupportedException("DFG3 doesn't support operating mode");
        }

        [ExportableProperty(IsExportable = false)]
        [Browsable(false)]
        public LoadAverage LoadAverage
        {
            // Hidden from property grids and not exported; each get issues three command reads and
            // each set sends three commands.
            get => GetLoadAverage();
            set => SetLoadAverage(value);
        }
        
        [ExportableProperty(IsExportable = false)]
        [Browsable(false)]
        public Limit LoadLimit
        {
            get => GetLoadLimit();
            // Read and written as three separate commands: the enable flag and the low and high
            // setpoints.
            set => SetLoadLimt(value);
        }

        [ExportableProperty(IsExportable = false)]
        [Browsable(false)]
        public BreakDetector BreakDetector { get => GetBreakDetector();
            // Hidden and not exported; the trigger point is always written, and the percentage
            // drop only for the two percent modes.
            set { SetBreakDetector(value); }
        }

        [ExportableProperty(IsExportable = false)]
        [Browsable(false)]        
        public TestCondition StartCondition { get => GetStartCondition();
            // The device holds this as one packed byte block; the packing is done in
            // SetStartCondition and undone in GetStartCondition.
            set => SetStartCondition(value);
        }

        [ExportableProperty(IsExportable = false)]
        [Browsable(false)]        
        public TestStopCondition StopCondition { get => GetStopCondition();
            // Packed into one byte block like the start condition, but with a different category
            // numbering.
            set => SetStopCondition(value);
        }

        [ExportableProperty(CanConfigure = false, Command = EDf3Command.ZERO_BUTTON)]
        public EDf3Zero ZeroButton
        {
            // Read as a byte and cast to EDf3Zero; ZeroOnBoot below uses the same type under
            // another command.
            get => (EDf3Zero)GetProperty<byte>();
            set => SetProperty(null, value);
        }

        [ExportableProperty(CanConfigure = false, Command = EDf3Command.ZERO_ON_BOOT)]
        public EDf3Zero ZeroOnBoot
        {
            get => (EDf3Zero)GetProperty<byte>();
            set => SetProperty(null, value);
        }

        /// <summary>
        /// Starts with the enum's integer value and swaps it for a short text code only when the
        /// command builder is the ASCII builder; for example, TensionPeak becomes "TP" on that
        /// builder and its integer value on any other, and an unlisted mode becomes an empty
        /// string.
        /// </summary>
        private object OperatingModeToCommandMode(EMode mode)
        {
            object returnValue = (int)mode;

            if (_commandBuilder is AsciiCommandBuilder<EDf3AsciiCommand>)
            {
                switch (mode)
                {
                    case EMode.Normal:
                        returnValue = "X";
                        break;
                    case EMode.TensionPeak:
                        returnValue = "TP";
                        break;
                    case EMode.CompressionPeak:
                        returnValue = "CP";
                        break;
                    case EMode.TensionBreak:
                        returnValue = "TB";
                        break;
                    case EMode.CompressionBreak:
                        returnValue = "CB";
                        break;
                    case EMode.LoadAverage:
                        returnValue = "LA";
                        break;
                    default: returnValue = string.Empty;
                        break;
                }
            }

            return returnValue;
        }

        private void SetTupleProperty(EDf3Command command, Tuple<bool, int> value)
        {
            // The flag and the number go out as two values of one command; for example, (true, 30)
            // is sent as byte 1 followed by 30.
            SetPropertyValue(command, null, Convert.ToByte(value.Item1 ? 1 : 0), value.Item2);
        }

        private Tuple<bool, int> GetTupleProperty(EDf3Command command)
        {
            Tuple<bool, int> returnValue = null;

            // A tuple is built only when the reply is a non-empty object array; any other reply
            // gives null. For example, [1, 30] becomes (true, 30); any first element other than 1
            // becomes false.
            if(_propertyConverter.GetPropertyValue<object>(command, null) is object[] property && property.Any())
            {
                    returnValue = new Tuple<bool, int>(Convert.ToInt32(property[0]) == 1, Convert.ToInt32(property[1]));
            }

            return returnValue;
        }                    

        private IEnumerable<T> CommaSeparatedStringToNumeric<T>(string data)
        {
            // Empty entries are dropped and each part is converted with the invariant culture, so
            // "12.5,,3" gives 12.5 and 3. Conversion is deferred until the sequence is enumerated,
            // so parse errors surface at the caller's ToArray.
            return data.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(p => Convert.ChangeType(p, typeof(T), System.Globalization.CultureInfo.InvariantCulture)).Cast<T>();
        }

        /// <summary>
        /// Get the result for a requested test mode.
        /// Valid mode types are Normal, Peak/Break, LoadAverage
        /// </summary>
        public Amount[] GetTestResult(string mode)
        {
            // The do-while below makes at most three attempts.
            int retryCount = 3;

            string result = string.Empty;            
            // Enum.Parse is case-sensitive and throws on an unknown name before any attempt is
            // made.
            EMode evaluationMode = (EMode)Enum.Parse(typeof(EMode), mode);
            float[] readings = null;

            do
            {
                try
                { 
                    (_measuringSource as ICommunicationInfo)?.Communication.Flush();
                    // The mode argument is the text code or integer chosen by
                    // OperatingModeToCommandMode.
                    result = _propertyConverter.GetPropertyValue<string>(EDf3Command.GET_TEST_RESULT, OperatingModeToCommandMode(evaluationMode));
                    // ToArray is inside the try, so a reply that fails to parse is caught and
                    // retried like a failed request.
                    readings = CommaSeparatedStringToNumeric<float>(result).ToArray();

                }
                catch (System.Exception ex)
                {
                    Logger.Debug(ex, $"Error occured while collecting the {evaluationMode} result: {result}");
                    // Clearing the result makes the loop condition request another attempt.
                    result = string.Empty;
                }
            }
            while (--retryCount > 0 && string.IsNullOrWhiteSpace(result));

            
            // Reached after three blank or failed attempts.
            if (string.IsNullOrWhiteSpace(result))
                throw new InvalidDataException($"Couldn't retrieve {evaluationMode} result");

            var amounts = new List<Amount>();
            // If the measurement is not a MeasurementBase, the method returns an empty array even
            // though readings were received.
            MeasurementBase measurement = _measuringSource.Measurement as MeasurementBase;
            
            if(measurement != null)
            {
                var dataSources = measurement.GetMeasurementEnabledDataSources().ToArray();
                for(int index = 0; index < dataSources.Length; index++)
                {
                    // The reading at position i is converted by the i-th enabled data source, so
                    // the reply order must match the data source order.
                    amounts.Add(dataSources[index].MeasurementToAmount(readings[index]));
                }
            }

            return amounts.ToArray();
        } 

        protected override IProperty[] GetProperties()
        {
            // The property list is taken for this class's own type.
            return _propertyConverter.GetProperties<Df3Configuration>();
        }


        public void Reset()
        {
           // Reset and SetZero send the same ZERO command with the source Id as a byte and differ
           // only in the value, 4 here and 1 in SetZero.
           SetPropertyValue(EDf3Command.ZERO, Convert.ToByte(_measuringSource.Id), 4);
        }

        public void SetZero()
        {
            SetPropertyValue(EDf3Command.ZERO, Convert.ToByte(_measuringSource.Id), 1);
        }

        public void SetUnit(string unit)
        {
            // The unit string goes to the device unchanged, addressed by the source Id.
            SetPropertyValue(EDf3Command.UNIT, Convert.ToByte(_measuringSource.Id), unit);
        }

        private void SetLoadAverage(LoadAverage loadAverage)
        {
            // Three commands in order: the enable flag, then the preload converted to newtons,
            // then the timeout converted to milliseconds; a 1 kN preload is sent as 1000.
            SetPropertyValue(EDf3Command.LOAD_AVERAGING, null, loadAverage.IsEnabled);
            SetPropertyValue(EDf3Command.LOAD_AVERAGING_PRELOAD, null, loadAverage.Preload.ConvertedTo(ForceUnits.Newton).Value);
            SetPropertyValue(EDf3Command.LOAD_AVERAGING_TIMEOUT, null, loadAverage.Timeout.ConvertedTo(TimeUnits.MilliSecond).Value); 
        }

        private LoadAverage GetLoadAverage()
        {
            // Values come back as floats wrapped in newtons and milliseconds, so the units given
            // on set are not kept; a 2 s timeout reads back as 2000 ms.
            return new LoadAverage
            {
                IsEnabled = _propertyConverter.GetPropertyValue<bool>(EDf3Command.LOAD_AVERAGING),
                Preload = new Amount((double)_propertyConverter.GetPropertyValue<float>(EDf3Command.LOAD_AVERAGING_PRELOAD), ForceUnits.Newton),
                Timeout = new Amount((double)_propertyConverter.GetPropertyValue<float>(EDf3Command.LOAD_AVERAGING_TIMEOUT), TimeUnits.MilliSecond)
            };
        }

        private void SetLoadLimt(Limit limit)
        {
            // Both setpoints are converted to newtons before sending; the enable flag goes first.
            SetPropertyValue(EDf3Command.LOAD_LIMIT, null, limit.IsEnabled);
            SetPropertyValue(EDf3Command.LOAD_LIMIT_LOWSETPOINT, null, limit.Minimum.ConvertedTo(ForceUnits.Newton).Value);
            SetPropertyValue(EDf3Command.LOAD_LIMIT_HIGHSETPOINT, null, limit.Maximum.ConvertedTo(ForceUnits.Newton).Value);
        }

        private Limit GetLoadLimit()
        {
            // Setpoints come back in newtons, whatever units were used when they were set.
            return new Limit
            {
                IsEnabled = _propertyConverter.GetPropertyValue<bool>(EDf3Command.LOAD_LIMIT),
                Maximum = new Amount((double) _propertyConverter.GetPropertyValue<float>(EDf3Command.LOAD_LIMIT_HIGHSETPOINT), ForceUnits.Newton),
                Minimum = new Amount((double) _propertyConverter.GetPropertyValue<float>(EDf3Command.LOAD_LIMIT_LOWSETPOINT), ForceUnits.Newton)
            };
        }   
        
        /// <summary>
        /// The enable flag and the limiting method share one command; with Setpoint the low, high
        /// and nominal values follow, and with any other method Value is sent as the bandwidth.
        /// </summary>
        private void SetTestLimit(ResultLimit testLimit)
        {
            SetPropertyValue(EDf3Command.TESTLIMIT, null, testLimit.IsEnabled, testLimit.Limiting);

            if (testLimit.Limiting == ELimitingMethod.Setpoint)
            {
                SetPropertyValue(EDf3Command.TESTLIMIT_LOWSETPOINT, null, testLimit.Minimum.ConvertedTo(ForceUnits.Newton).Value);
                SetPropertyValue(EDf3Command.TESTLIMIT_HIGHSETPOINT, null, testLimit.Maximum.ConvertedTo(ForceUnits.Newton).Value);
                SetPropertyValue(EDf3Command.TESTLIMIT_NOMINALSETPOINT, null, testLimit.Value.ConvertedTo(ForceUnits.Newton).Value);
            }
            else
                SetPropertyValue(EDf3Command.TESTLIMIT_BANDWIDTH, null, testLimit.Value.ConvertedTo(ForceUnits.Newton).Value);
        }

        private ResultLimit GetTestLimit()
        {
            var returnValue = new ResultLimit();
            // The reply is taken as an object array: element 0 greater than zero means enabled,
            // and element 1 is cast through a byte to the limiting method.
            var limit = _propertyConverter.GetPropertyValue<object[]>(EDf3Command.TESTLIMIT);

            returnValue.IsEnabled = Convert.ToInt32(limit[0]) > 0;
            returnValue.Limiting = (ELimitingMethod)Convert.ToByte(limit[1]);

            // Maximum and Minimum are filled only for Setpoint; otherwise only Value is set, from
            // the bandwidth command.
            if(returnValue.Limiting == ELimitingMethod.Setpoint)
            {
                returnValue.Maximum = new Amount((double)_propertyConverter.GetPropertyValue<float>(EDf3Command.TESTLIMIT_HIGHSETPOINT), ForceUnits.Newton);
                returnValue.Minimum = new Amount((double)_propertyConverter.GetPropertyValue<float>(EDf3Command.TESTLIMIT_LOWSETPOINT), ForceUnits.Newton);
                returnValue.Value = new Amount((double)_propertyConverter.GetPropertyValue<float>(EDf3Command.TESTLIMIT_NOMINALSETPOINT), ForceUnits.Newton);
            }
            else
                returnValue.Value = new Amount((double)_propertyConverter.GetPropertyValue<float>(EDf3Command.TESTLIMIT_BANDWIDTH), ForceUnits.Newton);

            return returnValue;
        }
        
        private void SetBreakDetector(BreakDetector breakDetector)
        {
            // The enable flag and the detection mode share one command, and the trigger point is
            // always written in newtons.
            SetPropertyValue(EDf3Command.BREAK_DETECTION, null, breakDetector.IsEnabled, breakDetector.BreakDetection);
            SetPropertyValue(EDf3Command.BREAKDETECTION_TRIGGERPOINT, null, breakDetector.TriggerPoint.ConvertedTo(ForceUnits.Newton).Value);

            if (breakDetector.BreakDetection == EBreakDetection.Percent_Break_Compression || breakDetector.BreakDetection == EBreakDetection.Percent_Break_Tension)
            {
                SetPropertyValue(EDf3Command.BREAKDETECTION_PERCENTAGEDROP, null, breakDetector.PercentageDrop);
            }
        }

        private BreakDetector GetBreakDetector()
        {
            var returnValue = new BreakDetector();
            // Element 0 greater than zero means enabled; element 1 is cast through a byte to the
            // detection mode.
            var breakDetection = _propertyConverter.GetPropertyValue<object[]>(EDf3Command.BREAK_DETECTION);

            returnValue.IsEnabled = Convert.ToInt32(breakDetection[0]) > 0;
            returnValue.BreakDetection = (EBreakDetection)Convert.ToByte(breakDetection[1]);
            returnValue.TriggerPoint = new Amount((double)_propertyConverter.GetPropertyValue<float>(EDf3Command.BREAKDETECTION_TRIGGERPOINT), ForceUnits.Newton);

            // For the other detection modes PercentageDrop keeps its default.
            if (returnValue.BreakDetection == EBreakDetection.Percent_Break_Compression || returnValue.BreakDetection == EBreakDetection.Percent_Break_Tension)
            {
                returnValue.PercentageDrop = _propertyConverter.GetPropertyValue<float>(EDf3Command.BREAKDETECTION_PERCENTAGEDROP);
            }

            return returnValue;
        }

        private void SetStartCondition(TestCondition startCondition)
        {
            // A null condition or null value becomes zero milliseconds, which is packed as the
            // time category with value 0.
            Amount amount = startCondition?.Value;
            var data = new ByteBlock();

            if(amount == null)
                amount = Amount.Zero(TimeUnits.MilliSecond);
            
            // The packed block is one category byte (time 0, force 1, load 2) followed by four
            // value bytes in host byte order.
            var unitType = UnitTypeMapper.FromUnitType(amount.Unit.UnitType);

            switch (unitType)
            {
                // Each category case writes its byte and jumps to the shared Strain case, which
                // appends the value and sends the block.
                case EQuantity.Load:
                    data.Append((byte)2);
                    goto case EQuantity.Strain;
                case EQuantity.Time:
                    data.Append((byte)0);
                    goto case EQuantity.Strain;
                case EQuantity.Force:
                    data.Append((byte)1);
                    goto case EQuantity.Strain;
                case EQuantity.Length:
                case EQuantity.Strain:
                    // Time is converted to whole milliseconds and written as an int, so 2 s
                    // becomes 2000; other quantities are written as a float in the amount's own
                    // unit, without conversion.
                    data.Append(unitType == EQuantity.Time ? BitConverter.GetBytes(Convert.ToInt32(amount.ConvertedTo("ms").Value)) : BitConverter.GetBytes(Convert.ToSingle(amount.Value)));
                    _propertyConverter.SetPropertyValue(EDf3Command.TEST_START_CONDITION, null, data.ToArray());
                    break;

                default:
                    // Any quantity not listed above is rejected with an exception.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private TestCondition GetStartCondition()
        {
            // Returns null for a null or empty reply.
            var value = _propertyConverter.GetPropertyValue<byte[]>(EDf3Command.TEST_START_CONDITION);

            if(value != null && value.Any())
            {
                int categoryValue = Convert.ToInt32(value[0]);
                // A category byte other than 0, 1 or 2 leaves the quantity as Strain.
                EQuantity category = EQuantity.Strain;

                switch(categoryValue)
                {
                    case 0:
                        category = EQuantity.Time;
                        break;
                    case 1:
                        category = EQuantity.Force;
                        break;
                    case 2:
                        category = EQuantity.Load;
                        break;
                }

                // Bytes 1 to 4 carry the value.
                var data = new ByteBlock(value).GetSubData(1, 4);
                // Category 0 (time) is read as an int and every other category as a float; for
                // example, [0, int 1500] gives 1500 in the time base unit.
                float val = categoryValue > 0 ? ByteBlock.ToFloat(data.ToArray()) : ByteBlock.ToInt(data.ToArray());
                return new TestCondition
                {
                    //there is no switch, when the switch is on, the value will be greater than zero                    
                    Enabled = val > 0,
                    Value = new Amount(val, BaseUnits.GetBaseUnit(category))
                };
            }

            return null;
        }
            
        /// <summary>
        /// Category codes here are shifted by one from the start condition: time 1, force 2, load
        /// 3.
        /// </summary>
        private void SetStopCondition(TestStopCondition stopCondition)
        {
            Amount amount = stopCondition?.Value;
            var data = new ByteBlock();

            if(amount != null)
            {
                // A value is packed only when StopOn is DataSource; the block is then a category
                // byte plus four value bytes.
                if (stopCondition.StopOn == TestStopCondition.ECondition.DataSource)
                {
                    var unitType = UnitTypeMapper.FromUnitType(amount.Unit.UnitType);
                    switch (unitType)
                    {
                        case EQuantity.Load:
                            data.Append((byte)3);
                            goto case EQuantity.Length;
                        case EQuantity.Time:
                            data.Append((byte)1);
                            goto case EQuantity.Length;
                        case EQuantity.Force:
                            data.Append((byte)2);
                            goto case EQuantity.Length;
                        case EQuantity.Length:
                            // Time is written as whole milliseconds in an int and the other
                            // quantities as a float in their own unit, the same rule as the start
                            // condition.
                            data.Append(unitType == EQuantity.Time ? BitConverter.GetBytes(Convert.ToInt32(amount.ConvertedTo("ms").Value)) : BitConverter.GetBytes(Convert.ToSingle(amount.Value)));
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
            else
            {
                // With no value, the block is a single byte holding the StopOn enum value.
                data.Append(Convert.ToByte(stopCondition.StopOn));
            }

            // One send covers all the paths above.
            _propertyConverter.SetPropertyValue(EDf3Command.TEST_STOP_CONDITION, null, data.ToArray());
        }

        private TestStopCondition GetStopCondition()
        {
            // Returns null for a null or empty reply.
            var value = _propertyConverter.GetPropertyValue<byte[]>(EDf3Command.TEST_STOP_CONDITION);

            if (value != null && value.Any())
            {
                // A first byte of 0 means disabled, 1 to 3 mean a data-source stop with a value,
                // and anything higher is cast straight to the stop condition.
                int categoryValue = Convert.ToInt32(value[0]);
                var returnValue = new TestStopCondition
                {
                    Enabled = categoryValue > 0
                };

                // For example, byte 2 followed by float 50 gives a DataSource stop of 50 in the
                // force base unit.
                if (returnValue.Enabled && categoryValue <= 3)
                {
                    returnValue.StopOn = TestStopCondition.ECondition.DataSource;
                    var category = EQuantity.Strain;

                    switch (categoryValue)
                    {
                        case 1:
                            category = EQuantity.Time;
                            break;
                        case 2:
                            category = EQuantity.Force;
                            break;
                        case 3:
                            category = EQuantity.Load;
                            break;
                    }

                    // Bytes 1 to 4 carry the value. Category 1 (time) is read as an int, and
                    // otherwise as a float.
                    var data = new ByteBlock(value).GetSubData(1, 4);
                    // Here, unlike the start condition, only category 1 is read as an int.
                    float val = categoryValue != 1 ? ByteBlock.ToFloat(data.ToArray()) : ByteBlock.ToInt(data.ToArray());
                    returnValue.Value = new Amount(val, BaseUnits.GetBaseUnit(category));
                }
                else
                   returnValue.StopOn = (TestStopCondition.ECondition)categoryValue;

                return returnValue;
            }

            return null;
        }
        

        public override void SetBootMode()
        {
            // Sends the boot loader command with no value; UpdateFirmware calls this before
            // waiting for the DFU device.
            SetPropertyValue(EDf3Command.BOOTLOADERMODE, null, null);
        }

        private void OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e, string directory)
        {
            // Only a completed update that did not fail triggers the configuration reset and the
            // language upload, in that order and before the final progress event.
            if (e.IsComplete && !e.IsFailed)
            {
                ResetTestConfigurations();
                UploadLanguageFiles(directory);
            }

            // Every event is forwarded, with success set to the opposite of the failure flag and a
            // maximum of 100.
            OnFirmwareUpdating(new ProgressEventArgs(e.Percentage, e.Message, !e.IsFailed, 100f));
        }

        public override FirmwareUpdateResult UpdateFirmware(string firmwareFile, bool eraseAll = false)
        {
            // This check sits outside the try, so an empty path throws to the caller instead of
            // returning a failed result.
            if (string.IsNullOrEmpty(firmwareFile))
            {
                Logger.Error("firmware file cannot be empty/null");
                throw new ArgumentException("Invalid Test Type.");
            }

            try
            {
                // The extension check is case-sensitive, so ".AXM" takes the unzip route.
                if (Path.GetExtension(firmwareFile) == ".axm")
                {
                    return UpgradeAxM(firmwareFile, eraseAll);
                }

                // If unzipping fails, this keeps the given file as the file to flash.
                var firmwareUpdateFile = firmwareFile;
                
                try
                {
                    var directoryName = Path.GetDirectoryName(firmwareFile);

                    using (ZipArchive archive = ZipFile.Open(firmwareFile, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Only the first archive entry is used: its folder name gives both the
                            // subfolder and the file name, with the archive's extension. For
                            // example, archive C:\fw\pkg.dfu with first entry v1/a.bin gives
                            // C:\fw\v1\v1.dfu.
                            firmwareUpdateFile = Path.Combine(directoryName, Path.GetDirectoryName(entry.FullName), Path.GetDirectoryName(entry.FullName) + Path.GetExtension(firmwareFile));
                            break;
                        }
                        // Extracts everything next to the archive, overwriting existing files.
                        archive.ExtractToDirectory(directoryName, true);
                    }
                }
                catch(System.Exception ex)
                {
                    // An unzip failure is only logged; the File.Exists check below decides whether
                    // the update goes on.
                    Logger.Debug(ex, "Cannot unzip the " + firmwareFile + ".");
                }

                if (File.Exists(firmwareUpdateFile))
                {
                    Logger.Debug("Setting device to Boot mode");
                    // Boot mode is requested first, and the updater then waits for the device to
                    // reappear as a DFU device.
                    SetBootMode();

                    DfuSeFirmwareUpdate updater = new DfuSeFirmwareUpdate(DeviceIdentifiers.VID.Cyrivik, DeviceIdentifiers.PID.DFE);
                    // The language files are later taken from the folder of the flashed file,
                    // which is the extracted folder when an archive was used.
                    updater.OnFirmwareUpdateProgress += (s, e) => OnFirmwareUpdateProgress(s, e, Path.GetDirectoryName(firmwareUpdateFile));
                    Logger.Info("------------Initiating Firmware update - File: " + firmwareFile + "-----------");

                    // Task.Run followed by Result blocks the caller until the update ends; a
                    // thrown exception surfaces wrapped and is turned into a failed result by the
                    // outer catch.
                    var updateResult = Task.Run(async () => 
                    {
                        FirmwareUpdateResult upgradeResult = new FirmwareUpdateResult();

                        if (await updater.WaitForDfuSeDeviceToBeAvailable())
                        {
                            var result = await updater.UpdateFirmware(new FileInfo(firmwareUpdateFile));

                            upgradeResult.Success = result.Success;
                            upgradeResult.Error = result.ErrorMessage;

                            return upgradeResult;
                        }

                        // Reached when the device never showed up in DFU mode.
                        upgradeResult.Success = false;
                        upgradeResult.Error = "Unable to retrieve device after switching to DFUse mode.";
                        return upgradeResult;
                    })
                        .Result;

                    Logger.Info("Firmware update " + (updateResult.Success ? "succeeded" : "failed - " + updateResult.Error));
                    return updateResult;
                }
                else
                {
                    // Thrown inside the try, so a missing file becomes a failed result rather than
                    // an exception for the caller.
                    throw new System.Exception("Could not locate the firmware file at " + firmwareUpdateFile);
                }
            }
            catch(System.Exception ex)
            {
                // Every failure after the argument check ends here and is returned as a result
                // with Success false.
                string message = "Error while updating the firmware ex: " + ex.Message;
                Logger.Error(ex,message);
                return new FirmwareUpdateResult
                {
                    Error = message,
                    Success = false
                };
            }
        }

        private FirmwareUpdateResult UpgradeAxM(string firmwareFile, bool eraseAll)
        {
            // The `.axm` route hands the file to a new data source's configuration and forwards
            // its progress events through this object's FirmwareUpdating.
            var dataSource = new DataSource(_measuringSource, _commandBuilder, 1, true, "AfM_Simulation 12-34-56-78 N");
            ((IFirmwareUpdate)dataSource.Configuration).FirmwareUpdating += (s, e) => OnFirmwareUpdating(e);
            return ((IFirmwareUpdate)dataSource.Configuration).UpdateFirmware(firmwareFile, eraseAll);
        }

        private void ResetTestConfigurations()
        {
            // Does nothing unless the measuring source is a Df3Device.
            if(_measuringSource is Df3Device device)
            {
                // The earlier connection state decides in the finally block whether to disconnect,
                // so a connection made here is closed again.
                bool wasConnected = device.Connected;

                try
                {
                    if (device.WaitAndConnect(1000, 3))
                    {
                        Logger.Debug("<-------- Resetting the test configuration------->");

                        //DFE has up to 2 test configurations, the DFG has 5
                        int upperBound = device.Name.Contains("DFE", StringComparison.OrdinalIgnoreCase) ? 2 : 5;
                        // Indexes are 1-based and inclusive: 2 when the device name contains the
                        // checked text, 5 otherwise. A failure on one index is logged and the loop
                        // goes on.
                        for (int testConfigIndex = 1; testConfigIndex <= upperBound; testConfigIndex++)
                        {
                            try
                            {
                                device.DeviceOperations.ResetTestConfiguration(testConfigIndex);
                            }
                            catch (System.Exception ex)
                            {
                                Logger.Error(ex, $"Error occured while resetting the test configuration {testConfigIndex}");
                            }
                        }

                        Logger.Debug("<-------- Completed restting of test configurations------->");
                    }
                }
                catch (System.Exception ex)
                {
                    // Connection errors are only logged, so a failed reset never stops the
                    // firmware flow.
                    Logger.Error(ex, "Error occured while connecting the gauge and resetting the test configurations");
                }
                finally
                {
                    if (!wasConnected)
                    {
                        device.Disconnect();
                    }
                }
            }
        }

        private void UploadLanguageFiles(string languageFolder)
        {
            if (_measuringSource is Df3Device device)
            {
                bool wasConnected = device.Connected;

                try
                {
                    if (device.WaitAndConnect(500, 3))
                    {
                        Logger.Debug("<-------- Initiating the upload of langauge files------->");

                        // Each matching file is written to the device under LANG/ with its own
                        // file name and its full text; a failure on one file is logged and the
                        // rest continue.
                        string[] languageFiles = Directory.GetFiles(languageFolder, "*.TXT");
                        if (languageFiles.Any())
                        {
                            foreach (var file in languageFiles)
                            {
                                try
                                {
                                    device.DeviceOperations.Write($"LANG/{Path.GetFileName(file)}", File.ReadAllText(file));
                                }
                                catch(System.Exception ex)
                                {
                                    Logger.Error(ex, "Error occured while uploading " + file);
                                }
                            }

                            // The reboot happens only when at least one file was found. Setting
                            // wasConnected afterwards keeps the finally block from calling
                            // Disconnect after the reboot.
                            device.DeviceOperations.Reboot();
                            wasConnected = true;
                        }
                    }

                    // Also logged when the connection attempt returned false and nothing was
                    // uploaded.
                    Logger.Debug("<-------- Completed the uploading of language files------->");
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex, "Error occured while connecting the gauge and uploading language files");
                }
                finally
                {
                    // Disconnects only if the device was not connected before and no reboot took
                    // place.
                    if (!wasConnected)
                        device.Disconnect();
                }
            }
        }
    }
}
