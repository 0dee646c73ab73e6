/*
 * Abstract base for a force-measurement data source that turns a stream of raw reading packets
 * into batched reports and end-of-test notifications for the measuring event sink. A derived class
 * fills _periodicMeasurements, for example from its timer callback, and calls ProcessReadings,
 * which must run after that queue exists. A background task drains the queue, passes each packet
 * through the optional DfTestProcessor, and delivers them in groups of ReadingBufferSize. Gauge
 * stop events and processor completion never report directly: they append actions to
 * _postCompletionEvents, which run only after the queue has drained. The default first action
 * stops the gauge reader and sets the reset event that StopDataCollection waits on in Burst mode.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Test.Common;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using RALMEFEN.Test.Creation;
using StandardUnits;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TypedUnits;
using Thread = System.Threading.Thread;

namespace RALMEFEN.Jallatix.Devices
{
    public abstract class MeasurementBase : DataSourceMeasurement, IForceMeasurement
    {
        /// <summary>
        /// Key made by adding the integer values of the two enum members and formatting the sum as
        /// a string, in the same integer-as-text form used for reading keys elsewhere in this
        /// class.
        /// </summary>
        public static readonly string TimeIdentifier = ((int)EDataSource.PRIMARY + (int)EQuantity.Time).ToString();

        /// <summary>
        /// Also the first entry of the non-filter list returned by GetFilterConstants.
        /// </summary>
        protected const int TickInterval = 100;

        protected static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reset when a non-periodic collection starts and set by the default post-completion
        /// action; StopDataCollection waits on it for up to 3000 ms in Burst mode.
        /// </summary>
        private readonly ManualResetEventSlim _manualResetEvent = new(false);

        /// <summary>
        /// Actions queued by test-stop and processor-completion handlers; ProcessReadings runs them
        /// in list order once the queue has drained, then clears the list.
        /// </summary>
        private readonly List<Action> _postCompletionEvents = new();

        private DfTestProcessor _dfTestProcessor;

        /// <summary>
        /// Queue shared by the producing derived class and the consumer task; calling
        /// CompleteAdding lets the consumer finish the remaining items and then exit.
        /// </summary>
        protected BlockingCollection<IReadingPacket> _periodicMeasurements;

        protected internal List<IExtendedMeasuringDevice> MeasuringDevices { get; } = new List<IExtendedMeasuringDevice>();

        protected MultimediaTimer _timer;

        /// <summary>
        /// Raw, unprocessed packet that completed the most recent full batch; it is the reading
        /// reported with gauge-side break and limit events.
        /// </summary>
        private IReadingPacket _lastRecordedReading;

        /// <summary>
        /// Cleared when a non-periodic collection starts; set true by any break and by a limit only
        /// when the processor, not the gauge, detected it.
        /// </summary>
        private bool _canRTZ;

        protected ExtendedMeasuringDeviceBase PrimaryMeasuringDevice { get; }

        /// <summary>
        /// With the default of 2, packets are delivered in pairs, and a single leftover packet is
        /// sent on its own once the queue closes.
        /// </summary>
        protected int ReadingBufferSize { get; set; } = 2;

        /// <summary>
        /// Volatile so the consumer loop sees the flag when it is set from gauge-reader callbacks
        /// or from StopDataCollection.
        /// </summary>
        private volatile bool _testMeasurementCompleted = false;

        protected MeasurementBase(IExtendedMeasuringDevice measuringDevice, ICommandBuilder commandBuilder, GaugeReader gaugeReader)
            : base(measuringDevice, commandBuilder, gaugeReader)
        {
            // The as-cast yields null for any other device type, which also makes IsPrimary false.
            PrimaryMeasuringDevice = measuringDevice as ExtendedMeasuringDeviceBase;

            IsPrimary = PrimaryMeasuringDevice != null;

            // The handler is attached only when a reader is passed, so OnTestStopped never fires
            // without one.
            if (gaugeReader != null)
            {
                GaugeReader.TestStopped += OnTestStopped;
            }
        }

        public bool UseGaugeStopCondition { get; set; }

        public bool UseGaugeLimitDetection { get; set; } = true;

        public bool IsNormalPolarity
        {
            get => GetPolarity();

            set => SetPolarity(value);
        }

        public bool UseGaugeBreakDetection { get; set; }

        public ECollectionMode CollectionMode { get; set; }

        /// <summary>
        /// False when no DfTestProcessor is attached.
        /// </summary>
        public bool IsStartConditionEnabled => _dfTestProcessor?.IsStartConditionEnabled ?? false;

        public IMeasurementProcessor MeasurementProcessor
        {
            get => _dfTestProcessor;
            set
            {
                // Assigning the same instance again does nothing. A processor that is not a
                // DfTestProcessor is stored as null, which detaches the old processor and leaves
                // none attached.
                if (_dfTestProcessor != value)
                {
                    var oldMeasurementProcessor = _dfTestProcessor;

                    _dfTestProcessor = value as DfTestProcessor;

                    OnMeasurementProcessorChanged(oldMeasurementProcessor, value as DfTestProcessor);
                }
            }
        }

        /// <summary>
        /// Moves both event subscriptions to the new processor so that only the current processor's
        /// events reach this object.
        /// </summary>
        private void OnMeasurementProcessorChanged(DfTestProcessor oldMeasurementProcessor, DfTestProcessor measurementProcessor)
        {
            if (oldMeasurementProcessor != null)
            {
                oldMeasurementProcessor.StageCompleted -= OnMeasurementStageProcessCompleted;
                oldMeasurementProcessor.Completed -= OnMeasurementProcessCompleted;
            }

            if (measurementProcessor != null)
            {
                measurementProcessor.StageCompleted += OnMeasurementStageProcessCompleted;
                measurementProcessor.Completed += OnMeasurementProcessCompleted;
            }
        }

        /// <summary>
        /// When the start-condition stage ends, the gauge reader's timer is reset. If the sender is
        /// a StageProcessor and the reader is an AsciiGaugeReader, the stage's last reading also
        /// becomes the reader's DriveOffset.
        /// </summary>
        private void OnMeasurementStageProcessCompleted(object sender, MtmStage stage)
        {
            if (stage is MtmStageStartCondition)
            {
                GaugeReader.ResetTimer();

                if (sender is StageProcessor stageProcessor && GaugeReader is AsciiGaugeReader reader)
                {
                    reader.DriveOffset = stageProcessor.LastReading;
                }
            }
        }

        private void OnMeasurementProcessCompleted(object sender, IReadingPacket reading)
        {
            // The consumer loop sees this flag after its current packet and closes the queue, so
            // processing winds down without a gauge stop event.
            _testMeasurementCompleted = true;

            // A processor-detected break takes precedence over a limit. Both are queued with the
            // on-gauge flag false.
            if (_dfTestProcessor.BreakDetectedValue != null)
            {
                _postCompletionEvents.Add(() => OnBreakDetected(EPeak.Positive, _dfTestProcessor.BreakDetectedValue, false));
            }
            else
            {
                _postCompletionEvents.Add(() => OnLimitReached(reading, false));
            }
        }

        private void SetProcessReadingsCompleted()
        {
            Logger.Debug("Flagging the data adding complete");

            _testMeasurementCompleted = true;

            if (!_periodicMeasurements.IsAddingCompleted)
            {
                _periodicMeasurements.CompleteAdding();
            }
        }

        /// <summary>
        /// Maps a gauge stop event to a queued report and, in most cases, ends reading processing.
        /// </summary>
        private void OnTestStopped(object sender, TestEventArgs<IReadingPacket> e)
        {
            var setProcessReadingsComplete = true;

            // A disconnect takes precedence over the event type and always ends processing.
            if (e.HasGaugeDisconnected)
            {
                _postCompletionEvents.Add(() => PrimaryMeasuringDevice.OnDisconnected());
            }
            else
            {
                switch (e.Event)
                {
                    case ETestEvent.PositiveBreak:
                    case ETestEvent.NegativeBreak:

                        // A gauge-reported break is ignored when UseGaugeBreakDetection is false:
                        // nothing is queued and the queue stays open, so collection continues.
                        setProcessReadingsComplete = UseGaugeBreakDetection;

                        if (setProcessReadingsComplete)
                        {
                            _postCompletionEvents.Add(() =>
                              OnBreakDetected(e.Event == ETestEvent.NegativeBreak ? EPeak.Negative : EPeak.Positive, _lastRecordedReading, true)
                            );
                        }

                        break;
                    case ETestEvent.Overload:
                        _postCompletionEvents.Add(OnOverload);
                        break;
                    case ETestEvent.GaugeStop:
                    case ETestEvent.AutoStop:
                        _postCompletionEvents.Add(OnTestAutoStopped);
                        break;
                    case ETestEvent.LowLimit:
                    case ETestEvent.HighLimit:
                        // Same rule for limits. For example, HighLimit with UseGaugeLimitDetection
                        // false queues nothing and does not complete the queue.
                        setProcessReadingsComplete = UseGaugeLimitDetection;

                        if (setProcessReadingsComplete)
                        {
                            _postCompletionEvents.Add(() => OnLimitReached(_lastRecordedReading, true));
                        }

                        break;
                    case ETestEvent.BurstError:
                        // IsAlive polls a live reading; a device that still answers gets a NoData
                        // error instead of a disconnect.
                        if (IsAlive())
                        {
                            _postCompletionEvents.Add(() => OnError(EResponseError.NoData));
                        }
                        else
                        {
                            //no burst data available.  Could be a burst ID issue.  Best we can do is report a disconnect ...
                            _postCompletionEvents.Add(() => PrimaryMeasuringDevice.OnDisconnected());
                        }

                        break;
                }
            }

            // Reached for disconnects, overloads, gauge or auto stops, burst errors, any other
            // event value, and break or limit events whose detection flag is on.
            if (setProcessReadingsComplete)
            {
                SetProcessReadingsCompleted();
            }
        }

        private void SetPostCompletionEventsToDefault()
        {
            // Inserted at index 0 so the reader is stopped and waiters are released before any
            // queued reports run.
            _postCompletionEvents.Insert(0, () =>
            {
                if (GaugeReader.IsRunning)
                {
                    Logger.Debug("Stopping reader");

                    GaugeReader.Stop();
                }

                _manualResetEvent.Set();
            });
        }

        /// <summary>
        /// Sends TEST_DATASOURCES once for each enabled non-time source, passing 2 for
        /// millimetre-based units and 1 otherwise, and compares the returned text with the source
        /// Id, ignoring case. Each iteration overwrites isInSync, so only the last non-time source
        /// decides the result, and the result is false when there is none.
        /// </summary>
        protected bool IsSyncWithGaugeSource()
        {
            var isInSync = false;

            foreach (var extendedMeasuringDevice in GetMeasurementEnabledDataSources())
            {
                if (extendedMeasuringDevice.QuantityType != EQuantity.TIME)
                {
                    var response = CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.TEST_DATASOURCES, EAccess.Get, null,
                                        extendedMeasuringDevice.BaseUnit.UnitType == LengthUnits.MilliMeter.UnitType ? 2 : 1));

                    isInSync = response.Data != null && string.Equals(extendedMeasuringDevice.Id, response.Data.ToString(), StringComparison.OrdinalIgnoreCase);
                }
            }

            return isInSync;
        }

        /// <summary>
        /// Returns the primary device for a null, empty or matching name; otherwise the first
        /// attached source with exactly that name. Returns null when nothing matches or the match
        /// is not an IExtendedMeasuringDevice.
        /// </summary>
        protected IExtendedMeasuringDevice DataSourceNameToMeasuringDevice(string name)
        {
            if (string.IsNullOrEmpty(name) || name == PrimaryMeasuringDevice.Name)
            {
                return PrimaryMeasuringDevice;
            }
            else
            {
                if (PrimaryMeasuringDevice.HasAttachedDataSource())
                {
                    return PrimaryMeasuringDevice.AttachedDataSources.FirstOrDefault(p => p.Name == name) as IExtendedMeasuringDevice;
                }
            }

            return null;
        }

        protected void ProcessReadings()
        {
            Task.Run(() =>
            {
                // Cleared at the start of every run so a flag left over from the previous run does
                // not close the new queue immediately.
                _testMeasurementCompleted = false;

                // The default entry goes first on each run; event handlers append after it, so
                // the reader is stopped and the wait released before the test events are reported.
                // Events the reader raised before this task started are kept.
                SetPostCompletionEventsToDefault();

                try
                {
                    var completedPackets = new List<IReadingPacket>(ReadingBufferSize);

                    while (!_periodicMeasurements.IsCompleted)
                    {
                        // GetConsumingEnumerable blocks while the queue is empty and open, and
                        // ends only once adding is completed and every item has been taken.
                        foreach (var readingPacket in _periodicMeasurements.GetConsumingEnumerable())
                        {
                            // The processor's return value is what gets reported; without a
                            // processor the raw packet passes through unchanged.
                            completedPackets.Add(MeasurementProcessor != null ? MeasurementProcessor.Process(readingPacket) : readingPacket);

                            if (completedPackets.Count == ReadingBufferSize)
                            {
                                _lastRecordedReading = readingPacket;

                                OnDataReceived(completedPackets.ToArray());

                                completedPackets.Clear();
                            }

                            // Items already queued are still consumed after CompleteAdding; it
                            // only stops the enumeration once they are gone.
                            if (_testMeasurementCompleted)
                            {
                                _periodicMeasurements.CompleteAdding();
                            }
                        }
                    }

                    // Sends the partial final batch, for example 1 packet when ReadingBufferSize
                    // is 2 and an odd number arrived.
                    if (completedPackets.Any())
                    {
                        OnDataReceived(completedPackets.ToArray());
                    }

                    foreach (var postCompletionEvent in _postCompletionEvents)
                    {
                        // Each action is isolated so that one failing report does not prevent
                        // later actions from running.
                        try
                        {
                            postCompletionEvent();
                        }
                        catch (System.Exception e)
                        {
                            Logger.Error(e, "Error occured while executing the post run events");
                        }
                    }

                    // Cleared so the next run starts with only its own default entry and any new
                    // events.
                    _postCompletionEvents.Clear();
                }
                catch (System.Exception exception)
                {
                    Logger.Error(exception, "Error occured on task - ProcessReadings");
                }
            });
        }

        protected void OnGaugeDisconnected()
        {
            // The timer stops first so no further ticks produce readings after the disconnect is
            // reported.
            _timer?.Stop();

            PrimaryMeasuringDevice.OnDisconnected();
        }

        protected virtual void OnDataReceived(IReadingPacket[] readings)
        {
            // Nothing is sent for an empty batch; otherwise the sink receives a copy of the array.
            if (readings.Any())
            {
                MeasuringEventSink?.OnReadingReceived(readings.ToArray());
            }
        }

        /// <summary>
        /// The cast throws if the sink is non-null but is not an IForceMeasuringEvents; a null sink
        /// is skipped.
        /// </summary>
        protected void OnOverload()
        {
            ((IForceMeasuringEvents)MeasuringEventSink)?.OnOverloaded();
        }

        protected void OnTestAutoStopped()
        {
            ((IForceMeasuringEvents)MeasuringEventSink)?.OnTestAutoStopped();
        }

        protected void OnLimitReached(IReadingPacket reading, bool limitOnGauge)
        {
            // Return-to-zero is allowed after a processor-detected limit but not after one
            // reported by the gauge.
            _canRTZ = !limitOnGauge;

            ((IForceMeasuringEvents)MeasuringEventSink).OnLimitReached(reading, limitOnGauge);
        }

        protected void OnBreakDetected(EPeak direction, IReadingPacket reading, bool breakOnGauge)
        {
            _canRTZ = true;

            ((IForceMeasuringEvents)MeasuringEventSink)?.OnBreakDetected(direction, reading, breakOnGauge);
        }

        protected void OnError(EResponseError error)
        {
            ((IForceMeasuringEvents)MeasuringEventSink)?.OnError(error);
        }

        /// <summary>
        /// The timer is created once using the first interval. Later calls only restart a stopped
        /// timer, passing the new interval to Start.
        /// </summary>
        protected void StartPeriodic(double interval)
        {
            if (_timer == null)
            {
                _timer = new MultimediaTimer(Convert.ToUInt32(interval));

                _timer.Elapsed += OnTimerElapsed;
            }

            if (!_timer.Enabled)
            {
                _timer.Start(Convert.ToUInt32(interval));
            }
        }

        /// <summary>
        /// Requires an earlier StartPeriodic call, because _timer is created there.
        /// </summary>
        protected void StopPeriodic()
        {
            _timer.Stop();
        }

        protected abstract void SetPolarity(bool normal);

        protected abstract bool GetPolarity();

        protected abstract void OnTimerElapsed(object sender, long e);

        /// <summary>
        /// Flushes the port first so the reading answers this request rather than arriving from
        /// earlier traffic. The packet is keyed by the integer value of the quantity type; any
        /// exception yields false with a null reading.
        /// </summary>
        protected bool TryGetCurrentReading(IExtendedMeasuringDevice extendedMeasuringDevice, out IReadingPacket reading)
        {
            try
            {
                //Flush the port, so that there will be no stale data...
                if (PrimaryMeasuringDevice is ICommunicationInfo communicationInfo)
                {
                    communicationInfo.Communication.Flush();
                }

                reading = new ReadingPacket(((int)extendedMeasuringDevice.QuantityType).ToString(),
                    GetCurrentReading(extendedMeasuringDevice.Name));

                return true;
            }
            catch (System.Exception ex)
            {
                reading = null;

                Logger.Debug(ex, "Error occured while trying to get the current reading");
            }

            return false;
        }

        /// <summary>
        /// Deferred query over MeasuringDevices, so each enumeration reflects the current IsEnabled
        /// values.
        /// </summary>
        protected internal IEnumerable<IExtendedMeasuringDevice> GetMeasurementEnabledDataSources()
        {
            return MeasuringDevices.Where(p => p.IsEnabled);
        }

        protected internal bool CanRTZ()
        {
            return _canRTZ;
        }

        protected abstract void OnStartDataCollection(double interval);

        protected abstract void OnStopDataCollection();

        protected virtual bool CanStartDataCollection()
        {
            return true;
        }

        public abstract void SetMode(string mode);

        public abstract string GetCurrentMode();

        public abstract PeakReading[] GetPeakReadings(params EPeak[] peak);

        public int[] GetFilterConstants(EFilter option)
        {
            // EFilter.Filter gives {1000, 500, 250, 50, 10}; every other option gives TickInterval
            // followed by 1000, 10000 and 30000.
            return option == EFilter.Filter ? new[] { 1000, 500, 250, 50, 10 } : new[] { TickInterval, 1000, 10000, 30000 };
        }

        public abstract int GetFilterValue(EFilter option);

        public abstract void SetFilterValue(EFilter option, int value);

        /// <summary>
        /// Builds one packet holding a reading for each enabled source, each keyed by its quantity
        /// type; returns null when no source is enabled.
        /// </summary>
        public override IReadingPacket GetCurrentReading()
        {
            ReadingPacket readingPacket = null;

            foreach (var device in GetMeasurementEnabledDataSources())
            {
                var amount = GetCurrentReading(device.Name);

                if (readingPacket != null)
                {
                    readingPacket.Readings.Add(((int)device.QuantityType).ToString(), amount);
                }
                else
                {
                    readingPacket = new ReadingPacket(((int)device.QuantityType).ToString(), amount);
                }
            }

            return readingPacket;
        }

        public override void UpdateAttachedDataSources()
        {
            // Rebuilds the list with the primary device first, followed by each attached source
            // not already present; Cast throws if an attached source is not an
            // IExtendedMeasuringDevice.
            MeasuringDevices.Clear();

            MeasuringDevices.Add(PrimaryMeasuringDevice);

            if (PrimaryMeasuringDevice.HasAttachedDataSource())
            {
                foreach (var source in PrimaryMeasuringDevice.AttachedDataSources.Cast<IExtendedMeasuringDevice>())
                {
                    if (!MeasuringDevices.Contains(source))
                    {
                        MeasuringDevices.Add(source);
                    }
                }
            }

            base.UpdateAttachedDataSources();
        }

        public override void StartDataCollection(double interval)
        {
            if (CanStartDataCollection())
            {
                // Periodic collection leaves the reset event and the RTZ flag untouched; other
                // modes start with the event unsignalled and RTZ disallowed.
                if (CollectionMode != ECollectionMode.Periodic)
                {
                    _manualResetEvent.Reset();

                    _canRTZ = false;
                }

                OnStartDataCollection(interval);
            }
        }

        public void PauseDataCollection()
        {
            GaugeReader?.Pause();
        }

        public void ResumeDataCollection()
        {
            GaugeReader?.Resume();
        }

        public virtual IReadingPacket[] GetLoggedReadings()
        {
            throw new NotSupportedException("Data logging isn't supported");
        }

        /// <summary>
        /// True only when the primary device is connected and a fresh reading contains at least one
        /// entry; exceptions are logged and give false.
        /// </summary>
        public bool IsAlive()
        {
            var result = false;

            try
            {
                var measuringDevice = PrimaryMeasuringDevice;

                if (measuringDevice != null && measuringDevice.Connected)
                {
                    var reading = GetCurrentReading();

                    result = reading != null && reading.Readings.Any();
                }
            }
            catch (System.Exception e)
            {
                Logger.Debug(e, "Error occured while checking the measurement module status");
            }

            return result;
        }

        public override void StopDataCollection()
        {
            OnStopDataCollection();

            //Wait on thread for a max of 3000 ms to finish the process completely...
            if (CollectionMode == ECollectionMode.Burst)
            {
                if (_manualResetEvent.Wait(3000))
                {
                    Logger.Debug("Successfully stopped the data collection");
                }
                else
                {
                    //Let the stopping happen manually...
                    Logger.Debug("Thread signalling did not happen and setting process completed manuall...");

                    // Forces the queue closed so the consumer task can finish and run its
                    // post-completion actions.
                    SetProcessReadingsCompleted();
                }
            }
        }

        /// <summary>
        /// Switches to the requested mode, takes one reading with an empty name (which resolves to
        /// the primary device), then switches back to the mode read beforehand.
        /// </summary>
        public virtual Amount[] GetModeReading(string mode)
        {
            var currentMode = GetCurrentMode();

            SetMode(mode);

            var readings = new[] { GetCurrentReading(string.Empty) };

            SetMode(currentMode);

            return readings;
        }

        /// <summary>
        /// After flushing, reads 1024-byte chunks and discards them until Read returns null or
        /// throws.
        /// </summary>
        public void Flush()
        {
            if (PrimaryMeasuringDevice is ICommunicationInfo communicationInfo)
            {
                communicationInfo.Communication.Flush();

                byte[] data = null;

                do
                {
                    try
                    {
                        data = communicationInfo.Communication.Read(1024);
                    }
                    catch (System.Exception e)
                    {
                        Logger.Trace(e, "Error occured while reading the data from readBuffer for flushing/ignoring it");

                        data = null;
                    }
                } while (data != null);
            }
        }
    }
}
