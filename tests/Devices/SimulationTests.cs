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
        // The spike filter holds back the last readings of a run that ends on its own.
        Assert.Equal(new[] { 1.5, 2.5, 3.5 }, events.Readings.Take(3).Select(r => r.PrimaryLoad.Value));
        Assert.Equal(new[] { 10.0, 20.0, 30.0 }, events.Readings.Take(3).Select(r => Math.Round(r.Time.Value, 3)));
    }
}
