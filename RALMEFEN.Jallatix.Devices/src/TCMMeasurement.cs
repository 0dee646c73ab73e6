/*
 * Runs a TCM gauge's data collection and readings by building device commands and executing them
 * through the command builder. In burst or streaming mode it programs event detection, sets the
 * stream interval and starts the test on the device; periodic mode falls back to the base class
 * timer. UpdateAttachedDataSources picks up an attached force data source. That source supplies
 * polarity, peaks and filter settings, and its value comes from the second element of the
 * current-reading response. Call UpdateAttachedDataSources before any of those members, because
 * the two fields below are assigned nowhere else and stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandardUnits;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Devices;
using RALMEFEN.Test.Creation;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class TCMMeasurement : Measurement
    {
        /// <summary>
        /// The attached device's measurement cast to IForceMeasurement; peak and filter calls are
        /// forwarded to it.
        /// </summary>
        private IForceMeasurement _dfMeasuringModule;
        /// <summary>
        /// The first attached data source of the primary device, or null when there is none or it
        /// is not an extended measuring device.
        /// </summary>
        private IExtendedMeasuringDevice _dfMeasuringDevice;

        public TCMMeasurement(ExtendedMeasuringDeviceBase measuringDevice, ICommandBuilder commandBuilder) : base(measuringDevice, commandBuilder, new TCMGaugeReader(measuringDevice))
        {
        }


        protected override void OnStartDataCollection(double interval)
        {
            try
            {
                if (CollectionMode != ECollectionMode.Periodic)
                {
                    // Stops any running periodic timer before the device-driven stream starts; the
                    // null check covers a timer that was never created.
                    _timer?.Stop();

                    // Builds a detection mask from the two flags: break detection alone gives 3,
                    // limit detection alone 12, and both give 15.
                    var detectionValue = UseGaugeBreakDetection ? 3u : 0u;
                    detectionValue |= UseGaugeLimitDetection ? 12u : 0u;

                    // The event command is only sent when at least one detection is enabled, so a
                    // mask of 0 is never sent here.
                    if (UseGaugeBreakDetection || UseGaugeLimitDetection)
                        CommandBuilder.Execute(CommandBuilder.Build(ETcmModbusCommand.StopEvents,
                            EAccess.Set, new object[] { detectionValue }));

                    // The interval is passed as the stream-data parameter before the test is
                    // started; the order is stream setup first, then StartTest.
                    CommandBuilder.Execute(CommandBuilder.Build(ETcmModbusCommand.SteamData, EAccess.Set, new object[] { interval }));
                    CommandBuilder.Execute(CommandBuilder.Build(ETcmModbusCommand.StartTest, EAccess.Set));
                    if (CollectionMode == ECollectionMode.Burst)
                    {
                        // Convert.ToInt32 rounds to the nearest whole number, with halves going to
                        // the even one, so an interval of 2.5 becomes 2 and 3.5 becomes 4.
                        _periodicMeasurements = GaugeReader.Start(Convert.ToInt32(interval));
                    }
                    // Readings are processed in both burst and streaming mode; only burst also
                    // starts the gauge reader.
                    ProcessReadings();
                    return;
                }

                StartPeriodic(interval);
            }
            catch (System.Exception e)
            {
                // Any failure is logged and swallowed, so the caller gets no sign that collection
                // did not start.
                Logger.Error(e, $"Error occured while running initiating the DataCollection in {CollectionMode} mode");
            }
        }

        protected override void OnStopDataCollection()
        {
            // Undoes the start sequence in reverse order: events are cleared with a mask of 0,
            // then the stream is cleared, then the test is stopped, each with
            // HandleAcknowledgement switched off.
            if (CollectionMode != ECollectionMode.Periodic)
            {
                ModbusCommand<ETcmModbusCommand>? command;
                if (UseGaugeBreakDetection || UseGaugeLimitDetection)
                {
                    command = CommandBuilder.Build(ETcmModbusCommand.StopEvents, EAccess.Set, new object[] { 0U }) as ModbusCommand<ETcmModbusCommand>;
                    command!.HandleAcknowledgement = false;
                    CommandBuilder.Execute(command);
                }
                var c = CommandBuilder.Build(ETcmModbusCommand.SteamData,
                    EAccess.Clear) as ModbusCommand<ETcmModbusCommand>;
                c!.HandleAcknowledgement = false;
                CommandBuilder.Execute(c);
                command = CommandBuilder.Build( ETcmModbusCommand.StopTest, EAccess.Set) as ModbusCommand<ETcmModbusCommand>;
                command!.HandleAcknowledgement = false;
                CommandBuilder.Execute(command);
                return;
            }

            StopPeriodic();
        }

        protected override bool GetPolarity()
        {
            // Polarity belongs to the attached force measurement, not to this one, so it needs an
            // attached data source to be set.
            return (_dfMeasuringDevice.Measurement! as IForceMeasurement)!.IsNormalPolarity;
        }

        protected override void SetPolarity(bool normal)
        {
            (_dfMeasuringDevice.Measurement! as IForceMeasurement)!.IsNormalPolarity = normal;
        }

        public override void UpdateAttachedDataSources()
        {
            //attach the limit parameter if it is a Force
            if (PrimaryMeasuringDevice.HasAttachedDataSource())
            {
                // Only the first attached data source is used; any others are ignored.
                _dfMeasuringDevice = PrimaryMeasuringDevice.AttachedDataSources![0] as IExtendedMeasuringDevice;
                _dfMeasuringModule = _dfMeasuringDevice?.Measurement as IForceMeasurement;
                // The attached force measurement is marked non-primary, so this measurement stays
                // the primary one.
                if (_dfMeasuringModule is Measurement limitTool) limitTool.IsPrimary = false;
            }
            //Call the base
            base.UpdateAttachedDataSources();
        }

        public override Amount? GetCurrentReading(string dsName)
        {
            var modbusCommand = CommandBuilder.Build(ETcmModbusCommand.CurrentReading, EAccess.Get);
            // Unlike the packet overload, this wraps the command with GetRetryCommand and reads
            // only the first element, always converted through the primary device whatever dsName
            // is.
            var data = CommandBuilder.Execute(this.GetRetryCommand<ETcmModbusCommand>(modbusCommand!, 1)).Data as object[];
            if (data != null && data.Any())
            {
                var value1 = Convert.ToSingle(data[0]);
                return PrimaryMeasuringDevice.MeasurementToAmount(value1);
            }

            // Returns null when the response data is not an object array or is empty.
            return null;
        }

        public override IReadingPacket? GetCurrentReading()
        {
            try
            {
                var modbusCommand = CommandBuilder.Build(ETcmModbusCommand.CurrentReading, EAccess.Get);

                var data = CommandBuilder.Execute(modbusCommand!).Data as object[];
                if (data != null && data.Any())
                {
                    // The first value goes through decimal before single here, while the
                    // single-source overload converts it straight to single.
                    var value1 = Convert.ToSingle(Convert.ToDecimal(data[0]));
                    var reading = new ReadingPacket(new[]
                    {
                        new KeyValuePair<string, Amount>(
                            PrimaryMeasuringDevice.DataSourceDescriptorId,
                            PrimaryMeasuringDevice.MeasurementToAmount(value1)
                        )
                    });

                    // The second element is read only when an attached device exists. If the
                    // response then has a single element, the index fails, and the general catch
                    // logs it and returns null.
                    if (_dfMeasuringDevice != null)
                    {
                        var value2 = Convert.ToSingle(data[1]);
                        reading.Readings.Add(_dfMeasuringDevice.DataSourceDescriptorId,
                            _dfMeasuringDevice.MeasurementToAmount(value2));
                    }

                    return reading;
                }
            }
            catch (Exception.CommunicationException e)
            {
                // Communication failures are logged and rethrown to the caller, while every other
                // exception is logged and turns into a null result.
                Logger.Error(e, "Error occurred while getting the currnt reading");
                throw;
            }
            catch(System.Exception e)
            {
                Logger.Error(e, "Error occurred while getting the currnt reading");
            }

            return null;
        }

        public override void Reset(EZero resetOption)
        {
            // Only the ZeroPropload option sends a command; every other option does nothing.
            if (resetOption == EZero.ZeroPropload)
            {
                CommandBuilder.Execute(CommandBuilder.Build(ETcmModbusCommand.ZeroExtension, EAccess.Set));
            }
        }

        /// <summary>
        /// Sends the mode command repeatedly until the gauge reports the requested mode; this throws
        /// if the gauge cycles back to a mode already seen without reporting it.
        /// </summary>
        public override void SetMode(string mode)
        {
            var ready = false;
            var seenModes = new HashSet<string?>();
            while (!ready)
            {
                var currentMode = GetCurrentMode();
                ready = currentMode == mode;
                // Example: if the target is C and the gauge reports A, B, then C, the code sends
                // two mode commands and stops. If it reports A, B, A, the second A is already in
                // the set and the method throws before C is reached.
                if (!ready && !seenModes.Add(currentMode))
                    throw new ArgumentException($"The gauge does not report the mode '{mode}'.", nameof(mode));
                if (!ready)
                    CommandBuilder.Execute(CommandBuilder.Build(ETcmModbusCommand.Mode, EAccess.Set));
            }
        }

        public override string? GetCurrentMode()
        {
            var result = CommandBuilder.Execute(CommandBuilder.Build(ETcmModbusCommand.Mode, EAccess.Get)).Data;
            // A null response payload gives a null mode, which never equals a requested mode.
            return result?.ToString();
        }

        public override Amount[] GetModeReading(string mode)
        {
            // Mode readings are not available for this gauge, and every call throws.
            throw new NotSupportedException();
        }

        public override PeakReading[] GetPeakReadings(params EPeak[] peaks)
        {
            // Peak readings, and the filter get and set calls below, all go to the attached force
            // measurement.
            return _dfMeasuringModule.GetPeakReadings(peaks);
        }

        public override void SetFilterValue(EFilter option, int value)
        {
            _dfMeasuringModule.SetFilterValue(option, value);
        }

        public override int GetFilterValue(EFilter option)
        {
            return _dfMeasuringModule.GetFilterValue(option);
        }
    }
}
