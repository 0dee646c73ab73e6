/*
 * Runs DF2 data collection and mode control, using Df2Device.GetResponse for every query. In
 * Periodic mode the base timer calls OnTimerElapsed, which polls one reading per tick and
 * refreshes the unit every fifth tick. The other mode puts the gauge in DC-MODE, starts continuous
 * data, and feeds GaugeReader output into _periodicMeasurements for ProcessReadings; EndBurstMode
 * sends the same commands to take the gauge back out. Peak readings are taken by stepping the
 * gauge through its operating modes with SetPeakModeCommand, counting presses in a force or torque
 * mode list, then requesting a reading. Replies are parsed by AsciiGaugeResponse under the
 * device's DataSourceDescriptorId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using TypedUnits;
using StandardUnits;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    /// <summary>
    /// Jallatix Df2 measurement
    /// </summary>
    public class Df2Measurement : MeasurementBase, IDisposable
    {
        private readonly Df2Device _df2Device;
        /// <summary>
        /// Counts Periodic timer ticks so every fifth one can refresh the unit.
        /// </summary>
        private int _timerCounter = 0;

        /// <summary>
        /// Get the selected peak reading
        /// </summary>
        /// <param name="peakType">Type of peak</param>
        /// <returns></returns>
        private Amount GetPeakValue(EPeak peakType)
        {
            // Switches the gauge to the peak register, waits 100 ms, then requests a reading up to
            // five times, 10 ms apart, until the parse has no error. Returns null if all five
            // fail. Exceptions reach GetPeakReadings, which logs them and skips that peak.
            Amount peakValue = null;
            Logger.Debug($"Setting Peak register {peakType}");
            SetPeakMode(peakType);
            Thread.Sleep(100);
            var tries = 0;
            AsciiGaugeResponse response = null;
            do
            {
                var resp = _df2Device.GetResponse(Df2Commands.RequestReadingCommand);
                Logger.Debug($"Try - {tries + 1}: PeakValue received {resp}");
                response = new AsciiGaugeResponse(_df2Device.DataSourceDescriptorId)
                {
                    Response = resp
                };
                Logger.Debug($"Peak value after conversion {response.Readings.ElementAt(0).Value} : Error, if any: {response.Error}");
                if (response.Error == EResponseError.NoError) break;
                Thread.Sleep(10);
            } while (++tries < 5);

            if (response.Error == EResponseError.NoError)
            {
                // The first reading is converted to the base unit of the device BaseUnit, so peaks
                // share one unit whatever the gauge displays.
                peakValue = response.Readings.ElementAt(0).Value.ConvertedTo(BaseUnits.GetBaseUnit(_df2Device.BaseUnit));
            }
            Logger.Debug($"Final Peak value for {peakType} - {peakValue}");
            return peakValue;
        }

        /// <summary>
        /// Polls the operating status up to ten times, 10 ms apart. index is the reply's position
        /// in peakModes. Any other reply containing "-MODE" gets index equal to the list length:
        /// with the force list, "DC-MODE" gives 3. index stays -1 if nothing is recognised, and the
        /// last reply, possibly null or empty, is returned.
        /// </summary>
        private string GetOperatingMode(string[] peakModes, out int index)
        {
            var tries = 10;
            var resp = string.Empty;
            do
            {
                index = -1;
                Thread.Sleep(10);
                resp = _df2Device.GetResponse(Df2Commands.GetOperatingStatusCommand);
                if (!string.IsNullOrEmpty(resp))
                {
                    Thread.Sleep(5);
                    Logger.Debug("Peak response receieved on  GetOperatingMode - " + resp);
                    resp = resp.Trim(' ', '\r', '\n');
                    index = Array.IndexOf(peakModes, resp);
                    if (index > -1 || resp.Contains("-MODE"))
                    {
                        index = index > -1 ? index : peakModes.Count();
                        break;
                    }

                }
            } while (--tries > 0);
            return resp;
        }

        /// <summary>
        /// Works out how many SetPeakModeCommand presses move the gauge from its current mode to
        /// the required one. This assumes each press moves to the next entry of peakModes and wraps
        /// around. For a unit that is neither force nor torque, GetPeakModes returns null and the
        /// mode lookup throws.
        /// </summary>
        private void SetPeakMode(EPeak mode)
        {
            var peakModes = GetPeakModes();
            var requiredMode = (int)mode;
            string currentOperatingMode = GetOperatingMode(peakModes, out var peakCurrentMode);
            Logger.Debug("Current operating Mode " + currentOperatingMode);
            if (peakCurrentMode == -1 || currentOperatingMode.Contains("DC-MODE"))
            {
                // DC mode is left first, which puts the gauge in N-MODE; an index equal to the list
                // length then gives the count from normal mode.
                if (!string.IsNullOrWhiteSpace(currentOperatingMode) && currentOperatingMode.Contains("DC-MODE"))
                {
                    Logger.Debug("Device is in DC MODE while setting PeakMode. Thus changing to N-MODE");
                    _df2Device.GetResponse(Df2Commands.SetDataCollectionCommand);
                }
                else
                {
                    Logger.Error("Device is in unknown operating MODE. Cannot change it.");
                    throw new System.Exception("Device is in unknown operating MODE. Cannot change it.");
                }
            }
            Logger.Debug($"Switching Mode to {mode}");
            // With three modes, current index 1 (TP-MODE) and a required value of 0, the count is
            // (3 - 1 + 0) % 3 = 2 presses: TP, CP, N. Adding the list length before the modulo
            // keeps the result from going negative.
            var counter =
                (peakModes.Count() - peakCurrentMode + requiredMode) % peakModes.Count();

            Logger.Debug($"{counter} iteration required to set {mode}", mode);

            // Each press waits 50 ms before the next, so the gauge can follow.
            for (var index = 0; index < counter; index++)
            {
                _df2Device.GetResponse(Df2Commands.SetPeakModeCommand);
                Thread.Sleep(50);
            }

            Logger.Debug("Current Operating Mode after SetPeakMode {0} is {1}",
                mode, GetOperatingMode(GetPeakModes(), out peakCurrentMode));

        }

        private string[] GetPeakModes()
        {
            // The mode list depends on the quantity of AsciiGaugeResponse.BaseUnit. Its order has
            // to match both the order the gauge cycles through and the numbering that SetPeakMode
            // and GetCurrentMode rely on.
            var unitType =
                UnitTypeMapper.FromUnitType(Amount.DefualtOne(AsciiGaugeResponse.BaseUnit).Unit.UnitType);

            // Stays null for quantities other than force or torque.
            string[] peakModes = null;
            switch (unitType)
            {
                case EQuantity.Force:
                    peakModes = new[] { "N-MODE", "TP-MODE", "CP-MODE" };
                    break;
                case EQuantity.Torque:
                case EQuantity.TorqueAndMomentOfForce:
                    peakModes = new[] { "N-MODE", "CCWPEAK-MODE", "CWPEAK-MODE" };
                    break;
            }
            return peakModes;
        }


        /// <summary>
        /// Executes the pre start sequence
        /// </summary>
        private void ExecutePreStartSequence()
        {
            // Refreshes the gauge unit before burst mode starts, so burst readings are parsed in
            // the unit on display. A null result keeps the previous unit.
            var gaugeUnit = _df2Device.GetCurrentUnit();
            Logger.Info($"Pre-Start Sequesnce: Unit is {gaugeUnit}");
            if (gaugeUnit != null)
            {
                PrimaryMeasuringDevice.GaugeBaseUnit = gaugeUnit;
            }
        }

        /// <summary>
        /// Starts the burst mode
        /// </summary>
        private void BeginBurstMode()
        {
            // The order matters: enter DC-MODE, wait 20 ms, then send StartContinuousDataCommand.
            // The status queries only feed the logs.
            Logger.Debug(_df2Device?.Name + " is in - " + _df2Device.GetResponse(Df2Commands.GetOperatingStatusCommand) + " Mode before setting it to DC-MODE");
            Logger.Debug("Setting " + _df2Device?.Name + " to DC MODE");
            _df2Device.GetResponse(Df2Commands.SetDataCollectionCommand);
            Thread.Sleep(20);

            var mode = _df2Device.GetResponse(Df2Commands.GetOperatingStatusCommand);
            Logger.Debug(_df2Device?.Name + " is in - " + mode + ", just before sending BURST mode command.");
            Logger.Debug("Starting BURST mode...");
            _df2Device.GetResponse(Df2Commands.StartContinuousDataCommand);
        }

        /// <summary>
        /// Undoes BeginBurstMode in reverse. The continuous-data command is sent again to stop the
        /// stream, then the data-collection command leaves DC-MODE, with short pauses for the
        /// gauge. Nothing is sent when the device is disconnected.
        /// </summary>
        private void EndBurstMode()
        {
            if (_df2Device.Connected)
            {
                Logger.Debug("Stopping BURST mode...");
                _df2Device.GetResponse(Df2Commands.StartContinuousDataCommand);
                Thread.Sleep(50);
                var mode = _df2Device.GetResponse(Df2Commands.GetOperatingStatusCommand);
                Logger.Debug(_df2Device?.Name + " is in - " + mode + " Mode after stopping BURST mode. Device should be in DC-MODE");
                Logger.Debug("Stopping DC MODE and changing to N MODE");
                _df2Device.GetResponse(Df2Commands.SetDataCollectionCommand);
                Thread.Sleep(25);
                Logger.Debug("Device mode after chaning to normal mode----->" + _df2Device.GetResponse(Df2Commands.GetOperatingStatusCommand));
                Thread.Sleep(25);
            }
            Logger.Debug($"Call to  EndBurstMode() IsSuccess:{_df2Device.Connected}");

        }

        #region Base Class Overrides

        /// <inheritdoc />
        protected override void SetPolarity(bool normal)
        {
            throw new NotSupportedException("Cannot get/set DF2 polarity");
        }

        /// <inheritdoc />
        protected override bool GetPolarity()
        {
            throw new NotSupportedException("Cannot get/set DF2 polarity");
        }

        /// <inheritdoc />
        protected override void OnTimerElapsed(object sender, long e)
        {
            

            // A disconnected gauge raises OnGaugeDisconnected instead of polling; outside Periodic
            // mode a tick does nothing.
            if (PrimaryMeasuringDevice.Connected)
            {
                if (CollectionMode == ECollectionMode.Periodic)
                {
                    // Incrementing first makes the refresh fall on ticks 5, 10, 15 and so on. The
                    // configuration Unit getter queries the gauge, and its symbol is parsed back
                    // into a unit.
                    if (++_timerCounter % 5 == 0)
                    {
                        // Workaround to get the unit on every 5th elapsed.
                        var gaugeConfig = _df2Device.ReadConfiguration();
                        PrimaryMeasuringDevice.GaugeBaseUnit = Amount.Zero(gaugeConfig.Unit).Unit;
                        Logger.Debug($"Unit captured during live reading {AsciiGaugeResponse.Unit}");
                    }
                    if (TryGetCurrentReading(PrimaryMeasuringDevice, out var data))
                    {
                        if (_df2Device.HasAttachedDataSource())
                        {
                            // Each attached source's reading is added under this device's
                            // DataSourceType name. A failing source is logged at trace level and
                            // does not stop the others.
                            foreach (var attachedDataSource in _df2Device.AttachedDataSources.Cast<IMeasuringDevice>())
                            {
                                try
                                {
                                    var measurement = attachedDataSource.Measurement.GetCurrentReading(string.Empty);
                                    data.Readings.Add(_df2Device.DataSourceType.ToString(), measurement);
                                }
                                catch (System.Exception ex)
                                {
                                    Logger.Trace(ex, $"Error occured while retrieving timed reading from attached datasource {attachedDataSource}");
                                }
                            }
                        }
                        // One event carrying a single data item is raised per successful tick.
                        MeasuringEventSink?.OnReadingReceived(new[] { data });
                    }
                }
            }
            else
            {
                OnGaugeDisconnected();
            }
        }

        /// <inheritdoc />
        protected override void OnStartDataCollection(double interval)
        {
            // Throws CommunicationException without starting anything when the device is not
            // connected.
            if (_df2Device.Connected)
            {
                if (CollectionMode == ECollectionMode.Periodic)
                {
                    StartPeriodic(interval);
                }
                else
                {
                    // The timer is stopped and given 100 ms before the gauge is switched, so no
                    // Periodic poll overlaps the mode change. Convert.ToInt32 rounds the interval
                    // to the nearest integer with ties to even, so 2.5 becomes 2. ProcessReadings
                    // then consumes the reader's collection on a background task.
                    _timer?.Stop();
                    Thread.Sleep(100);
                    Logger.Debug(_df2Device?.Name + " is connected. Initiating the DC MODE");
                    ExecutePreStartSequence();
                    BeginBurstMode();
                    Logger.Debug("INIT gauge reader...");
                    _periodicMeasurements = GaugeReader.Start(Convert.ToInt32(interval));
                    Task.Factory.StartNew(ProcessReadings);
                }
            }
            else
            {
                Logger.Error($"Cannot start as the {_df2Device.Name} @ {_df2Device.Communication.Connection} not connected.");
                throw new CommunicationException("Cannot start the data collection as the device is not connected.");
            }
        }

        /// <inheritdoc />
        protected override void OnStopDataCollection()
        {
            if (_df2Device.Connected)
            {
                if (CollectionMode == ECollectionMode.Periodic)
                {
                    StopPeriodic();
                }
                else
                {
                    Logger.Debug("STOP gauge reader...");
                    Thread.Sleep(25);
                    // No more readings can be added once the gauge leaves burst mode, so the
                    // collection is marked complete before EndBurstMode runs.
                    _periodicMeasurements.CompleteAdding();
                    EndBurstMode();
                    Logger.Debug("Initiating Stop Test");
                }
            }
            // Maintain this log for debugging when the device state is not causing issue with data colllection.
            Logger.Debug($"Couldn't stop the device as the {_df2Device.Name} @ {_df2Device.Communication.Connection} not connected.");
        }

        /// <inheritdoc />
        public override Amount GetCurrentReading(string dsName)
        {
            // Makes one request. A reply that fails to parse throws CommandException. The reading
            // is picked by the device's DataSourceDescriptorId whatever dsName holds.
            var resp = _df2Device.GetResponse(Df2Commands.RequestReadingCommand);
            var response = new AsciiGaugeResponse(_df2Device.DataSourceDescriptorId)
            {
                Response = resp
            };
            if (response.HasError)
            {
                throw new CommandException(ECommandException.General);
            }

            return response.Readings[_df2Device.DataSourceDescriptorId];
        }

        /// <inheritdoc />
        public override void Reset(EZero resetOption)
        {
            // Peak and Zero_then_Peak both send only ResetGaugeCommand. Commands go out with
            // Write, so no reply is read; any other option throws.
            switch (resetOption)
            {
                case EZero.Zero:
                    _df2Device.Write(Df2Commands.ZeroGaugeCommand); break;
                case EZero.Peak:
                case EZero.Zero_then_Peak:
                    _df2Device.Write(Df2Commands.ResetGaugeCommand); break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <inheritdoc />
        public override void SetMode(string mode)
        {
            // Enum.Parse throws on a name that is not in EMode. Only Normal, TensionPeak and
            // CompressionPeak are mapped, to the Normal, Negative and Positive peak registers.
            switch ((EMode)Enum.Parse(typeof(EMode), mode))
            {
                case EMode.Normal:
                    SetPeakMode(EPeak.Normal);
                    break;
                case EMode.TensionPeak:
                    SetPeakMode(EPeak.Negative);
                    break;
                case EMode.CompressionPeak:
                    SetPeakMode(EPeak.Positive);
                    break;
                case EMode.TensionBreak:
                case EMode.CompressionBreak:
                case EMode.LoadAverage:
                case EMode.ContactClosure:
                    throw new NotSupportedException(mode + " is not supported");
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <inheritdoc />
        public override string GetCurrentMode()
        {
            // Tabs, CR and LF are stripped and the reply is trimmed before the list lookup.
            var currentOperatingMode = _df2Device.GetResponse(Df2Commands.GetOperatingStatusCommand);
            if (!string.IsNullOrEmpty(currentOperatingMode))
            {
                currentOperatingMode = Regex.Replace(currentOperatingMode, @"\t|\n|\r", "");
            }
            // The position in the peak mode list is cast to EMode, so the list order must match
            // the EMode values. No reply or a mode outside the list throws.
            var index = GetPeakModes().ToList().IndexOf(currentOperatingMode?.Trim());
            if (index == -1)
            {
                throw new System.Exception("Device is in unknown operating MODE.");
            }
            var mode = ((EMode)index).ToString();
            return mode;
        }

        /// <inheritdoc />
        public override PeakReading[] GetPeakReadings(params EPeak[] peaks)
        {
            // Peaks are read in the order given. A failed peak is logged and left out, so the
            // array can be shorter than the request.
            var peakReadings = new List<PeakReading>();

            foreach (var peak in peaks)
            {
                try
                {
                    var value = GetPeakValue(peak);
                    peakReadings.Add(new PeakReading(PrimaryMeasuringDevice.DataSourceDescriptorId, value, peak));
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, $"Error occured while getting {peak} reading");
                }
            }
            // Afterwards the gauge is put back in N-MODE. This call is outside the try, so its
            // failure reaches the caller.
            SetPeakMode(EPeak.Normal);
            return peakReadings.ToArray();
        }

        /// <inheritdoc />
        public override int GetFilterValue(EFilter option)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public override void SetFilterValue(EFilter option, int value)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Disposing the measurement also disposes the device and the burst reading collection.
            _df2Device?.Dispose();
            _periodicMeasurements?.Dispose();
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Df2Measurement"/> class. 
        /// </summary>
        public Df2Measurement(Df2Device device) : base(device, null, new AsciiGaugeReader(device))
        {
            // Gauge limit detection is turned off for this device; burst readings come through the
            // AsciiGaugeReader passed to the base.
            _df2Device = device;
            UseGaugeLimitDetection = false;
        }
    }
}
