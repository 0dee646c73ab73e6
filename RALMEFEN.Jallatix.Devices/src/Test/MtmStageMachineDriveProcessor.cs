/*
 * Processes each reading of a machine-drive stage and raises completion when the reading passes
 * the drive limit or when break detection fires. Reset derives the limit, converted to the limit
 * source's unit, along with a reading extractor and the starting direction. The constructor calls
 * Reset first, then subscribes to the start-condition processor, so that when that stage completes
 * the direction is worked out again from the reading at that moment. For torque limits, the
 * start-condition processor also hands readings to this processor before its own stage completes.
 */
using System;
using NLog;
using NLog.Targets;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Devices;
using RALMEFEN.Test.Creation;
using StandardUnits;
using RALMEFEN.Test.Common;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    public class MtmStageMachineDriveProcessor :  StageProcessor
    {
        private readonly MtmStageMachineDrive _stageMachineDrive;
        /// <summary>
        /// Held in the limit data source's unit; for force it is made positive in Reset.
        /// </summary>
        private Amount _absoluteStopLimit;
        private DataSourceDescriptor _limitDataSource;
        private Func<IReadingPacket, Amount> _valueInvoke;
        private BreakDetectionHelper _breakDetectionHelper;
        private bool _limitingEnabled;

        /// <summary>
        /// True means the drive stops once the reading reaches the limit from below, and false
        /// means it stops once the reading falls to the limit.
        /// </summary>
        public bool IsIncreasing { get; private set; } = true;

        /// <summary>
        /// The processor stays active while the stage is enabled or the first detector is enabled,
        /// even when the drive limit is off.
        /// </summary>
        public override bool IsEnabled => base.IsEnabled || _stageMachineDrive.Detectors[0].IsEnabled;

        public IReadingPacket BreakDetectedValue => _breakDetectionHelper?.BreakDetectedValue;

        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public MtmStageMachineDriveProcessor(MtmStageMachineDrive stageMachineDrive, MtmStageStartConditionProcessor startConditionProcessor) : base(stageMachineDrive)
        {
            _stageMachineDrive = stageMachineDrive;
            // Reset runs before the event subscription, so the limit fields are ready by the time
            // a start-condition reading arrives.
            Reset();
            if (startConditionProcessor != null)
            {
                if (stageMachineDrive.DriveLimit.DataSource.QuantityType == EQuantity.Torque)
                {
                    startConditionProcessor.StopAtNonLoadTorqueLimitProcessor = this;
                }

                //Analyze the start condition...
                //First find out if the start condition stage is completed to detect 
                //the maximum extension before we run the next stage 
                startConditionProcessor.Completed += OnStartConditionStageCompleted;

            }
        }

        private void OnStartConditionStageCompleted(object sender, IReadingPacket readingPacket)
        {
            if (sender is MtmStageStartConditionProcessor stage)
            {
                UpdateLimit(readingPacket, stage.IsEnabled);
            }
        }


        private void UpdateLimit(IReadingPacket readingPacket, bool preConditionEnabled)
        {
            // The direction defaults to increasing, and it stays that way when the drive is
            // disabled or the limit is time-based.
            IsIncreasing = true;
            //end early if the drive limit is disabled..
            if (_stageMachineDrive.IsEnabled)
            {
                var currentReading = _valueInvoke.Invoke(readingPacket);
                //compare with parameter value...
                if (_limitDataSource.QuantityType != EQuantity.Time)//ignore decision making with time as limiter
                {
                    if (_limitDataSource.QuantityType == EQuantity.Torque)
                    {
                        var reading = readingPacket as StagedReadingPacket;
                        if (reading != null)
                        {
                            // Torque is compared against the limit shifted by the offset reading.
                            // With a limit of 100, an offset of 30 and a reading of 50, the check
                            // is 50 < 130, so the direction is increasing.
                            IsIncreasing = currentReading < (_absoluteStopLimit + _valueInvoke.Invoke(reading.DriveOffset));
                        }
                        else
                        {
                            IsIncreasing = currentReading < _absoluteStopLimit;
                        }
                    }
                    else
                    {
                        IsIncreasing = currentReading < _absoluteStopLimit;
                    }
                }
            }

            Logger.Trace("IsIncreasing:{0}", this.IsIncreasing);
        }

        public override IReadingPacket Process(IReadingPacket readingPacket)
        {
            var isActive = true;
            var reading = _valueInvoke.Invoke(readingPacket);
            // Only staged reading packets are checked against the limit; other packets go straight
            // to break detection.
            if (_limitingEnabled)
            {
                if (readingPacket is StagedReadingPacket reader)
                {
                    if (_limitDataSource.QuantityType == EQuantity.Time || _limitDataSource.QuantityType == EQuantity.Torque)
                    {
                        var offsetReading = _valueInvoke.Invoke(reader.DriveOffset);
                        // Time and torque are measured as a distance from the drive offset. With
                        // an offset of 20, a reading of 5 and a limit of 10, the value is |5 − 20|
                        // = 15, which is not below 10, so the drive stops.
                        var limitActual = (reading - offsetReading).Abs();
                        isActive = limitActual < _absoluteStopLimit.Abs();
                    }
                    else
                    {
                        // Other quantities use the absolute reading and the direction. For
                        // example, with a limit of −50 while decreasing, a reading of −60 makes
                        // −50 < −60 false, so the drive stops.
                        isActive = IsIncreasing ? _absoluteStopLimit > reading : _absoluteStopLimit < reading;
                    }
                    Logger.Trace("Stop Limit: Absolute Value:{0}, reading:{1}", _absoluteStopLimit.Value, reading);
                }
            }
            
            //Run the break detector at all times
            if (isActive && _breakDetectionHelper != null)
            {
                // The break detector is only asked when the limit has not already stopped the
                // drive.
                isActive = !_breakDetectionHelper.HasDetected(readingPacket);
            }
            //check to see if something has happened and report that the drive has completed.
            if (!isActive)
            {
                // Completion is raised on every processed reading that is past the limit or
                // detects a break, not only the first one.
                OnCompleted(readingPacket);
            }

           
            // The base processing runs on every reading, whether or not the stage has completed.
            return base.Process(readingPacket);
        }

        public sealed override void Reset()
        {
            _breakDetectionHelper = null;
            _limitDataSource = default;
            _absoluteStopLimit = default;
            _valueInvoke = default;
            _breakDetectionHelper = null;
            // Limiting follows the stage's enable flag as it stands at reset time.
            _limitingEnabled = _stageMachineDrive.IsEnabled;

            if ((_stageMachineDrive.DriveLimit != null) && (_stageMachineDrive.DriveLimit.Limit.Value is Amount limit))
            {
                _limitDataSource = _stageMachineDrive.DriveLimit.DataSource;
                _absoluteStopLimit = limit.ConvertedTo(_stageMachineDrive.DriveLimit.DataSource.Unit);
                _valueInvoke = GetValueInvoker(_limitDataSource.QuantityType);
                // Force is read as a magnitude, so its limit is taken as one too.
                if (_limitDataSource.QuantityType == EQuantity.Force) _absoluteStopLimit = _absoluteStopLimit.Abs();

                // Time limits always count upward, and other limits take their direction from the
                // sign. A force limit of −200 becomes 200 after the step above, so it counts as
                // increasing.
                IsIncreasing = _limitDataSource.QuantityType == EQuantity.Time || _absoluteStopLimit.Value > 0;
            }

            

            // A break helper is built only when the first detector is enabled; otherwise break
            // detection is skipped in Process.
            if (_stageMachineDrive.Detectors[0].IsEnabled)
            {
                _breakDetectionHelper = new BreakDetectionHelper(_stageMachineDrive);
            }

            // The base reset runs last, after this processor's own state has been rebuilt.
            base.Reset();
        }
    }
}
