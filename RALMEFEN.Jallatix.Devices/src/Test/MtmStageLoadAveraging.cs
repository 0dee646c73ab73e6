/*
 * A machine stage that wraps load-averaging settings. The constructor copies the settings' enable
 * flag onto the stage only once, but keeps a reference to the same settings object, so later
 * preload or timeout changes show through and later enable changes do not.
 */
using RALMEFEN.Test.Creation;
using RALMEFEN.Jallatix.Devices.Enums;

namespace RALMEFEN.Jallatix.Devices.Test
{
    public class MtmStageLoadAveraging : MtmStageMachine
    {
        public LoadAverage LoadAverageParameter { get; set; }

        public MtmStageLoadAveraging()
        {
        }

        public MtmStageLoadAveraging(LoadAverage loadAverage)
        {
            this.IsEnabled = loadAverage.IsEnabled;
            this.LoadAverageParameter = loadAverage;
        }

        public override string ToString()
        {
            return $"{base.ToString()}: {LoadAverageParameter}";
        }
    }
}
