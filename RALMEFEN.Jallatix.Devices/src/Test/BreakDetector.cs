/*
 * A plain holder for break-detection settings: an enable flag, the detection kind, a trigger
 * amount and a percentage drop.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    public class BreakDetector
    {
        public bool IsEnabled { get; set; }
        public EBreakDetection BreakDetection { get; set; }
        public Amount TriggerPoint { get; set; }
        public double PercentageDrop { get; set; }
    }
}
