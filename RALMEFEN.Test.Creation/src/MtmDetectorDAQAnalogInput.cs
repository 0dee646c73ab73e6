/*
 * Detector on a data-acquisition analog input line that watches a unitless threshold in a given
 * direction; Validate collects every problem into one list instead of stopping at the first.
 */
using System;
using RALMEFEN.Test.Common;

namespace RALMEFEN.Test.Creation
{
    [Serializable]
    public class MtmDetectorDAQAnalogInput : MtmDetector {
        protected const int Lines = 2;
        public MtmDetectorDAQAnalogInput() {
            Line = 0;
            Direction = EDaqDirection.Increasing;
            Threshold = null;
        }
        public MtmDetectorDAQAnalogInput(int line, EDaqDirection direction, MtmUnitlessParameter threshold) {
            Line = line;
            Direction = direction;
            Threshold = threshold;
        }
        public int Line { get; set; }
        public EDaqDirection Direction { get; set; }
        public MtmUnitlessParameter Threshold { get; set; }
        public override ValidationList Validate() {
            ValidationList list = base.Validate();
            if (Line < 0 || Line >= Lines) {
                list.Add(EStageValidation.InvalidDataAquisitionLine);
            }
            // A missing threshold is reported as InvalidOperand; otherwise the threshold's own
            // Validate result is added whenever it is not StageOK.
            if (Threshold == null) {
                list.Add(EStageValidation.InvalidOperand);
            }
            else {
                var valid = Threshold.Validate();
                if (valid != EStageValidation.StageOK) {
                    list.Add(valid);
                }
            }
            return list;
        }
        public override string ToString() { return $"{base.ToString()}: Direction={Direction}, Threshold={MtmStage.ToStringOrNull(Threshold)}"; }
    }
}
