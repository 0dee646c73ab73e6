/*
 * A DF2 test that wires a DfTestProcessor to itself on construction; Clone builds a new Df2Test
 * and copies this one's state into it.
 */
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    public class Df2Test : DfTestBase
    {
        public Df2Test()
        {
            TestProcessor = new DfTestProcessor( this );
        }

        public override object Clone()
        {
            var test = new Df2Test();
            test.CopyFrom(this);
            return test;
        }
    }
}
