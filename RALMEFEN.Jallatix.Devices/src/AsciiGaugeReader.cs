/*
 * Collects a gauge's ASCII output line by line in a loop and turns it into timed reading packets.
 * Each valid line carries the force or torque value in its first field and, when a temperature
 * device is mapped, a temperature in the second. The packet takes the running tick count as its
 * time and the first good reading as its drive offset. It then goes either through the spurious
 * reading filter or straight to the queue. Lines that fail to parse, and text fetched after a read
 * timeout, are scanned for marker characters that report breaks, limits, overload and gauge start
 * or stop. The loop ends on a closed port, end of stream, too many consecutive errors or when
 * collection stops; it then raises the stop event, flushes the port and saves the raw lines to a
 * file.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using StandardUnits;
using System.Text;
using System.Linq;
using NLog;
using RALMEFEN.Communication;
using TypedUnits;
using System.Globalization;
using System.IO;

namespace RALMEFEN.Jallatix.Devices
{
    internal class AsciiGaugeReader : GaugeReader
    {
        /// <summary>
        /// Used only when EnableReadingFilter is set; otherwise packets go directly to
        /// _readingsQueue.
        /// </summary>
        private readonly ReadingFilter<IReadingPacket> _spuriousReadingFilter;
        /// <summary>
        /// Set by a start marker. A stop marker raises GaugeStop only after one, and Stop clears it
        /// for the next test.
        /// </summary>
        private bool? _testStarted = null;
        internal IReadingPacket? DriveOffset { get; set; } = null;

        public bool EnableReadingFilter { get; set; }

        /// <summary>
        /// Picks the first mapped force or torque device. The collection loop dereferences the
        /// result without a null check.
        /// </summary>
        private IExtendedMeasuringDevice? GetActiveMeasuringDevice()
            => DataSourceMeasuringDeviceMap.Values.FirstOrDefault(p => p.QuantityType == EQuantity.Force || p.QuantityType == EQuantity.Torque);

        public AsciiGaugeReader(ExtendedMeasuringDeviceBase primaryModule) : base(primaryModule)
        {
            _spuriousReadingFilter = new ReadingFilter<IReadingPacket>();
        }

        public override BlockingCollection<IReadingPacket> Start(int interval)
        {
            var readingQueue = base.Start(interval);
            // Attaching on every Start binds the filter to the queue created for that run.
            _spuriousReadingFilter.Attach(readingQueue, DataSourceMeasuringDeviceMap);
            return readingQueue;
        }

        public override void Stop()
        {
            AsciiGaugeResponse.ResetReadings();
            base.Stop();
            // Clearing the offset makes the next run take its first valid reading as the new drive
            // offset.
            DriveOffset = null;
            _testStarted = null;
        }

        internal override void CompleteAdding()
        {
            // The filter is completed only when it is in use, and always before the base completes
            // its own queue.
            if (EnableReadingFilter)
            {
                _spuriousReadingFilter?.CompleteAdding();
            }

            base.CompleteAdding();
        }

        public override void ResetTimer()
        {
            base.ResetTimer();
            if (EnableReadingFilter)
            {
                _spuriousReadingFilter.Reset();
            }
        }

        protected override void ProcessFrames()
        {
        }

        protected override void ConstructFrames()
        {
        }

        /// <summary>
        /// Checks the markers in a fixed order and raises at most one event, so text with both "}"
        /// and "&lt;" reports only PositiveBreak. Returns true for any recognized marker, including
        /// a start or a stop seen before any start, and false for blank or unrecognized text.
        /// </summary>
        protected virtual bool OnBreakOrLimitDetect(string reading)
        {
            var isProcessed = false;

            if (!string.IsNullOrWhiteSpace(reading))
            {
                isProcessed = true;
                if (reading.Contains("{"))
                {
                    Logger.Debug("Break Detected @ Negative readings");
                    // Break events pass the last reading along; limit and overload events do not.
                    OnTestStopped(ETestEvent.NegativeBreak, _lastReading);
                }
                else if (reading.Contains("}"))
                {
                    Logger.Debug("Break Detected @ Possitive readings");
                    OnTestStopped(ETestEvent.PositiveBreak, _lastReading);
                }
                else if (reading.Contains("'"))
                {
                    Logger.Debug("Load Limit detected @ Negative readings");
                    OnTestStopped(ETestEvent.HighLimit);
                }
                else if (reading.Contains("$"))
                {
                    Logger.Debug("Load Limit detected @ Possitive readings");
                    OnTestStopped(ETestEvent.LowLimit);
                }
                else if (reading.Contains("#") || reading.Contains("%"))
                {
                    Logger.Debug("Overload detected");
                    OnTestStopped(ETestEvent.Overload);
                }
                else if (reading.Contains("<"))
                {
                    Logger.Debug($"Gauge Stop event detected. Does Start event detected - {_testStarted}");
                    if (_testStarted == true)
                    {
                        OnTestStopped(ETestEvent.GaugeStop);
                    }
                }
                else if (reading.Contains(">"))
                {
                    _testStarted = true;
                    Logger.Debug("Test started on Gauge");
                }
                else
                {
                    Logger.Debug("Load Limit / Break NOT detected...");
                    isProcessed = false;
                }
            }

            return isProcessed;
        }

        /// <summary>
        /// Reads whatever is buffered after a line timeout; another timeout counts as nothing
        /// found. Other exceptions rise to the collection loop, where end of stream stops the run
        /// and anything else counts as an error.
        /// </summary>
        protected bool HandleNonReadingData(long ticks)
        {
            try
            {
                Logger.Debug("Trying to collect and parse NonReadingData");
                var data = Communication.ReadExisting();
                Logger.Info($"NonReading data received: {ticks}-{data}");
                return OnBreakOrLimitDetect(data);
            }
            catch (TimeoutException ex)
            {
                Logger.Trace(ex, "Timeout exception while retriving NonReading data @ DC MODE");
            }

            return false;
        }

        protected virtual bool CanRead() => Communication.IsOpen;

        protected virtual string GetReading() => Communication.ReadLine();

        protected virtual bool IsValidAsciiReading(string data) => !string.IsNullOrWhiteSpace(data);

        protected virtual AsciiGaugeResponse RawAsciiReadingToReadingPacket(string data, IExtendedMeasuringDevice measuringDevice, IExtendedMeasuringDevice? tcmDevice)
        {
            // Empty fields are dropped, so "12.3,,25" gives two values. A blank line would fail at
            // readings[0], which IsValidAsciiReading keeps out.
            var readings = data.Trim(new char[] { ' ', '\r', '\n' }).Split(',', StringSplitOptions.RemoveEmptyEntries);

            // The quantity type number, as text, is the data source id. The collection loop looks
            // the main value up with this same string.
            var readingPacket = new AsciiGaugeResponse(((int)measuringDevice.QuantityType).ToString(), true)
            {
                Response = readings[0]
            };

            // The time is the tick count the caller has already advanced for this line.
            readingPacket.Readings.Add(MeasurementBase.TimeIdentifier, new Amount(_ticks, TimeUnits.MilliSecond));

            // A second field is read only when a temperature device is mapped; any further fields
            // are ignored.
            if (tcmDevice != null && readings.Count() > 1)
            {
                readingPacket.Readings.Add(tcmDevice.DataSourceDescriptorId, tcmDevice.MeasurementToAmount(Convert.ToSingle(Convert.ToDecimal(readings[1], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)));
            }

            return readingPacket;
        }

        protected override void OnReadingCollection()
        {
            // Counts consecutive failures; any successful line read resets it to zero.
            var errorCount = 0;
            // None stays for a normal end, and null is set when the port closes. Every other value
            // names why the loop stopped.
            ETestEvent? testEvent = ETestEvent.None;
            Logger.Debug("Initiating data collection in burst/DC mode");
            var mDevice = GetActiveMeasuringDevice();
            var tcmDevice = DataSourceMeasuringDeviceMap.ContainsKey((int)EQuantity.Temperature) ? DataSourceMeasuringDeviceMap[(int)EQuantity.Temperature] : null;
            Logger.Debug($"Active devices found: {mDevice?.QuantityType} AND {tcmDevice?.QuantityType}");
            var readingsData = new StringBuilder();

            do
            {
                try
                {
                    if (CanRead())
                    {
                        try
                        {
                            var data = GetReading();
                            Logger.Trace($"Data received: {_ticks}-{data}");
                            errorCount = 0;
                            if (IsValidAsciiReading(data))
                            {
                                readingsData.Append(data);
                                var isProcessedNonReadingData = false;

                                Logger.Trace($"Before extracting... {data}");
                                // The count is advanced before parsing so the packet carries the
                                // new time, and rolled back below for an invalid line. With an
                                // interval of 10 and ticks at 100, a valid line is stamped 110 and
                                // an invalid one leaves 100.
                                _ticks += IntervalTemp;
                                var reading = RawAsciiReadingToReadingPacket(data, mDevice!, tcmDevice);
                                if (reading.Error == EResponseError.NoError)
                                {
                                    var readingValue = reading.Readings[((int)mDevice!.QuantityType).ToString()];
                                    Logger.Trace($"After extracting... {readingValue}");

                                    if (DriveOffset == null)
                                    {
                                        // Only the first valid reading after a Stop, or since the
                                        // object was created, sets the offset; every later packet
                                        // shares it.
                                        var firstReading = (AsciiGaugeResponse)reading.CalculatedFirstReading();
                                        DriveOffset = firstReading;
                                    }

                                    reading.DriveOffset = DriveOffset;

                                    if (EnableReadingFilter)
                                    {
                                        _spuriousReadingFilter.Add(reading);
                                    }
                                    else
                                    {
                                        _readingsQueue.Add(reading);
                                    }

                                    Thread.Sleep(1);

                                    // A parsed reading is never checked for markers.
                                    isProcessedNonReadingData = true;

                                    if (Math.Abs(readingValue.Value) >= 1000)
                                    {
                                        Logger.Debug($"Reading >= ±1000 : Raw reading - {data} <-----> Parsed reading - {readingValue}");
                                    }
                                }
                                else
                                {
                                    _ticks -= IntervalTemp;
                                    Logger.Debug($"Read invalid data from COM port: {data}");
                                }

                                if (!isProcessedNonReadingData)
                                {
                                    // A line that does not parse may be an event marker rather
                                    // than a value.
                                    OnBreakOrLimitDetect(data);
                                }
                            }
                        }
                        catch (TimeoutException ex)
                        {
                            Thread.Sleep(5);
                            Logger.Trace(ex, "Timeout exception on reading data @ DC MODE");

                            // A timeout counts as an error only when no marker text was waiting
                            // either.
                            if (!HandleNonReadingData(_ticks))
                            {
                                errorCount++;
                            }
                        }
                    }
                    else
                    {
                        Logger.Error("Coudn't collect the further data as " + Communication?.Connection?.Connection + " is closed");
                        testEvent = null;
                        break;
                    }
                }
                catch (EndOfStreamException)
                {
                    // End of stream ends the run as an automatic stop, not as an error.
                    testEvent = ETestEvent.AutoStop;
                    break;
                }
                catch (System.Exception ex)
                {
                    Logger.Debug(ex, "Error occured while CollectSerialPortReadings");
                    errorCount++;
                }

                // After DataRetryAttempt consecutive failures the device is treated as
                // disconnected.
                if (errorCount >= DataRetryAttempt)
                {
                    Logger.Error("Failed to read data for several times. Thus assuming that device is disconnected");
                    testEvent = ETestEvent.BurstError;
                    break;
                }
            } while (_startCollection == true && !_readingsQueue.IsAddingCompleted);

            // Runs once after the loop, whatever ended it; any failure here, including writing the
            // file, is only logged.
            try
            {
                Logger.Info("Exited from reading loop..");
                OnTestStopped(testEvent);
                Logger.Info("Clear the Readings Buffer");
                Communication?.Flush();
                // The valid raw lines of the run are concatenated without separators, and the file
                // from the previous run is overwritten.
                File.WriteAllText("C:\\\\ProgramData\\\\Example Instruments\\\\Jallatix ForceTest\\\\AppData\\\\Readings.dat", readingsData.ToString());
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, "Error occured while issuing disconnect event and clearing all the buffers.");
            }

            Logger.Debug("Data Collection (DC MODE) successfully completed and exited.");
        }
    }
}
