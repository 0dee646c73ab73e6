/*
 * Drives Df2Device over a ScriptedCommunication that answers the DF2's ASCII commands. One test
 * checks that a reading in lbf is reported in newtons. The other sets a peak mode through a small
 * model of the gauge's mode state and reads it back.
 */
using RALMEFEN.Jallatix.Devices.DF2;
using Xunit;

namespace Jallatix.Tests.Devices;

[Collection("Devices")]
public class Df2Tests
{
    [Fact]
    public void ReadingInTheGaugesUnitIsConvertedToTheBaseUnit()
    {
        var port = new ScriptedCommunication { Device = ScriptedCommunication.Ascii(("A", "UNIT=lbf\r\n"), ("X", "12.5 lbf\r\n")) };
        var gauge = new Df2Device("DF2", port);
        gauge.Connect();

        var reading = gauge.Measurement.GetCurrentReading("DF2");

        Assert.Equal("N", reading.Unit.Symbol);
        // 12.5 lbf × 4.4482216 N/lbf ≈ 55.603 N, compared to three decimal places.
        Assert.Equal(12.5 * 4.4482216, reading.Value, 3);
        // The written text ends with "A", the unit query, followed by "X", the reading request.
        Assert.EndsWith("AX", port.WrittenText);
    }

    [Fact]
    public void PeakModeIsSetFromDataCollectionModeAndReadBack()
    {
        // A DF2 force gauge: F toggles data collection (DC) mode, leaving it for N-MODE; P steps
        // N -> TP -> CP -> N outside DC mode; S reports the mode.
        var modes = new[] { "N-MODE", "TP-MODE", "CP-MODE" };
        var mode = 0;
        var dataCollection = false;
        var port = new ScriptedCommunication();
        port.Device = w =>
        {
            switch (System.Text.Encoding.ASCII.GetString(w))
            {
                case "A": return System.Text.Encoding.ASCII.GetBytes("UNIT=N\r\n");
                case "F": dataCollection = !dataCollection; mode = 0; return null;
                // Starting from N-MODE, two P presses reach CP-MODE (0 → 1 → 2), and a third wraps
                // back to N-MODE.
                case "P": if (!dataCollection) mode = (mode + 1) % modes.Length; return null;
                case "S": return System.Text.Encoding.ASCII.GetBytes((dataCollection ? "DC-MODE" : modes[mode]) + "\r\n");
                default: return null;
            }
        };
        var gauge = new Df2Device("DF2", port);
        gauge.Connect();
        // The gauge is put into DC mode after Connect, so SetMode has to send F to leave it before
        // stepping with P.
        dataCollection = true;

        ((Df2Measurement)gauge.Measurement).SetMode("CompressionPeak");

        // SetMode sent F, which left DC mode and reset the mode index to N, before stepping to CP.
        Assert.False(dataCollection);
        Assert.Equal("CP-MODE", modes[mode]);
        Assert.Equal("CompressionPeak", ((Df2Measurement)gauge.Measurement).GetCurrentMode());
        // A mode outside the peak list is not read as one.
        dataCollection = true;
        // With DC mode on, S answers "DC-MODE", which GetCurrentMode does not map to a peak mode,
        // so it throws.
        Assert.Throws<System.Exception>(() => ((Df2Measurement)gauge.Measurement).GetCurrentMode());
    }
}
