using StandardUnits;
using RALMEFEN.Test.Creation;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    /// <summary>
    /// Represents a stage of the testing where the machine is driving until the 
    /// start condition is satisified.
    /// </summary>
    public class MtmStageNoLimitDrive : MtmStageMachine
    {
        /// <summary>
        /// Always enabled; internal, so only this assembly creates it.
        /// </summary>
        internal MtmStageNoLimitDrive() : base()
        {
            base.IsEnabled = true;
        }
    }
}
