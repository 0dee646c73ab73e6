using RALMEFEN.Jallatix.Devices.DF2;
using Xunit;

namespace Jallatix.Tests.Devices;

[Collection("Devices")]
public class Df2Tests
{
    [Fact]
    public void ReadingInTheGaugesUnitIsConvertedToTheBaseUnit()
    {
        // The script answers "A" with the unit and "X" with a reading in lbf.
        var port = new ScriptedCommunication { Device = ScriptedCommunication.Ascii(("A", "UNIT=lbf\r\n"), ("X", "12.5 lbf\r\n")) };
        var gauge = new Df2Device("DF2", port);
        gauge.Connect();

        var reading = gauge.Measurement.GetCurrentReading("DF2");

        Assert.Equal("N", reading.Unit.Symbol);
        // 12.5 lbf × 4.4482216 N/lbf = 55.603 N, compared to 3 decimal places.
        Assert.Equal(12.5 * 4.4482216, reading.Value, 3);
        // The last two writes must be "A" then "X".
        Assert.EndsWith("AX", port.WrittenText);
    }
}
