/*
 * Turns a test's linked list of stages into a chain of stage processors and feeds live reading
 * packets through whichever processor is current. Building the chain, at construction and on
 * Reset, also sorts initialize and start-condition stages into a pre-start list and return stages
 * into a post-stop list. ExecutePreStartSequence and ExecutePostStopSequence run those lists
 * before and after the test. Processors report back through OnStageProcessCompleted: a finished
 * start condition stores its packet as an offset for later packets, and a finished drive stage
 * publishes its break value and raises Completed. Assigning MeasuringDevice pushes the device down
 * the part of the chain that has not run yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Devices;
using RALMEFEN.Test.Creation;

namespace RALMEFEN.Jallatix.Devices
{
    public class DfTestProcessor : IMeasurementProcessor
    {
        public static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stages handled before the test starts: every enabled initialize stage and every
        /// start-condition stage, enabled or not. The list is cleared and refilled on each mapping.
        /// </summary>
        List<MtmStage> _preSequenceStage = new List<MtmStage>();
        /// <summary>
        /// Return stages, enabled or not, collected for ExecutePostStopSequence, which checks
        /// IsEnabled itself.
        /// </summary>
        List<MtmStage> _postSequenceStage = new List<MtmStage>();
        public event EventHandler<IReadingPacket> Completed;
        public event EventHandler<MtmStage> StageCompleted;
        /// <summary>
        /// Head of the processor chain that has not run yet. Process passes it by ref, so the
        /// running processor can move it along the chain. It stays null only when the test has no
        /// start stage.
        /// </summary>
        StageProcessor _executingStageProcessor;
        IMeasuringDevice _measuringDevice;
        /// <summary>
        /// Packet captured when the start-condition processor completes. Process copies it into
        /// each later StagedReadingPacket as DriveOffset until the next mapping clears it.
        /// </summary>
        IReadingPacket _preloadReadingPacketOffset;

        public DfTestBase Test { get; }
        public IReadingPacket BreakDetectedValue { get; private set; }
        public bool IsStartConditionEnabled { get; private set; }
        public IMeasuringDevice MeasuringDevice 
        {
            get => _measuringDevice;
            set
            {
                _measuringDevice = value;
                OnMeasurementDeviceChanged();
            }
        }

        public DfTestProcessor(DfTestBase test)
        {
            this.Test = test;
            // Processors created by mapping get a measuring device only through the
            // MeasuringDevice setter, so assign it after construction and again after Reset.
            MapStageToStageExecution(test.StartStage);
        }

        private void OnMeasurementDeviceChanged()
        {
            // Walks from the current processor along Next, so processors that already finished
            // keep their old device.
            for (var processor = _executingStageProcessor; processor != null; processor = processor.Next)
            {
                processor.MeasuringDevice = _measuringDevice;
            }
        }

        private void MapStageToStageExecution(MtmStage stage)
        {
            if(stage != null)
            {
                var stageProcessors = new List<StageProcessor>();
                var isDriveStageAvailable = false;
                // All derived state is cleared first so that a remapping, as in Reset, starts from
                // scratch.
                IsStartConditionEnabled = false;
                _preloadReadingPacketOffset = null;
                BreakDetectedValue = null;
                _preSequenceStage.Clear();
                _postSequenceStage.Clear();
                do
                {
                    // Disabled initialize stages are dropped here, but start-condition stages go
                    // into the pre-start list even when disabled, so their speed is still applied
                    // before the test.
                    if(stage is MtmStageInitialize && stage.IsEnabled)
                    {
                        if (stage is MtmStageInitializeZero zeroStage)
                        {
                            _logger.Info($"Zero Initialiazation - {string.Join("; ", zeroStage.DataSources.Select(p=> ($"{p.Key.QuantityType}-{p.Value}")))}");
                        }
                        else
                        {
                            _logger.Info($"{stage.ToString()}");
                        }
                        _preSequenceStage.Add(stage);
                    }
                    else if(stage is MtmStageStartCondition startStage)
                    {
                        if (startStage.IsEnabled)
                        {
                            _logger.Info($"{stage.ToString()}");
                            stageProcessors.Add(new MtmStageStartConditionProcessor(startStage));
                            IsStartConditionEnabled = true;
                        }
                        _preSequenceStage.Add(stage);
                    }
                    else if (stage is MtmStageMachineDrive mtmStageMachineDrive && (mtmStageMachineDrive.IsEnabled || mtmStageMachineDrive.Detectors[0].IsEnabled))
                    {
                        // A drive stage is taken when either the stage or its first detector is
                        // enabled. It is linked to the start-condition processor found so far, so
                        // a start condition that comes after the drive is not linked to it.
                        _logger.Info($"{stage.ToString()}");
                        var mtmStageStartConditionProcessor = stageProcessors.FirstOrDefault(p => p is MtmStageStartConditionProcessor) as MtmStageStartConditionProcessor;
                        var driveStage = new MtmStageMachineDriveProcessor(mtmStageMachineDrive, mtmStageStartConditionProcessor);
                        stageProcessors.Add(driveStage);
                        isDriveStageAvailable = true;
                    }
                    else if (stage is MtmStageMachineReturn)
                    {
                        _postSequenceStage.Add(stage);
                    }

                    stage = stage.Next;
                }
                while (stage != null);

                // Handlers are attached before the fallback is added, so completion of the
                // no-limit drive processor raises neither StageCompleted nor Completed.
                stageProcessors.ForEach(p => p.Completed += OnStageProcessCompleted);

                if (!isDriveStageAvailable)
                {
                    _logger.Info("No drive stage enabled...");
                    // Without an enabled drive the chain ends in a no-limit drive, so a non-null
                    // start stage always yields at least one processor.
                    stageProcessors.Add(new StageProcessor(new MtmStageNoLimitDrive()));
                }

                _executingStageProcessor = stageProcessors.FirstOrDefault();

                // Links each processor to the next one in stage order, for example start condition
                // then drive.
                for (int i = 1; i < stageProcessors.Count; i++)
                {
                    stageProcessors[i - 1].Next = stageProcessors[i];
                }
            }
        }

        private void OnStageProcessCompleted(object sender, IReadingPacket e)
        {
            _logger.Info($"{sender?.GetType().Name} completed with the reading packet {e}");
            if (sender is StageProcessor stageProcessor)
            {
                StageCompleted?.Invoke(sender, stageProcessor.Stage);
                // Only the start-condition and drive processors feed state back; other processor
                // types just raise StageCompleted.
                if (stageProcessor is MtmStageStartConditionProcessor)
                {
                    _preloadReadingPacketOffset = e;
                }
                else if (stageProcessor is MtmStageMachineDriveProcessor stageMachineDriveProcessor)
                {
                    BreakDetectedValue = stageMachineDriveProcessor.BreakDetectedValue;
                    // BreakDetectedValue is set before Completed is raised, so handlers can read
                    // it.
                    Completed?.Invoke(sender, e);
                }
            }
        }

        private void AutoZero(MtmStageInitializeZero zeroStage, IExtendedMeasuringDevice measuringDevice)
        {
            if (zeroStage.IsEnabled)
            {
                // Picks the zero setting whose data-source unit type matches this device. With no
                // match, FirstOrDefault returns a default pair whose Key is null, and the check
                // below skips it.
                var zeroStageItem = zeroStage.DataSources.FirstOrDefault(p => p.Key.Unit.UnitType == measuringDevice.BaseUnit.UnitType);
                _logger.Debug($"Initiating the Auto Zero - {measuringDevice.Id} - {measuringDevice.BaseUnit}: {zeroStageItem.Value}");

                if (zeroStageItem.Key != null && zeroStageItem.Value != EZero.NONE)
                {
                    // A TCM device zeroes through SetZero unless the setting is BUD; with BOTH it
                    // then also resets the force measurement with BUD. A BUD setting on a TCM
                    // device, like any setting on another device, goes to the measurement reset
                    // below, but only if the device is enabled.
                    if (measuringDevice is TCMDevice tcmDevice && zeroStageItem.Value != EZero.BUD)
                    {
                        tcmDevice.SetZero();

                        if (zeroStageItem.Value == EZero.BOTH && tcmDevice.Measurement is IForceMeasurement forceMeasurement)
                        {
                            forceMeasurement.Reset(EZero.BUD);
                        }
                    }
                    else if(measuringDevice.IsEnabled)
                    {
                        if (measuringDevice.Measurement is IForceMeasurement forceMeasurement)
                        {
                            forceMeasurement.Reset(zeroStageItem.Value);
                        }
                        else
                        {
                            measuringDevice.Measurement.Reset();
                        }
                    }
                }

                // Recurses into attached data sources, so each one is zeroed with the entry that
                // matches its own unit type.
                if (measuringDevice.AttachedDataSources != null)
                {
                    foreach (var dataSource in measuringDevice.AttachedDataSources)
                    {
                        AutoZero(zeroStage, dataSource as IExtendedMeasuringDevice);
                    }
                }
            }
        }

        public void Reset()
        {
            try
            {
                // Rebuilds the chain and the pre-start and post-stop lists from the test's start
                // stage. Errors are logged and rethrown.
                MapStageToStageExecution(Test.StartStage);
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error occured while resetting the test processor");
                throw;
            }
        }

        public void ExecutePreStartSequence(IMeasuringDevice measuringDevice)
        {
            _logger.Debug("Initiate PreStart Sequence...");          
            foreach (var stage in _preSequenceStage)
            {
                if (stage.IsEnabled)
                {
                    // Zero and filter stages act on the device passed in, while the speed below is
                    // applied to the MeasuringDevice property.
                    if (stage is MtmStageInitializeZero zeroInitializerStage)
                    {
                        AutoZero(zeroInitializerStage, measuringDevice as IExtendedMeasuringDevice);
                    }
                    else if (stage is MtmStageInitializeFilter filterInitializerStage)
                    {
                        if (measuringDevice.Measurement is IForceMeasurement forceMeasurement)
                        {
                            try
                            {
                                forceMeasurement.SetFilterValue(filterInitializerStage.Option, filterInitializerStage.Value);
                            }
                            catch (NotSupportedException ex)
                            {
                                // A measurement that cannot apply the filter throws
                                // NotSupportedException. It is logged and skipped so the remaining
                                // stages still run.
                                _logger.Debug(ex, ex.Message ?? "");
                            }
                        }
                    }
                }

                // Runs for start-condition stages whether or not they are enabled.
                if (stage is MtmStageStartCondition mtmStageStartCondition && _measuringDevice is TCMDevice tcmDevice)
                {
                    try
                    {
                        
                        var speed = mtmStageStartCondition.Speed.Value as TypedUnits.Amount;
                        tcmDevice.Speed = speed;

                        // Reads the speed back, converts it into the requested unit and writes it
                        // once more if the two differ.
                        if (tcmDevice.Speed.ConvertedTo(speed.Unit) != speed)
                        {
                            tcmDevice.Speed = speed;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Debug(ex, "Error occurred while setting the speed before test");
                    }
                }
            }
            _logger.Debug("PreStart Sequence completed...");
        }
        
        public void ExecutePostStopSequence()
        {
            foreach (var stage in _postSequenceStage)
            {
                if (stage.IsEnabled && stage is MtmStageMachineReturn mtmStageMachineReturn)
                {
                    // Return to zero needs a device that implements IExtensionOperation and has a
                    // MeasurementBase measurement. When CanRTZ is false it is skipped without
                    // logging.
                    if (MeasuringDevice is IExtensionOperation measuringDeviceWithRTZ && MeasuringDevice.Measurement is MeasurementBase measurement)
                    {
                        _logger.Debug("Initiating return to zero...");

                        if (measurement.CanRTZ())
                        {
                            measuringDeviceWithRTZ.ReturnToZero();
                        }
                    }
                    else
                    {
                        _logger.Error("Measuring device doesn't support return to zero...");
                    }
                }
            }
        }

        /// <summary>
        /// Method will map the pattern and returns a ReadingPacket, which contains the pattern resulting in Force, Distance etc., values...
        /// </summary>
        /// <param name="readingPacket"></param>
        /// <returns></returns>
        public IReadingPacket Process(IReadingPacket readingPacket)
        {
            // With no current processor, or a disabled one, packets pass through unchanged.
            if (_executingStageProcessor != null && _executingStageProcessor.IsEnabled)
            {
                if (_preloadReadingPacketOffset != null && readingPacket is StagedReadingPacket stagedReadingPacket)
                {
                    stagedReadingPacket.DriveOffset = _preloadReadingPacketOffset;
                }
                // The ref argument lets the processor replace the current one, so later packets go
                // to whatever processor it leaves in the field.
                return _executingStageProcessor.Process(readingPacket, ref _executingStageProcessor);
            }
            return readingPacket;
        }
    }
}
