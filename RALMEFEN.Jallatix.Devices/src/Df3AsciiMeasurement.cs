/*
 * Measurement for a Df3 gauge using the ASCII command set. Commands go through an ASCII builder
 * bound to the Df3 device, and readings are parsed by an ASCII gauge reader bound to the primary
 * device. In Periodic mode a timer polls GetCurrentReading and raises readings, or reports an
 * overload or disconnection. In other modes, start checks gauge sync, sizes the buffer, saves and
 * then zeroes the gauge zero option, sends the collection-mode command and STARTTEST, and, when
 * primary, starts the gauge reader. Stop undoes this in reverse and restores the saved zero
 * option, which is the state shared between start and stop. Combined readings carry the enabled
 * data source's value first and the primary device's second.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Test.Creation;
using System;
using System.Linq;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class Df3AsciiMeasurement : MeasurementBase
    {
        /// <summary>
        /// The device given as primaryDevice at construction. Its value is the second field of a
        /// combined reading, and it joins MeasuringDevices when enabled and different from
        /// PrimaryMeasuringDevice.
        /// </summary>
        private RALMEFEN.Jallatix.Devices.ExtendedMeasuringDeviceBase _primaryDevice;

        #region Non-Public methods

        /// <summary>
        /// Clears the collection mode by casting CollectionMode straight to an ASCII command. This
        /// relies on the two enums sharing numeric values.
        /// </summary>
        private void ResetDataCollectionMode()
        {
            Logger.Debug("Send STOP BURST and TEST Command");
            CommandBuilder.Execute(CommandBuilder.Build((EDf3AsciiCommand)CollectionMode, EAccess.Clear));
        }
        /// <summary>
        /// Looks at a live TRUEMEASUREMENT reply to decide whether parsing must expect a decimal
        /// point. For example, "12.50" enables strict decimals and "1250" disables them. The
        /// setting is made on AsciiGaugeResponse itself, not on an instance.
        /// </summary>
        private void SetReadingFilters(Int32 datarate)
        {
            try
            {
                var ds = this.GetMeasurementEnabledDataSources().FirstOrDefault() as IExtendedMeasuringDevice;
                if (ds != null)
                {
                    var value = (CommandBuilder.Execute(CommandBuilder.Build(EDf3AsciiCommand.TRUEMEASUREMENT, EAccess.Get, null, ds.Id)) as AsciiResponse).Data as string;
                    if (value != null && !string.IsNullOrEmpty(value))
                    {
                        AsciiGaugeResponse.StrictDecimalPointEnabled = value.Contains('.');
                        Logger.Debug("Strict decimals " + (AsciiGaugeResponse.StrictDecimalPointEnabled ? "enabled" : "disabled"));
                    }
                }

                var reader = this.GaugeReader as AsciiGaugeReader;
                if (reader != null)
                {
                    // The spurious-reading filter is turned on whenever the reader is an
                    // AsciiGaugeReader, whether or not a data source was found above.
                    reader.EnableReadingFilter = true; // gauge firmware supports Filtering.

                    Logger.Debug($"Spurious reading filter is enabled:{reader.EnableReadingFilter}");
                }
            }
            catch (System.Exception excep)
            {
                // Any failure is only logged at debug level, so starting data collection continues
                // with the previous parser settings.
                Logger.Debug(excep, "Couldn't update the Reading Parser.");
            }
        }

        /// <summary>
        /// Replaces ArbitraryReading with GlobalZeroOffset and sends other options as their own
        /// enum value, instead of the base class's 1/3/4 table.
        /// </summary>
        protected override Byte GetZeroOption(EZero resetOption)
        {
            return Convert.ToByte(resetOption == EZero.ArbitraryReading ? EZero.GlobalZeroOffset : resetOption);
        }

        /// <summary>
        /// After the base resets the reader, an enabled primary device distinct from
        /// PrimaryMeasuringDevice is added and the reader is reset again so that it sees the new
        /// source.
        /// </summary>
        public override void UpdateAttachedDataSources()
        {
            base.UpdateAttachedDataSources();
            if (_primaryDevice != null && _primaryDevice != PrimaryMeasuringDevice && _primaryDevice.IsEnabled)
            {
                MeasuringDevices.Add(_primaryDevice);
                GaugeReader.ResetDataSources();
            }
        }
        #endregion

        #region IDevicemeasurement implementation

        /// <summary>
        /// Reads from the first enabled data source and parses with the invariant culture, so the
        /// reply must use '.' as the decimal mark. The value is converted through
        /// PrimaryMeasuringDevice, and null is returned when no source is enabled.
        /// </summary>
        public override Amount GetCurrentReading(string dsName)
        {
            var dataSource = this.GetMeasurementEnabledDataSources().FirstOrDefault();
            if (dataSource != null)
            {
                var command = CommandBuilder.Build(EDf3AsciiCommand.TRUEMEASUREMENT, EAccess.Get, null, dataSource.Id);
                var value = Convert.ToSingle((CommandBuilder.Execute(command) as RALMEFEN.Devices.IResponse).Data, System.Globalization.CultureInfo.InvariantCulture);
                return PrimaryMeasuringDevice.MeasurementToAmount(value);
            }

            return null;
        }

        /// <summary>
        /// Results come from the Df3 device's test configuration. For any other device or
        /// configuration this throws "Invalid Mode", whatever mode string is passed.
        /// </summary>
        public override Amount[] GetModeReading(string mode)
        {
            var dfDevce = PrimaryMeasuringDevice as Df3Device;
            if (dfDevce != null && dfDevce.Configuration is ITestConfiguration)
            {
                return (dfDevce.Configuration as ITestConfiguration).GetTestResult(mode);
            }

            throw new InvalidParameterException("Invalid Mode");
        }

        /// <summary>
        /// Sends COMBINEDTRUEMEASUREMENT and splits the reply on commas, dropping empty entries.
        /// </summary>
        public override RALMEFEN.Devices.IReadingPacket GetCurrentReading()
        {
            try
            {
                RALMEFEN.Devices.ReadingPacket reading = null;
                var dataSource = this.GetMeasurementEnabledDataSources().FirstOrDefault();
                if (dataSource != null)
                {
                    var command = CommandBuilder.Build(EDf3AsciiCommand.COMBINEDTRUEMEASUREMENT, EAccess.Get, null, dataSource.Id);
                    var data = (CommandBuilder.Execute(command) as RALMEFEN.Devices.IResponse).Data;
                    if (data != null)
                    {
                        var strValue = data.ToString();
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            // Two or more fields are required. For example, "1.25,3.50" gives 1.25
                            // to the enabled data source, keyed by its quantity type number, and
                            // 3.5 to _primaryDevice, keyed by its descriptor id. Further fields
                            // are ignored, and a single field yields null.
                            var values = strValue.Split(',', StringSplitOptions.RemoveEmptyEntries);
                            if (values.Count() > 1)
                            {
                                // Primary device is expected to be responded first.
                                var pValue = Convert.ToSingle(Convert.ToDecimal(values[0], System.Globalization.CultureInfo.InvariantCulture));
                                // The first field is parsed through decimal before being converted
                                // to a float.
                                reading = new RALMEFEN.Devices.ReadingPacket(new[] { new System.Collections.Generic.KeyValuePair<string, Amount>(((int)dataSource.QuantityType).ToString(), dataSource.MeasurementToAmount(pValue)) });

                                var secValue = Convert.ToSingle((values[1]), System.Globalization.CultureInfo.InvariantCulture);
                                reading.Readings.Add(_primaryDevice.DataSourceDescriptorId, _primaryDevice.MeasurementToAmount(secValue));
                            }
                        }
                    }
                }
                // Null here means no enabled source, no data, or too few fields.
                return reading;
            }
            catch (CommunicationException exception)
            {
                Logger.Error(exception, "Error occurred while getting the currnt reading");
                // Communication failures reach the caller, so the timer path can detect a lost
                // link.
                throw;
            }
            catch (System.Exception exception)
            {
                // Any other failure is logged and turned into a null result.
                Logger.Error(exception, "Error occurred while getting the currnt reading");
            }

            return null;
        }

        /// <summary>
        /// Always throws; only the Normal mode exists for this gauge.
        /// </summary>
        public override void SetMode(string mode)
        {
            throw new NotSupportedException($"{PrimaryMeasuringDevice.DataSourceType} with id {PrimaryMeasuringDevice.Id} doesn't support different operating modes.");
        }

        public override string GetCurrentMode()
        {
            return EMode.Normal.ToString();
        }

        /// <summary>
        /// Each peak is read with GetModeReading, using the peak's numeric value as an EMode name.
        /// A peak that fails is logged and skipped, and the others still run.
        /// </summary>
        public override RALMEFEN.Jallatix.Devices.PeakReading[] GetPeakReadings(params EPeak[] peaks)
        {
            System.Collections.Generic.List<PeakReading> reading = new System.Collections.Generic.List<PeakReading>();
            foreach (var p in peaks)
            {
                try
                {
                    var values = GetModeReading(((EMode)p).ToString());

                    // Values[0] may contains a primaryreading. merge PR into indvidual peak to keep the reading mode central.
                    int index = 0;
                    // Values are taken in order, one per enabled data source within each row;
                    // index runs on across rows, so the row count is the array length divided by
                    // the number of sources.
                    for (int i = 0; i < values.Length / Math.Max(1, this.GetMeasurementEnabledDataSources().Count()); i++)
                    {
                        // For example, with two enabled sources and four values there are two
                        // rows. Each row's PeakReading takes the first source's value as its main
                        // reading and adds the second source's value to Readings. With five values
                        // the integer division still gives two rows, and the fifth value is
                        // unused.
                        PeakReading peakReading = null;

                        foreach (var dataSource in this.GetMeasurementEnabledDataSources())
                        {
                            if (peakReading == null)
                            {
                                peakReading = new PeakReading(dataSource.DataSourceDescriptorId, values[index++], p);
                            }
                            else
                            {
                                peakReading.Readings.Add(dataSource.DataSourceDescriptorId, values[index++]);
                            }
                        }

                        reading.Add(peakReading);
                    }
                }
                catch (System.Exception excep)
                {
                    Logger.Error(excep, $"Error occured while getting {p} reading");
                }
            }

            return reading.ToArray();
        }
        #endregion

        /// <summary>
        /// Always throws; filter values can only be set.
        /// </summary>
        public override int GetFilterValue(EFilter option)
        {
            throw new NotSupportedException("Getting Filter value is not supported");
        }

        /// <summary>
        /// The value must be one of the option's filter constants. Its position in that array, not
        /// the value itself, is sent as a byte; if the value is the third entry, byte 2 is sent.
        /// With duplicate entries, IndexOf picks the first.
        /// </summary>
        public override void SetFilterValue(EFilter option, int value)
        {
            var filters = GetFilterConstants(option);

            if (filters.Contains(value))
            {
                int index = Array.IndexOf(filters, value);
                CommandBuilder.Execute(CommandBuilder.Build(EDf3AsciiCommand.GAUGE_FILTER, EAccess.Set, new object[] { Convert.ToByte(index) }));
            }
            else
            {
                throw new InvalidParameterException($"Invalid value for {option}");
            }
        }

        /// <summary>
        /// Always throws; polarity can only be read.
        /// </summary>
        protected override void SetPolarity(bool normal)
        {
            throw new NotSupportedException("Doesn't support Get polarity");
        }

        /// <summary>
        /// Returns true when the reply's second character is '-'; a one-character reply gives
        /// false.
        /// </summary>
        protected override bool GetPolarity()
        {
            try
            {
                var data = (CommandBuilder.Execute(CommandBuilder.Build(EDf3AsciiCommand.POLARITY, EAccess.Get)) as RALMEFEN.Devices.IResponse).Data;
                if (data != null)
                {
                    var strValue = data.ToString();
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        return ((strValue.Length > 1) && (strValue[1] == '-'));
                    }
                }
            }
            catch (System.Exception excep)
            {
                Logger.Error(excep, "Error occured while retrieving the polarity");
            }

            // Reached on a null or empty reply and after any logged error, so callers never get a
            // default value.
            throw new CommunicationException("Couldn't get the polarity information");

        }
        /// <summary>
        /// The connection state is read once at the start. Polling happens only in Periodic mode,
        /// and a device that starts disconnected triggers OnGaugeDisconnected on every tick.
        /// </summary>
        protected override void OnTimerElapsed(Object sender, long e)
        {
            Boolean hasConnection = this.PrimaryMeasuringDevice.Connected;
            try
            {
                if (hasConnection && CollectionMode == ECollectionMode.Periodic)
                {
                    Logger.Trace($"Time elapsed to get new reading from the device");
                    MeasuringEventSink?.OnReadingReceived(new RALMEFEN.Devices.IReadingPacket[] { GetCurrentReading() });
                }
            }
            catch (CommandException exception)
            {
                ((IForceMeasuringEvents)MeasuringEventSink)?.OnOverloaded();
                // A command error from the gauge is reported to the sink as an overload, without
                // treating it as a disconnection.
                Logger.Info(exception, "Error occured while getting the current reading");
            }
            catch (System.Exception excep)
            {
                Logger.Info(excep, "Error occured while getting the current reading");
                // Other errors mostly come from CommunicationException, since GetCurrentReading
                // swallows the rest. A failed probe read marks the gauge as disconnected.
                if (!TryGetCurrentReading(PrimaryMeasuringDevice, out _))
                {
                    // device connectivity is lost, then gauge reader should die off.
                    hasConnection = false;
                }
            }

            if (!hasConnection)
            {
                OnGaugeDisconnected();
            }
        }

        /// <summary>
        /// Sets up and starts collection for the current mode. Non-periodic modes reconfigure the
        /// gauge; Periodic mode only starts the timer-based polling.
        /// </summary>
        protected override void OnStartDataCollection(double interval)
        {
            try
            {
                if (CollectionMode != ECollectionMode.Periodic)
                {
                    // The periodic timer is stopped first so it cannot poll while the gauge is
                    // reconfigured.
                    _timer?.Stop();
                    if (!IsSyncWithGaugeSource())
                    {
                        throw new DataSourceException(RALMEFEN.Jallatix.Devices.Enums.EDataSourceException.Mismatch);
                    }

                    // The interval is taken in milliseconds, and Convert.ToInt32 rounds to the
                    // nearest even integer. An interval of 10 gives a data rate of 100 and a
                    // buffer of 10. An interval of 200 gives a rate of 5, and a size of 0 that is
                    // raised to 1. An interval of 0 divides to infinity, and the conversion
                    // throws.
                    var dataRate = Convert.ToInt32(1000 / interval);
                    var size = Convert.ToInt32(100 / interval);
                    ReadingBufferSize = size > 1 ? size : 1;
                    UseGaugeBreakDetection = true;

                    SetReadingFilters(dataRate);

                    // First check the mode of normal measurment zero
                    string mode = (CommandBuilder.Execute(CommandBuilder.Build(EDf3AsciiCommand.GAUGE_ZERO_OPTION, EAccess.Get)) as RALMEFEN.Devices.IResponse).Data as string;
                    if (mode != null && !string.IsNullOrEmpty(mode))
                    {
                        // The current option is saved so stop can restore it. If parsing fails,
                        // Enum.TryParse leaves _gaugeZeroOption at default(EZero).
                        Enum.TryParse(mode, out _gaugeZeroOption);
                    }

                    // And then set it zero. We need this to be zero to maintains
                    //1. Linear reading 2.Speed
                    CommandBuilder.Execute(CommandBuilder.Build(EDf3AsciiCommand.GAUGE_ZERO_OPTION, EAccess.Set, new object[] { Convert.ToInt32(default(EZero)) }));

                    Logger.Info($"Initiate data collection - {interval} ms");
                    // A negative acknowledgement of the mode command is only logged, and start
                    // continues.
                    var response = CommandBuilder.Execute(CommandBuilder.Build((EDf3AsciiCommand)CollectionMode, EAccess.Set, new object[] { dataRate })) as AsciiResponse;
                    if(response!=null)
                    {
                        if (response.Acknowledged != null && response.Acknowledged == false)
                        {
                            Logger.Error($"Didn't receive the acknowledgement from the device to initiate the BURST mode");
                        }
                    }

                    try
                    {
                        response = CommandBuilder.Execute(CommandBuilder.Build(EDf3AsciiCommand.STARTTEST, EAccess.Set)) as AsciiResponse;
                        if (response != null)
                        {
                            if (response.Acknowledged != null && response.Acknowledged == false)
                            {
                                Logger.Error($"Couldn't start the test as the device didn't acknowledged it");
                                throw new CommandException(ECommandException.Unknown);
                            }
                        }
                    }
                    catch (CommandException exception)
                    {
                        Logger.Info(exception, "Could not start the test due to START TEST command error " + exception.Message);
                        // When STARTTEST is refused, the collection mode is cleared before
                        // rethrowing so the gauge is not left streaming.
                        ResetDataCollectionMode();
                        throw;
                    }

                    Logger.Info("Commands are sent to start the data collection...");

                    // Only the primary measurement starts the gauge reader, and only in Burst
                    // mode. It also processes readings even when the reader was not started here.
                    if (IsPrimary)
                    {
                        if (CollectionMode == ECollectionMode.Burst)
                        {
                            Logger.Info("Start the gauge reader");
                            _periodicMeasurements = GaugeReader.Start(Convert.ToInt32(interval));
                        }

                        this.ProcessReadings();
                    }
                }
                else
                {
                    Logger.Info("Start the periodic ...");
                    StartPeriodic(interval);
                }
            }
            catch (System.Exception excep)
            {
                Logger.Error(excep, $"Error occured while running initiating the DataCollection in {CollectionMode} mode");
                throw;
            }
        }

        /// <summary>
        /// Non-periodic stop sends device commands only while connected. It completes the reader,
        /// clears the mode, sends STOPTEST and restores the saved zero option.
        /// </summary>
        protected override void OnStopDataCollection()
        {
            if (CollectionMode != ECollectionMode.Periodic)
            {
                if (this.PrimaryMeasuringDevice.Connected)
                {
                    GaugeReader.CompleteAdding(); // this will stop the Listener.

                    // Set it back to ominal option
                    ResetDataCollectionMode();
                    // Set it back to NonZero

                    try
                    {
                        // STOPTEST and the restore share one try block, so if STOPTEST throws the
                        // old zero option is not restored. The error is only logged.
                        CommandBuilder.Execute(CommandBuilder.Build(EDf3AsciiCommand.STOPTEST, EAccess.Set));

                        // Set back the old GAUGE_ZERO_OPTION. if any.
                        CommandBuilder.Execute(CommandBuilder.Build(EDf3AsciiCommand.GAUGE_ZERO_OPTION, EAccess.Set, new object[] { Convert.ToInt32((_gaugeZeroOption)) }));
                    }
                    catch (System.Exception exp)
                    {
                        Logger.Info(exp, "Error occured while stopping the test");
                    }
                }

                Logger.Info("Stop data collection completed...");
            }
            else
            {
                StopPeriodic();
            }
        }
        #region Constructor
        /// <summary>
        /// Holds the gauge zero option saved at start for restoring at stop; it stays
        /// GlobalZeroOffset until a start reads the device's value.
        /// </summary>
        EZero _gaugeZeroOption = EZero.GlobalZeroOffset;
        /// <summary>
        /// The base class works with the Df3 device and its ASCII command builder, while the gauge
        /// reader is bound to the primary device.
        /// </summary>
        protected internal Df3AsciiMeasurement(ExtendedMeasuringDeviceBase primaryDevice, ExtendedMeasuringDeviceBase df3Device)
                : base(df3Device, new AsciiCommandBuilder<RALMEFEN.Jallatix.Devices.Enums.EDf3AsciiCommand>(df3Device), new AsciiGaugeReader(primaryDevice))
        {
            _primaryDevice = primaryDevice;
        }
        #endregion

    }
}
