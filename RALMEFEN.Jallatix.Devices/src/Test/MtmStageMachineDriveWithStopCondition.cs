/*
 * A machine-drive stage that also carries a test stop condition. The parameterless constructor
 * passes a null drive limit, the one-argument constructor adds a new default stop condition, and
 * both of these chain to the two-argument constructor.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Test.Creation;

namespace RALMEFEN.Jallatix.Devices.Test
{
    [System.Serializable]
    public class MtmStageMachineDriveWithStopCondition : MtmStageMachineDrive
    {
        public TestStopCondition TestStopCondition { get; set; }

     
        public MtmStageMachineDriveWithStopCondition() : this((MtmDriveLimit)null)
        {
        }

        //default to no Break detection but disabled
        public MtmStageMachineDriveWithStopCondition(MtmDriveLimit limit) : this(new TestStopCondition(), limit)
        {
        }

        public MtmStageMachineDriveWithStopCondition(TestStopCondition stopCondition, MtmDriveLimit limit) : base(limit)
        {
            this.TestStopCondition = stopCondition;
        }
    }
}
