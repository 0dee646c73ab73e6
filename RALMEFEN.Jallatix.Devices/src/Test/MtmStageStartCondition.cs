/*
 * A serializable start-condition stage that holds a data source, a target value and a speed.
 * Validate adds to the base result: a missing value or speed adds an invalid-value or
 * invalid-speed entry, and a present one adds its own validation result unless that result is
 * Success.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;

namespace RALMEFEN.Jallatix.Devices.Test
{
    [System.Serializable]
    public class MtmStageStartCondition : MtmStageMachine
    {
        public DataSourceDescriptor DataSource { get; set; }

        public MtmStageStartCondition()
        {
            DataSource = null;
            Value = null;
            Speed = null;
        }

        public MtmStageStartCondition(DataSourceDescriptor dataSource, MtmParameter value, MtmSpeedParameter speed)
        {
            DataSource = dataSource;
            Value = value;
            Speed = speed;
        }

        public MtmParameter Value { get; set; }

        public MtmSpeedParameter Speed { get; set; }

        /// <summary>
        /// A stage that has neither a value nor a speed gets both invalid entries, added after
        /// whatever the base validation already reported.
        /// </summary>
        public override ValidationList Validate()
        {
            var result = base.Validate();

            if (this.Value == null)
            {
                result.Add(EStageValidation.InvalidValue);
            }
            else
            {
                var validation = Value.Validate();
                if (validation != EStageValidation.Success)
                    result.Add(validation);
            }

            if (this.Speed == null)
            {
                result.Add(EStageValidation.InvalidSpeed);
            }
            else
            {
                var validation = Speed.Validate();
                if (validation != EStageValidation.Success)
                    result.Add(validation);
            }

            return result;
        }

        public override string ToString()
        {
            // The data source, value and speed are formatted through their own ToString, and nulls
            // print as empty text.
            return $"{base.ToString()}: DataSource={DataSource}, Value={Value},  Speed={Speed}";
        }
    }
}
