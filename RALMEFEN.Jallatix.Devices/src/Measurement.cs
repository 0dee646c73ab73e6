/*
 * Drives one measuring device family over Modbus-style commands sent through CommandBuilder,
 * exposing the MeasurementBase operations for live readings, filters, polarity and peak or mode
 * results. Data collection runs either through a base-class timer that pushes single readings or
 * through device-side streaming that is configured and started by an ordered command sequence and
 * stopped by the reverse. Logged data is pulled from a CSV file on the device, where header lines
 * choose the data sources and hex rows become timed reading packets. Most commands are addressed
 * to the first measurement-enabled data source, and the constructor registers this instance with
 * its GaugeReader.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Test.Creation;
using RALMEFEN.Devices;
using StandardUnits;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices;

public class Measurement : MeasurementBase
{
    /// <summary>
    /// Device-side path read by GetLoggedReadings; rows in it are parsed by ExtractBlockDataSources
    /// and CsvReadingToReading.
    /// </summary>
    private const string DataLogFile = "datalog/datalog.csv";

    /// <summary>
    /// Turns one logged data row into a packet with one entry per data source plus a trailing time
    /// entry; field order must match dataSources, which comes from the most recent header line.
    /// </summary>
    private IReadingPacket CsvReadingToReading(string reading, int ticks,
        IExtendedMeasuringDevice[] dataSources)
    {
        var readings = reading.Split(",", StringSplitOptions.RemoveEmptyEntries);
        var blockCnt = dataSources.Count();
        var staged = new KeyValuePair<string, Amount>[blockCnt + 1];

        for (var cnt = 0; cnt < blockCnt; cnt++)
        {
            // Each field is the hex text of a float's 32-bit pattern, reinterpreted rather than
            // converted; for example "0x3F800000" parses to 1065353216 and reads back as 1.0f,
            // since GetBytes and ToSingle use the same byte order.
            var value = BitConverter.ToSingle(
                BitConverter.GetBytes(uint.Parse(readings[cnt].Replace("0x", string.Empty),
                    System.Globalization.NumberStyles.AllowHexSpecifier)));

            // The key is the numeric value of the source's quantity type as text, and the raw
            // float is scaled into an Amount by the device itself.
            staged[cnt] = new KeyValuePair<string, Amount>(((int) dataSources[cnt].QuantityType).ToString(),
                dataSources[cnt].MeasurementToAmount(value));
        }

        // The last slot holds the elapsed milliseconds computed by the caller, so the packet has
        // blockCnt + 1 entries.
        staged[blockCnt] = new KeyValuePair<string, Amount>(TimeIdentifier,
            new Amount(ticks, TimeUnits.MilliSecond));
        
        return new StagedReadingPacket(staged);
    }

    /// <summary>
    /// Builds a command addressed to the source's Id as a byte and returns the device response; a
    /// null source, as when no source is enabled and FirstOrDefault returns null, throws
    /// CommunicationException.
    /// </summary>
    private IResponse ExecuteDataSourceOne(IExtendedMeasuringDevice dataSource,
        EDf3Command commandValue, EAccess access, object[] data,
        bool handleAck)
    {
        if (dataSource != null)
        {
            var cmd = CommandBuilder.Build(commandValue, access, data, Convert.ToByte(dataSource.Id)) as
                ModbusCommand<EDf3Command>;
            cmd!.HandleAcknowledgement = handleAck;

            return CommandBuilder.Execute(cmd);
        }

        throw new CommunicationException("No data source(s) is enabled");
    }

    /// <summary>
    /// Sends the same command to every enabled source and discards the responses; an exception from
    /// one source propagates out of Array.ForEach and the remaining sources are not sent the
    /// command.
    /// </summary>
    private void ExecuteDataSourceMany(EDf3Command commandValue, EAccess access,
        object[] data, bool handleAck)
    {
        Array.ForEach(GetMeasurementEnabledDataSources().ToArray(), p =>
        {
            var cmd = CommandBuilder.Build(commandValue, access, data, Convert.ToByte(p.Id)) as
                ModbusCommand<EDf3Command>;
            cmd!.HandleAcknowledgement = handleAck;

            CommandBuilder.Execute(cmd);
        });
    }

    /// <summary>
    /// Maps each header column to a unit (LOAD to newtons, EXTN to millimetres, TORQUE to
    /// newton-millimetres) and picks the first gauge-reader device whose base unit is compatible;
    /// columns with no matching device add nothing, and the result keeps header order.
    /// </summary>
    private IExtendedMeasuringDevice[] ExtractBlockDataSources(string header)
    {
        var parameters = header.Split(",", StringSplitOptions.RemoveEmptyEntries);
        var dataSources = new List<IExtendedMeasuringDevice>();

        foreach (var parameter in parameters)
        {
            var headingUnit = Unit.None;

            switch (parameter)
            {
                case "LOAD":
                    headingUnit = ForceUnits.Newton;
                    break;

                case "EXTN":
                    headingUnit = LengthUnits.MilliMeter;
                    break;

                case "TORQUE":
                    headingUnit = TorqueUnits.NewtonMillimeter;
                    break;
            }

            var device = GaugeReader.DataSourceMeasuringDeviceMap.Values.FirstOrDefault(p =>
                p.BaseUnit.IsCompatibleTo(headingUnit));

            if (device is not null)
                dataSources.Add(device);
        }


        return dataSources.ToArray();
    }

    /// <summary>
    /// Casting CollectionMode to EDf3Command relies on the two enums sharing numeric values for the
    /// streaming modes; Clear access is what cancels that mode on every enabled source.
    /// </summary>
    private void ResetDataCollectionMode(bool processAck)
    {
        Logger.Debug("Send STOP BURST and TEST Command");
        // stop burst data and stop test are required to reinit the previous mode
        ExecuteDataSourceMany((EDf3Command) CollectionMode, EAccess.Clear, null, processAck);
    }

    /// <summary>
    /// Reads the named source once via TRUEMEASUREMENT through the retry wrapper (count 1),
    /// converts the response to a float and lets the device scale it into an Amount.
    /// </summary>
    public override Amount GetCurrentReading(string dsName)
    {
        var s = DataSourceNameToMeasuringDevice(dsName);
        var cmd = CommandBuilder.Build(EDf3Command.TRUEMEASUREMENT, EAccess.Get, null,
            Convert.ToByte(s.Id));
        var response = CommandBuilder.Execute(this.GetRetryCommand<EDf3Command>(cmd, 1));
        var value = Convert.ToSingle(response.Data);
        return s.MeasurementToAmount(value);
    }

    /// <summary>
    /// Results come from the primary device's test configuration, so only a Df3Device holding an
    /// ITestConfiguration can answer; anything else throws InvalidParameterException.
    /// </summary>
    public override Amount[] GetModeReading(string mode)
    {
        if (PrimaryMeasuringDevice is Df3Device {Configuration: ITestConfiguration config})
            return config.GetTestResult(mode);

        throw new InvalidParameterException("Invalid Mode");
    }

    public override void SetMode(string mode)
    {
        throw new NotSupportedException(
            $"{PrimaryMeasuringDevice.DataSourceType} with id {PrimaryMeasuringDevice.Id}" +
            " doesn't support different operating modes.");
    }

    /// <summary>
    /// Always reports Normal, matching SetMode refusing any change.
    /// </summary>
    public override string GetCurrentMode()
    {
        return EMode.Normal.ToString();
    }

    /// <summary>
    /// Each EPeak is cast to EMode to fetch that mode's result, and its first Amount is tagged with
    /// the first enabled source's quantity type; a failing peak is logged and skipped, so the
    /// result can be shorter than peaks, and it is empty when no source is enabled.
    /// </summary>
    public override PeakReading[] GetPeakReadings(params EPeak[] peaks)
    {
        var peakReadings = new List<PeakReading>();

        foreach (var peak in peaks)
            try
            {
                var dataSourceName =
                    GetMeasurementEnabledDataSources().FirstOrDefault();

                if (dataSourceName is not null)
                {
                    var reading = GetModeReading(((EMode) peak).ToString());

                    peakReadings.Add(new PeakReading(
                        ((int) dataSourceName.QuantityType).ToString(),
                        reading[0],
                        peak
                    ));
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e, $"Error occured while getting {peak} reading");
            }

        return peakReadings.ToArray();
    }

    /// <summary>
    /// The device answers with an index into GetFilterConstants(option); with constants {1, 2, 4,
    /// 8} an answer of 2 returns 4. Returns -1 when no source is enabled or the response has no
    /// data.
    /// </summary>
    public override int GetFilterValue(EFilter option)
    {
        var ds = GetMeasurementEnabledDataSources().FirstOrDefault();

        if (ds is not null)
        {
            var cmd = CommandBuilder.Build(EDf3Command.GAUGE_FILTER, EAccess.Get, null,
                Convert.ToByte(ds.Id));

            // The filter option byte is appended to the request payload only when the built
            // command carries a ByteBlock.
            if (cmd.Data is ByteBlock bb)
                bb.Append(Convert.ToByte(option));


            var response = CommandBuilder.Execute(cmd);

            if (response.Data is not null)
            {
                var filterValue = Convert.ToInt32(response.Data);
                Logger.Debug($"Received {filterValue} as the filter value for {option}");
                return GetFilterConstants(option)[filterValue];
            }

            Logger.Debug($"No filter value received for {option}");
        }

        return -1;
    }

    /// <summary>
    /// Only values present in the option's constant table are accepted, and the device is sent the
    /// table index; with {1, 2, 4, 8}, value 4 sends index 2.
    /// </summary>
    public override void SetFilterValue(EFilter option, int value)
    {
        var filterConstants = GetFilterConstants(option);

        if (filterConstants.Contains(value))
        {
            var ds = GetMeasurementEnabledDataSources().FirstOrDefault();

            if (ds is not null)
            {
                var filterIndex = Array.IndexOf(filterConstants, value);

                // This command is addressed to 0 rather than the enabled source's Id, which is
                // only checked for existence.
                CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.GAUGE_FILTER, EAccess.Set,
                    new object[] {Convert.ToByte(option), Convert.ToByte(filterIndex)},
                    0));

                // The configuration is read back and saved after the change, when the primary
                // device returns an IDf3Configuration.
                if (PrimaryMeasuringDevice?.ReadConfiguration() is IDf3Configuration configuration)
                    configuration.Save();
            }
        }
        else
        {
            throw new InvalidParameterException($"Invalid value for {option}");
        }
    }

    /// <summary>
    /// Lines starting with 0x are data rows; any other line without TIME is a header that replaces
    /// the active data sources for the rows that follow it.
    /// </summary>
    public override IReadingPacket[] GetLoggedReadings()
    {
        if (PrimaryMeasuringDevice is Df3Device device)
        {
            var readings = new List<IReadingPacket>();
            IExtendedMeasuringDevice[] dataSources = null;
            // A non-positive gauge interval falls back to 10 ms per row.
            var burstInterval = GaugeReader.Interval > 0 ? GaugeReader.Interval : 10;
            var ticks = 0;
            
            var logData = device.DeviceOperations.Read(DataLogFile);
    
            if (!string.IsNullOrEmpty(logData))
            {
                foreach (var reading in logData.ToString()?.Split("\r\n",
                                         StringSplitOptions.RemoveEmptyEntries))
                    if (reading.StartsWith("0x"))
                    {
                        // Ticks advance before each row, so with a 10 ms interval the rows are
                        // stamped 10, 20, 30 ms and so on.
                        ticks += burstInterval;
                        readings.Add(CsvReadingToReading(reading, ticks, dataSources));
                    }
                    else if (!reading.Contains("TIME"))
                        dataSources = ExtractBlockDataSources(reading);
            }

            return readings.ToArray();
        }

        throw new CommunicationException(
            "Cannot read the file as the device is not available");
    }

    /// <summary>
    /// Sends 0 for normal and 1 for reversed polarity without a device address; failures are logged
    /// and not rethrown.
    /// </summary>
    protected override void SetPolarity(bool normal)
    {
        try
        {
            CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.POLARITY,
                EAccess.Set, new object[] {!normal ? 1 : 0}, null));
        }
        catch (System.Exception e)
        {
            Logger.Error(e, "Error occured while setting the polarity");
        }
    }

    /// <summary>
    /// A response of 0 means normal polarity; an empty response or any exception ends in
    /// CommunicationException.
    /// </summary>
    protected override bool GetPolarity()
    {
        try
        {
            var response = CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.POLARITY,
                EAccess.Get, null, null));

            if (!string.IsNullOrEmpty(response.Data?.ToString()))
                return Convert.ToInt32(response.Data.ToString()) == 0;
        }
        catch (System.Exception e)
        {
            Logger.Error(e, "Error occured while retrieving the polarity");
        }

        throw new CommunicationException("Couldn't get the polarity information");
    }


    /// <summary>
    /// In Timer mode, each tick pushes one reading while the device is connected; if the device was
    /// not connected at the start of the tick, OnGaugeDisconnected runs on that tick.
    /// </summary>
    protected override void OnTimerElapsed(object sender, long e)
    {
        var connected = PrimaryMeasuringDevice.Connected;

        try
        {
            if (connected && CollectionMode == ECollectionMode.Timer)
            {
                Logger.Trace("Time elapsed to get new reading from the device");
                MeasuringEventSink?.OnReadingReceived(new[] {GetCurrentReading()});
            }
        }
        catch (CommandException ce)
        {
            ((IForceMeasuringEvents) MeasuringEventSink)?.OnOverloaded();
            Logger.Info(ce, "Error occured while getting the current reading");
        }
        catch (System.Exception pe)
        {
            Logger.Info(pe, "Error occured while getting the current reading");

            // Other failures probe the device once more, and only a failed probe marks it
            // disconnected.
            if (!TryGetCurrentReading(PrimaryMeasuringDevice, out _))
                connected = false;
        }

        if (!connected)
            OnGaugeDisconnected();
    }

    /// <summary>
    /// Outside Timer mode the order is: stop the timer, check sync with the gauge source, send
    /// TEST_PARAMETERS, set the collection mode with its interval, then STARTTEST. Any exception is
    /// logged and rethrown.
    /// </summary>
    protected override void OnStartDataCollection(double interval)
    {
        try
        {
            if (CollectionMode != ECollectionMode.Timer)
            {
                _timer?.Stop();

                if (!IsSyncWithGaugeSource())
                    throw new DataSourceException(EDataSourceException.Mismatch);

                // The millisecond interval is rounded to a whole number and multiplied by 1000, so
                // 10 ms becomes 10000.
                var burstInterval = Convert.ToInt32(
                    TimeSpan.FromMilliseconds(Convert.ToInt32(interval))
                        .TotalMilliseconds * 1000);

                // About 100 ms of readings are buffered: 10 ms gives 10, 50 ms gives 2, and 200 ms
                // gives 0.5, which rounds to 0 and is raised to 1. An interval of 0 yields
                // infinity, and Convert.ToInt32 throws OverflowException.
                var bufferSize = Convert.ToInt32(100 / interval);

                ReadingBufferSize = bufferSize > 1 ? bufferSize : 1;

                Logger.Info($"Initiate data collection - {interval} ms");
                Logger.Info($"Gauge Test Parameter enabled: {UseGaugeStopCondition}");
                // Sends 1 when the gauge's own stop condition is not used and 0 when it is.
                CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.TEST_PARAMETERS,
                    EAccess.Set,
                    new object[] {!UseGaugeStopCondition ? 1 : 0},
                    null));
                ExecuteDataSourceOne(GetMeasurementEnabledDataSources().FirstOrDefault(),
                    (EDf3Command) CollectionMode,
                    EAccess.Set, new object[] {burstInterval}, true);

                try
                {
                    ExecuteDataSourceOne(GetMeasurementEnabledDataSources().FirstOrDefault(),
                        EDf3Command.STARTTEST, EAccess.Set, null, true);
                }
                catch (CommandException e)
                {
                    Logger.Info(e, $"Could not start the test due to START TEST command error {e.Message}");
                    //do the stop burst and stop test to restore original setting
                    ResetDataCollectionMode(CollectionMode != ECollectionMode.Burst);
                    throw;
                }

                Logger.Info("Commands are sent to start the data collection...");

                // Only the primary instance in Burst mode starts the gauge reader and consumes its
                // readings here.
                if (IsPrimary && CollectionMode == ECollectionMode.Burst)
                {
                    Logger.Info("Start the gauge reader");
                    _periodicMeasurements = GaugeReader.Start(Convert.ToInt32(interval));
                    ProcessReadings();
                }
            }
            else
            {
                Logger.Info("Start the periodic ...");
                StartPeriodic(interval);
            }
        }
        catch (System.Exception e)
        {
            Logger.Error(e,
                $"Error occured while running initiating the DataCollection in {CollectionMode} mode");
            throw;
        }
    }

    /// <summary>
    /// Clears the collection mode on all enabled sources before sending STOPTEST; a STOPTEST
    /// failure is only logged. A disconnected device gets no commands, and Timer mode just stops
    /// the periodic timer.
    /// </summary>
    protected override void OnStopDataCollection()
    {
        if (CollectionMode != ECollectionMode.Timer)
        {
            if (PrimaryMeasuringDevice.Connected)
            {
                ResetDataCollectionMode(CollectionMode != ECollectionMode.Burst);

                try
                {
                    ExecuteDataSourceOne(GetMeasurementEnabledDataSources().FirstOrDefault(),
                        EDf3Command.STOPTEST, EAccess.Set, null,
                        CollectionMode != ECollectionMode.Burst);
                }
                catch (System.Exception e)
                {
                    Logger.Info(e, "Error occured while stopping the test");
                }
            }

            Logger.Info("Stop data collection completed...");
        }
        else
        {
            StopPeriodic();
        }
    }

    protected internal Measurement(IExtendedMeasuringDevice measuringDevice,
        ICommandBuilder commandBuilder, GaugeReader gaugeReader) :
        base(measuringDevice, commandBuilder, gaugeReader)
    {
        // Registers this instance with the gauge reader so that the reader can reach this
        // measurement module.
        gaugeReader.MeasuringModule = this;
    }

    /// <summary>
    /// Builds the Modbus command builder and the gauge reader on the same device that is passed to
    /// the base class.
    /// </summary>
    internal Measurement(ExtendedMeasuringDeviceBase measuringDevice) : this(measuringDevice,
        new ModbusCommandBuilder<EDf3Command>(measuringDevice), new GaugeReader(measuringDevice))
    {
    }
}
