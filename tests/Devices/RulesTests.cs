/*
 * Exercises the rules behind DF3 test runs using packets built by hand rather than a gauge. It
 * covers the frame layout and checksum of a ModbusCommand, when a drive stage completes on a limit
 * or a sharp drop, how ReadingFilter replaces a single spike, and that a reset clears a start
 * offset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RALMEFEN.Devices;
using RALMEFEN.Jallatix.Devices;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Simulation;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using StandardUnits;
using TypedUnits;
using Xunit;

namespace Jallatix.Tests.Devices;

[Collection("Devices")]
public class RulesTests
{
    /// <summary>
    /// One load reading under key 8, which the tests read back as PrimaryLoad.
    /// </summary>
    private static StagedReadingPacket Load(double newton) => new StagedReadingPacket("8", new Amount(newton, ForceUnits.Newton));

    /// <summary>
    /// Builds a new Df3Test on each call, so every drive has its own stage and detectors.
    /// </summary>
    private static MtmStageMachineDriveWithStopCondition Drive() => new Df3Test(new[] { DataSourceDescriptor.PrimaryLoad }).LimitStage;

    [Fact]
    public void FrameCarriesItsLengthAndAChecksumThatMakesTheBytesSumToZero()
    {
        // The reply's four data bytes 00 00 FA 43 are 500 as a little-endian float.
        var port = new ScriptedCommunication { Device = _ => new byte[] { 0x10, 0x53, 4, 0x00, 0x00, 0xFA, 0x43, 0x00 } };

        var reply = ModbusCommand<EDf3Command>.Execute(port, 16, EDf3Command.CAPACITY, EAccess.Get, null, (byte)0);

        // Address 16 (0x10), command byte 0x53, length 2 for the data bytes 0 and 1, then the
        // checksum. 0x10 + 0x53 + 2 + 0 + 1 + 0x9A is 256, which is zero in a byte.
        Assert.Equal(new byte[] { 0x10, 0x53, 2, 0, 1, 0x9A }, port.Written.Single());
        Assert.Equal(500f, reply.Data);
    }

    [Fact]
    public void DriveCompletesWhenTheLoadPassesItsLimitOrDropsSharply()
    {
        var limited = Drive();
        limited.IsEnabled = true;
        limited.DriveLimit.Limit.Value = new Amount(20, ForceUnits.Newton);
        var broken = Drive();
        var detector = (MtmDetectorChange)broken.Detectors[0];
        detector.IsEnabled = true;
        detector.ChangeType = MtmDetectorChange.EChangeType.Delta;
        detector.Threshold.Value = new Amount(10, ForceUnits.Newton);
        var completed = new List<IReadingPacket>();
        var limit = new MtmStageMachineDriveProcessor(limited, null);
        var breaking = new MtmStageMachineDriveProcessor(broken, null);
        // Both processors add to one list, so the order of the completions is checked too.
        limit.Completed += (_, r) => completed.Add(r);
        breaking.Completed += (_, r) => completed.Add(r);

        foreach (var newton in new[] { 5, 15, 25 })
            limit.Process(Load(newton));
        foreach (var newton in new[] { 5, 20, 30, 12 })
            breaking.Process(Load(newton));

        Assert.Equal(new[] { 25.0, 12.0 }, completed.Select(r => r.PrimaryLoad.Value));
        // The break value is the load before the drop, the 30 N peak.
        Assert.Equal(30, breaking.BreakDetectedValue.PrimaryLoad.Value);
    }

    [Fact]
    public void ReadingFilterReplacesASpikeByInterpolation()
    {
        var output = new BlockingCollection<IReadingPacket>();
        var filter = new ReadingFilter<IReadingPacket>();
        filter.Attach(output, new Dictionary<int, IExtendedMeasuringDevice> { [0] = new SimulationDevice(EQuantity.Force) });

        // The lone 40 among tens is interpolated between its neighbours, 10 and 10. All eight
        // readings come out, none dropped.
        foreach (var newton in new[] { 10, 10, 10, 10, 10, 10, 40, 10 })
            filter.Add(Load(newton));
        filter.CompleteAdding();

        Assert.Equal(Enumerable.Repeat(10.0, 8), output.Select(r => r.PrimaryLoad.Value));
    }

    [Fact]
    public void ReadingFilterReplacesTheExtensionSpikeItselfAndNotTheReadingAfterIt()
    {
        var output = new BlockingCollection<IReadingPacket>();
        var filter = new ReadingFilter<IReadingPacket>();
        // Data source 8 in the map switches on the extension check.
        filter.Attach(output, new Dictionary<int, IExtendedMeasuringDevice> { [8] = new SimulationDevice(EQuantity.Force) });

        // Extension in millimetres goes under key 1, with a constant 10 N load under key 8. The 30
        // is the spike.
        foreach (var mm in new[] { 1.0, 2, 3, 30, 5, 6, 7, 8 })
            filter.Add(new StagedReadingPacket(new Dictionary<string, Amount>
            {
                ["8"] = new Amount(10, ForceUnits.Newton),
                ["1"] = new Amount(mm, LengthUnits.MilliMeter),
            }));
        filter.CompleteAdding();

        // The spike at 30 is interpolated itself; the 5 after it is left as it is.
        Assert.Equal(new[] { 1.0, 2, 3, 4, 5, 6, 7, 8 }, output.Select(r => r.PrimaryExtension.Value));
    }

    [Fact]
    public void RestartedTestDoesNotCarryTheLastRunsStartOffset()
    {
        // Same as the class's Load; this local function hides it.
        StagedReadingPacket Load(double newton) => new StagedReadingPacket("8", new Amount(newton, ForceUnits.Newton));
        var test = new Df3Test(new[] { DataSourceDescriptor.PrimaryLoad });
        test.StartConditionStage.IsEnabled = true;
        test.StartConditionStage.Value.Value = new Amount(5, ForceUnits.Newton);
        var processor = test.TestProcessor;
        processor.Reset();
        processor.Process(Load(2));
        // 2 N is below the 5 N start condition. 6 N is the first load over it and becomes the
        // run's start offset.
        processor.Process(Load(6));
        var afterStart = Load(8);
        // A reading after the start carries that offset.
        processor.Process(afterStart);

        test.StartConditionStage.IsEnabled = false;
        // Reset with the start condition now off, so the second run's reading must not inherit the
        // 6 N offset.
        processor.Reset();
        var secondRun = Load(1);
        processor.Process(secondRun);

        Assert.Equal(6.0, afterStart.DriveOffset.PrimaryLoad.Value);
        Assert.Null(secondRun.DriveOffset);
    }

    [Fact]
    public void TorqueDriveWithANegativeLimitCompletesAtTheLimitMagnitude()
    {
        var drive = new Df3Test(new[] { new DataSourceDescriptor(EDataSource.Primary, EQuantity.Torque) }).LimitStage;
        drive.IsEnabled = true;
        // A negative limit in newton millimetres on a torque drive.
        drive.DriveLimit.Limit.Value = new Amount(-5, TorqueUnits.NewtonMillimeter);
        var processor = new MtmStageMachineDriveProcessor(drive, null);
        var completed = new List<IReadingPacket>();
        processor.Completed += (_, r) => completed.Add(r);

        // Completion comes only at 6, the first reading whose size passes 5. Compared against -5
        // itself, every positive reading would pass.
        foreach (var nmm in new[] { 1, 3, 6 })
            processor.Process(new StagedReadingPacket(((int)EQuantity.Torque).ToString(), new Amount(nmm, TorqueUnits.NewtonMillimeter)));

        Assert.Equal(new[] { 6.0 }, completed.Select(r => r.PrimaryTorque.Value));
    }
}
