/*
 * Tests Df3Device and Df3Scanner against a scripted gauge from Df3Gauge, whose replies are looked
 * up by command byte, the second byte of each written frame. Each test shapes what the gauge
 * answers by changing entries in the replies table or by wrapping port.Device. It then compares
 * the frames the code wrote, or the values and events it produced.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RALMEFEN.Jallatix.Devices;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Test.Common;
using StandardUnits;
using TypedUnits;
using Xunit;

namespace Jallatix.Tests.Devices;

[Collection("Devices")]
public class Df3Tests
{
    [Fact]
    public void ScanProbeStopsTheGaugeAndReadsItsIdentification()
    {
        var replies = Df3Gauge.Replies();
        // The identification is returned as the gauge sent it, trailing NUL included.
        replies[0x47] = Encoding.ASCII.GetBytes("DF3-100 123456 N\0");
        var port = Df3Gauge.Port(replies);

        var id = new Df3Scanner().Df3Connection(port);

        Assert.Equal("DF3-100 123456 N\0", id);
        // The second byte of each write is its command, so this checks the order of the three
        // commands the probe sends.
        Assert.Equal(new byte[] { 0x85, 0x41, 0x47 }, port.Written.Select(w => w[1]));
        // The probe closes the port when it is done.
        Assert.False(port.IsOpen);
    }

    [Fact]
    public void PropertiesAreReadAndWrittenAsFramesAndAnErrorReplyThrows()
    {
        var replies = Df3Gauge.Replies();
        // The reply to command 0x53 carries the float 500 as its data bytes.
        replies[0x53] = BitConverter.GetBytes(500f);
        var port = Df3Gauge.Port(replies);
        var gauge = new Df3Device("DF3", port);
        var configuration = (Df3Configuration)gauge.ReadConfiguration();
        gauge.Connect();

        Assert.Equal(500f, configuration.Capacity);
        Assert.Equal(Df3Gauge.Frame(0x53, 0, 1), port.Written.Last());

        configuration.DisplayBrightness = 3;
        // Setting a property writes at once, with the new value as the frame's last byte.
        Assert.Equal(Df3Gauge.Frame(0x67, 2, 3), port.Written.Last());

        // Changing the table after the first read shows that each read of Capacity asks the gauge
        // again. This two-byte reply is taken as an error and becomes a CommandException.
        replies[0x53] = new byte[] { 0xF3, 3 };
        var error = Assert.Throws<CommandException>(() => configuration.Capacity);
        Assert.Equal("Invalid arguments to process the command", error.Message);
    }

    [Fact]
    public void BurstStreamBecomesReadingsAndEndsWithTheGaugesBreak()
    {
        var replies = Df3Gauge.Replies();
        replies[0x83] = new byte[] { 0 };
        // Three reading frames, each a zero byte followed by the load as a float.
        var stream = new[] { 1.5f, 2.5f, 3.5f }.SelectMany(v => Df3Gauge.Frame(0x41, new byte[] { 0 }.Concat(BitConverter.GetBytes(v)).ToArray()));
        // The break frame carries a uint and then the break load, 3.5, which equals the last
        // reading.
        var positiveBreak = Df3Gauge.Frame(0xA5, BitConverter.GetBytes(2u).Concat(BitConverter.GetBytes(3.5f)).ToArray());
        var port = Df3Gauge.Port(replies);
        var gauge = new Df3Device("DF3", port);
        var reply = port.Device;
        // Wraps the scripted reply. The 0x84 write gets its normal reply followed by all three
        // readings, and 300 ms later the break frame is fed in on its own.
        port.Device = w =>
        {
            if (w[1] == 0x84)
                Task.Delay(300).ContinueWith(_ => port.Feed(positiveBreak));
            return w[1] == 0x84 ? reply(w).Concat(stream).ToArray() : reply(w);
        };
        var measurement = (Measurement)gauge.Measurement;
        var events = new EventRecorder();
        measurement.MeasuringEventSink = events;
        measurement.CollectionMode = ECollectionMode.Burst;
        measurement.UseGaugeBreakDetection = true;
        gauge.Connect();

        measurement.StartDataCollection(10);

        // Collection ends by itself on the gauge's break, with no stop call from the test.
        Assert.True(events.Ended.Wait(5000));
        Assert.Equal(EPeak.Positive, events.Break);
        Assert.Equal(new[] { 1.5, 2.5, 3.5 }, events.Readings.Select(r => r.PrimaryLoad.Value));
        // Each reading's time is its position times the 10 passed to StartDataCollection, so the
        // first, second and third readings are at 10, 20 and 30.
        Assert.Equal(new[] { 10.0, 20.0, 30.0 }, events.Readings.Select(r => r.Time.Value));
    }

    [Fact]
    public void TestStagesAreWrittenToTheGauge()
    {
        var port = Df3Gauge.Port(Df3Gauge.Replies());
        var gauge = new Df3Device("DF3", port);
        // ConfigureDevice true makes Configure write the stages to the gauge.
        var test = new Df3Test(new[] { DataSourceDescriptor.PrimaryLoad }) { ConfigureDevice = true };
        test.StartConditionStage.IsEnabled = true;
        test.StartConditionStage.Value.Value = new Amount(5, ForceUnits.Newton);
        gauge.Connect();

        test.Configure(gauge);

        // Start condition: sub-code 2, category 1 (force), then the value as a float.
        Assert.Contains(Df3Gauge.Frame(0xA1, new byte[] { 2, 1 }.Concat(BitConverter.GetBytes(5f)).ToArray()), port.Written);
        // Configure ends with a 0x82 frame that carries no data.
        Assert.Equal(Df3Gauge.Frame(0x82), port.Written.Last());
    }

    [Fact]
    public void SourceWithoutIdentificationKeepsTheOthersUsable()
    {
        var replies = Df3Gauge.Replies();
        replies[0x62] = new byte[] { 1, 1, 1, 0 };
        var port = Df3Gauge.Port(replies);
        var reply = port.Device;
        // Source 1 answers its identification with "NA", source 2 with its model, serial and unit.
        port.Device = w => w[1] == 0x47 ? Df3Gauge.Frame(0x47, Encoding.ASCII.GetBytes(w[3] == 2 ? "AfM 1234 N" : "NA")) : reply(w);

        // No Connect is needed for the sources to be listed.
        var gauge = new Df3Device("DF3", port);

        // Source 1's NA does not stop source 2 from being listed under its id.
        Assert.Contains(gauge.AttachedDataSources, s => ((DataSource)s).Id == "2");
        // Asking for a module that no listed source provides gives null rather than an exception.
        Assert.Null(gauge.GetMeasurementModule(EDataSource.AxM, EQuantity.Torque));
    }

    [Fact]
    public void StopConditionIsReadBackAsTheGaugeStoresIt()
    {
        var replies = Df3Gauge.Replies();
        var gauge = new Df3Device("DF3", Df3Gauge.Port(replies));
        var configuration = (Df3Configuration)gauge.ReadConfiguration();
        gauge.Connect();

        // Category 1 (time) followed by 1500 ms as an int, as SetStopCondition writes it.
        replies[0xA2] = new byte[] { 1 }.Concat(BitConverter.GetBytes(1500)).ToArray();
        // Each read of StopCondition asks the gauge again, so changing the table between reads
        // gives three different conditions.
        var time = configuration.StopCondition;
        // A single code byte: 4 is stop on break, 0 is no stop condition.
        replies[0xA2] = new byte[] { 4 };
        var onBreak = configuration.StopCondition;
        replies[0xA2] = new byte[] { 0 };
        var none = configuration.StopCondition;

        Assert.Equal((true, TestStopCondition.ECondition.DataSource), (time.Enabled, time.StopOn));
        Assert.Equal(1500.0, time.Value.ConvertedTo(TimeUnits.MilliSecond).Value, 3);
        Assert.Equal((true, TestStopCondition.ECondition.Break), (onBreak.Enabled, onBreak.StopOn));
        Assert.Equal((false, TestStopCondition.ECondition.None), (none.Enabled, none.StopOn));
    }
}
