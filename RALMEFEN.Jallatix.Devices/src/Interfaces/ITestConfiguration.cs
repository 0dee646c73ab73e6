/*
 * Test setup holding load averaging, load limit and break detector, plus results fetched by mode
 * name.
 */
using RALMEFEN.Jallatix.Devices.Test;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    public interface ITestConfiguration
    {
        LoadAverage LoadAverage { get; set; }

        Limit LoadLimit { get; set; }

        BreakDetector BreakDetector { get; set; }
        Amount[] GetTestResult(string mode);
    }
}
