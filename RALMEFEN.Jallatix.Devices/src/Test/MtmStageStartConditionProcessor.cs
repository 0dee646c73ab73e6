using System;
using StandardUnits;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    /// <summary>
    /// Completes when a reading reaches the start value, and records that reading as the drive
    /// offset for the next stage.
    /// </summary>
    public class MtmStageStartConditionProcessor : StageProcessor
    {
        private readonly MtmStageStartCondition _startConditionStage;
        private EQuantity _dataSource;

        private Amount _preConditionValue;
        private Func<IReadingPacket, Amount> _valueInvoke;
        internal MtmStageMachineDriveProcessor StopAtNonLoadTorqueLimitProcessor { get; set; }

        public override IReadingPacket Process(IReadingPacket readingPacket)
        {
          
            // Completes once the reading is at or above the start value. A disabled stage leaves
            // the invoker null, so this throws if it is called.
            var processStatus = _preConditionValue > _valueInvoke.Invoke(readingPacket);

            if (!processStatus)
            {
                OnCompleted(readingPacket);
                //reset the offset position as it needs to be updated the next time.
                if (readingPacket is StagedReadingPacket reader) reader.DriveOffset = readingPacket;
            }
            else
            {
                //The pre-conidition has not been met, so if the current stage has a max torque test, then we need to
                //evaluate it and stop at non-data pointss using a special single use event to set completed status
                StopAtNonLoadTorqueLimitProcessor
                    ?.Process(readingPacket as StagedReadingPacket);
            }

            return base.Process(readingPacket);
        }

        //If the current stage has a limit data source with EDataQuantity.Torque then hijak the source and
        //evaluate it for max against the parameter

        public MtmStageStartConditionProcessor(MtmStageStartCondition startCondition) : base(startCondition)
        {
            _startConditionStage = startCondition;
            if (_startConditionStage.IsEnabled)
            {
                _dataSource = _startConditionStage.DataSource.QuantityType;
                _preConditionValue = (startCondition.Value.Value as Amount);
                _valueInvoke = GetValueInvoker(_dataSource);
            }

            // Only the base class is reset here; the fields set above stay in place.
            base.Reset();
        }
    }
}
