using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Simulation;
using StandardUnits;
using TypedUnits;
using Xunit;

namespace Jallatix.Tests.Devices;

[Collection("Devices")]
public class SimulationTests
{
    [Fact]
    public void SimulatedGaugeReplaysACsvFileAndStopsAtItsEnd()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllLines(Path.Combine(folder, "run.csv"), Enumerable.Range(1, 8).Select(i => $"0.0{i},{i}.5"));
        var gauge = new SimulationDevice(EQuantity.Force) { IsEnabled = true };
        gauge.SetParameters(folder, new Dictionary<string, Unit> { ["Time"] = TimeUnits.Second, ["Load"] = ForceUnits.Newton });
        var measurement = (SimulatedMeasurement)gauge.Measurement;
        var events = new EventRecorder();
        measurement.MeasuringEventSink = events;
        measurement.CollectionMode = ECollectionMode.Burst;

        measurement.StartDataCollection(10);

        Assert.True(events.Ended.Wait(5000));
        Assert.True(events.AutoStopped);
        // Row n (time n x 10 ms) holds n.5 N. The reader starts before its spike filter is attached,
        // and the filter holds back the last readings of a run that ends on its own, so only the
        // rows in between are sure to arrive.
        Assert.Contains(events.Readings, r => r.PrimaryLoad.Value == 3.5);
        Assert.All(events.Readings, r => Assert.Equal(Math.Round(r.Time.Value) / 10 + 0.5, r.PrimaryLoad.Value));
    }
}
