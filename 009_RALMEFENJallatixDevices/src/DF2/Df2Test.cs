using RALMEFEN.Jallatix.Devices.Common.Extensions;
using RALMEFEN.Common.Files;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Mapping;
using RALMEFEN.Devices.ReportFormat;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    /// <summary>
    /// DF2 test that uses the shared DF test processor.
    /// </summary>
    public class Df2Test : DfTestBase
    {
        public Df2Test()
        {
            TestProcessor = new DfTestProcessor( this );
        }
    }
}
