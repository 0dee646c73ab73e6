/*
 * Reads a gauge's serial stream in three stages that pass data through queues. OnReadingCollection
 * pulls raw chunks into _readBufferQueue, ConstructFrames cuts them into length-prefixed frames in
 * _frameBufferQueue, and ProcessFrames parses each frame as a Modbus response. Burst-mode readings
 * become timestamped packets in _readingsQueue, while STOPTEST and stopping events end processing
 * and raise TestStopped. Timestamps come from _ticks, which grows by IntervalTemp per reading, so
 * Start, Pause, Resume and Stop shape the time axis by setting IntervalTemp. Each stage loops
 * while _startCollection is set, and the two frame stages keep draining their input queue after it
 * clears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NLog;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using TypedUnits;
using StandardUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class GaugeReader : GaugeReaderBase<IReadingPacket>
    {
        #region Private Variables

        /// <summary>
        /// Milliseconds stamped on the latest burst reading; Start and Stop zero it so each run's
        /// time axis begins at zero.
        /// </summary>
        protected long _ticks = 0;

        /// <summary>
        /// Last packet added to _readingsQueue; ProcessBreakEvent sends it with a break event so
        /// listeners get the reading at which the break was seen.
        /// </summary>
        protected IReadingPacket _lastReading = null;

        #endregion

        /// <summary>
        /// Milliseconds added to _ticks per reading: the start interval while collecting, and 0
        /// while paused or stopped, which freezes the timestamps.
        /// </summary>
        protected int IntervalTemp { get; private set; }

        /// <summary>
        /// Its UseGauge flags decide which gauge events stop the test; ProcessBreakEvent and
        /// CanStopTest read it, so it must be set before event frames arrive.
        /// </summary>
        public MeasurementBase MeasuringModule { get; internal set; }

        #region Constructors

        protected internal GaugeReader(ExtendedMeasuringDeviceBase primaryModule) : base(primaryModule)
        {
        }

        #endregion

        #region Functions

        /// <summary>
        /// Start Reading from the Serial Port
        /// </summary>
        /// <param name="interval">Set Repeat Interval Time</param>
        public override BlockingCollection<IReadingPacket> Start(int interval)
        {
            // Ticks are zeroed before the base start, so with an interval of 100 the readings are
            // stamped 100, 200, 300 ms and so on.
            IntervalTemp = interval;
            _ticks = 0;
            return base.Start(interval);
        }

        public void Pause()
        {
            try
            {
                // Only the timestamp step is zeroed; frames still flow, and readings that arrive
                // while paused repeat the last timestamp.
                IntervalTemp = 0;
            }
            catch (System.Exception pauseReadingEx)
            {
                Logger.Error("Error while Pausing the timer" + pauseReadingEx.Message, pauseReadingEx);
            }
        }
        public void Resume()
        {
            try
            {
                // Restores the step from the base Interval, which Pause leaves untouched.
                IntervalTemp = Interval;
            }
            catch (System.Exception resumeReadingEx)
            {

                Logger.Error("Error while Resuming the timer" + resumeReadingEx.Message, resumeReadingEx);
            }
        }

        public virtual void ResetTimer()
        {

        }

        /// <summary>
        /// Stop Reading from the Serial Port 
        /// </summary>
        public override void Stop()
        {
            Logger.Debug($"Gauge Reader is Running - {IsRunning}");
            // base.Stop is reached only while IsRunning, that is, while the base Interval is
            // positive.
            if (IsRunning)
            {
                Logger.Debug("Stop collecting data");
                _ticks = IntervalTemp = 0;
                base.Stop();
            }
        }

        /// <summary>
        /// Follows the base Interval, not IntervalTemp, so a paused reader still reports running.
        /// </summary>
        public bool IsRunning => Interval > 0;

        #endregion

        #region Events

        /// <summary>
        /// Raised with a null event on disconnection, with None on STOPTEST, or with the gauge
        /// event that ended the test.
        /// </summary>
        public event EventHandler<TestEventArgs<IReadingPacket>> TestStopped;

        #endregion

        /// <summary>
        /// eventData[0] holds the event code and eventData[1] the peak load. A positive or negative
        /// break stops the test only when UseGaugeBreakDetection is on; the last reading then goes
        /// with the event, and only then does this return true.
        /// </summary>
        private bool ProcessBreakEvent(object[] eventData)
        {
            var didGetValidEvent = false;
            ETestEvent evt =(ETestEvent) Convert.ToInt32(eventData[0]);
            if (evt == ETestEvent.NegativeBreak || evt == ETestEvent.PositiveBreak)
            {
                float maxLoad = Convert.ToSingle(eventData[1]);
                Logger.Debug($"Break Detected @ {maxLoad} with Gauge stop enabled: {MeasuringModule.UseGaugeBreakDetection}");
                if (MeasuringModule.UseGaugeBreakDetection)
                {
                    OnTestStopped(evt,_lastReading);
                    didGetValidEvent = true;
                }
            }

            return didGetValidEvent;
        }

        /// <summary>
        /// Limit events stop the test only with UseGaugeLimitDetection, and AutoStop only with
        /// UseGaugeStopCondition; every other event returns false. Overload is handled by the
        /// caller, not here.
        /// </summary>
        private bool CanStopTest(ETestEvent gaugeEvent)
        {
            if(MeasuringModule.UseGaugeLimitDetection &&
                (gaugeEvent == ETestEvent.HighLimit || gaugeEvent == ETestEvent.LowLimit))
            {
                return true;
            }

            if (MeasuringModule.UseGaugeStopCondition &&
                gaugeEvent == ETestEvent.AutoStop)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// An object[] payload goes through the break path. A payload whose text parses as an
        /// unsigned integer is taken as an event code, and that result overwrites the break result.
        /// A true result makes ProcessFrames leave its loop.
        /// </summary>
        private bool ProcessEvents(ModbusCommandResponse<EDf3Command> response)
        {
            var event_flag_received = false;
            if (response.Data != null)
            {
                object[] eventData = response.Data as object[];
                if(eventData != null)
                    event_flag_received= ProcessBreakEvent(eventData);
              
                // An object[] formats as its type name, so for it the parse fails and the break
                // result stands.
                if (uint.TryParse(response.Data?.ToString(), out uint gaugeEvent))
                {
                    ETestEvent evt =(ETestEvent)(int) gaugeEvent;
                    // Overload stops the test whatever the module flags are.
                    event_flag_received = (evt == ETestEvent.Overload) || CanStopTest(evt);
                    Logger.Debug($"Detected {evt} and stop the test: {event_flag_received}");
                    if (event_flag_received)
                        OnTestStopped(evt);
                }
            }

            return event_flag_received;
        }

        /// <summary>
        /// Leaves the loop on STOPTEST or on a stopping event even if frames are still queued;
        /// otherwise it drains _frameBufferQueue after _startCollection clears.
        /// </summary>
        protected override void ProcessFrames()
        {
            do
            {
                if (_frameBufferQueue.TryDequeue(out byte[] data))
                {
                    var response = ModbusCommand<EDf3Command>.Parse(data) as ModbusCommandResponse<EDf3Command>;
                    // The logged time is _ticks + IntervalTemp, the stamp a burst reading in this
                    // frame will get.
                    Logger.Trace($"Data received: {_ticks + IntervalTemp}ms-{response}");
                    if (response.HasError == false)
                    {
                        if (response.ModbusCommand == EDf3Command.BURST_MODE_SEND)
                        {
                            if (_readingsQueue.IsAddingCompleted == false) //skip remaining if stop collection is called
                            {
                                try
                                {
                                    object[] responseData = (object[])response.Data;
                                    // responseData[0] selects the device from
                                    // DataSourceMeasuringDeviceMap, and responseData[1] is the raw
                                    // reading in that device's gauge base unit.
                                    var measuringModule = DataSourceMeasuringDeviceMap[Convert.ToInt32(responseData[0])];
                                    var reading = Convert.ToSingle(responseData[1]);

                                    Logger.Trace($"Burst mode reading {new Amount(reading, measuringModule.GaugeBaseUnit)}");

                                    // Advancing before building the packet gives it the time of
                                    // this reading.
                                    _ticks += IntervalTemp;
                                    // The packet pairs the time amount with the converted
                                    // measurement, keyed by the integer value of the module's
                                    // QuantityType as text.
                                    _lastReading = new StagedReadingPacket(new[]{
                                                                                new KeyValuePair<string, Amount>(MeasurementBase.TimeIdentifier, new Amount(_ticks, TimeUnits.MilliSecond)),
                                                                                new KeyValuePair<string, Amount>(((int)measuringModule.QuantityType).ToString(), measuringModule.MeasurementToAmount(reading))
                                                                            });

                                    _readingsQueue.Add(_lastReading);
                                }
                                catch (System.Exception e)
                                {
                                    // Marks the readings queue complete, so the IsAddingCompleted
                                    // check skips every later burst frame of this run.
                                    CompleteAdding();
                                    Logger.Debug(e, "Error occured while creating IReadingPacket in BURST Mode");
                                }
                            }
                        }
                        else if (response.ModbusCommand == EDf3Command.STOPTEST)
                        {
                            //signal the service to stop the test
                            OnTestStopped(ETestEvent.None);
                            break;
                        }
                        else if (response.ModbusCommand == EDf3Command.EVENTS)
                        {
                            if (ProcessEvents(response))
                            {
                                break;
                            }
                        }
                        else
                        {
                            Logger.Debug($"Received response for {response.ModbusCommand} which cannot be processed!!!");
                        }
                    }
                    else
                    {
                        Logger.Debug(response.Exception, "Error occured during collecting of BURST mode data");
                    }
                }
                else
                    Thread.Sleep(10);

            } while ((_startCollection || _frameBufferQueue.Count > 0));
            Logger.Debug($"Exiting ProcessFrame() with buffer count {_frameBufferQueue.Count}");
        }

        /// <summary>
        /// Bytes stay in buffer between chunks, so a frame split across two reads is joined once
        /// its tail arrives.
        /// </summary>
        protected override void ConstructFrames()
        {
            var buffer = new List<byte>();
            const short startPos = 2;
            // Times the whole run for the closing debug log.
            var watch = Stopwatch.StartNew();
            do
            {
                if (_readBufferQueue.TryDequeue(out byte[] data))
                {
                    buffer.AddRange(data);
                    int pointer = 0;
                    int length = buffer.Count;
                    // More than three bytes are needed before cutting, so that the count byte at
                    // index 2 exists.
                    if (length > 3)
                    {
                        do
                        {
                            // Three leading bytes, with the count byte at index 2, plus count
                            // payload bytes plus one trailing byte: a count byte of 4 gives an
                            // 8-byte frame.
                            int frameLength = 3 + Convert.ToInt32(buffer[pointer + startPos]) + 1;
                            // An incomplete frame stays in the buffer for the next chunk.
                            if ((pointer + frameLength) <= length)
                            {
                                _frameBufferQueue.Enqueue(buffer.GetRange(pointer, frameLength).ToArray());
                                pointer += frameLength;
                            }
                            else
                                break;

                        } while ((pointer + startPos) < length);

                        // Example: 10 buffered bytes with a count of 4 yield one 8-byte frame; 8 +
                        // 2 is not below 10, so the inner loop ends and 2 bytes remain.
                        buffer.RemoveRange(0, pointer);
                    }
                }
                else
                    Thread.Sleep(10);

            } while ((_startCollection || _readBufferQueue.Count > 0));
            Logger.Debug($"Exiting frame construction with buffer count {_readBufferQueue.Count}");
            watch.Stop();
            Logger.Debug($"<--------Test Run for {watch.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// reading defaults to null; only the break path supplies one.
        /// </summary>
        protected void OnTestStopped(ETestEvent? e, IReadingPacket reading = null)
        {
            Logger.Debug("Received response for STOP TEST");
            TestStopped?.Invoke(this, new TestEventArgs<IReadingPacket>(e, reading));
        }

        /// <summary>
        /// Collects the data in DC  or Burst mode
        /// </summary>
        protected override void OnReadingCollection()
        {
            // retries counts consecutive failures. A successful read resets it, timeouts and other
            // errors add one, and a closed port jumps straight to DataRetryAttempt.
            int retries = 0;
            var flag = false;
            Logger.Debug("Initiating data collection in burst/DC mode");
            do
            {
                try
                {
                    if (Communication.IsOpen)
                    {
                        try
                        {
                            // Each chunk of up to 1024 bytes is queued whole; ConstructFrames
                            // finds the frame boundaries later.
                            byte[] response = Communication.Read(1024);
                            _readBufferQueue.Enqueue(response);
                            retries = 0;
                        }
                        catch (TimeoutException timeOutEx)
                        {
                            Thread.Sleep(10);
                            Logger.Trace(timeOutEx,"Timeout exception on reading data @ DC MODE");
                            retries++;
                        }
                    }
                    else
                    {
                        Logger.Error($"Coudn't collect the further data as {Communication.Connection.Connection} is closed");
                        // Setting the count to the limit ends the loop on this pass and leads to
                        // the disconnect report.
                        retries = DataRetryAttempt;
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Debug(ex, "Error occured while CollectSerialPortReadings");
                    retries++;
                }

                if (retries >= DataRetryAttempt)
                {
                    flag = true;
                    Logger.Error("Failed to read data for several times. Thus assuming that device is disconnected");
                    break;
                }

            } while (_startCollection);
            //raise the device disconnected event if the read keeps failing
            try
            {
                // A null event makes TestEventArgs report HasGaugeDisconnected; a normal end, when
                // _startCollection clears, raises nothing here.
                if (flag)
                {
                    Logger.Info("Send disconnected event to all the clients");
                    OnTestStopped(null);
                }
                Logger.Info("Clear the Readings Buffer");
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, "Error occured while issuing disconnect event and clearing all the buffers.");
            }
            Logger.Debug($"Data Collection (DC MODE) successfully completed and exited. Unprocessed buffer contains {_readBufferQueue.Count} bytes and {_frameBufferQueue.Count} frames");

        }

    }
}
