/*
 * Simulated measurement for the simulation device. In periodic mode a base-class timer drives
 * collection, and each tick reports the current reading; other modes go through a gauge reader.
 * Mode, filter, polarity and peak calls are inert stubs. SimulationAsciiReader is that gauge
 * reader: when collection starts, it binds its AsciiDataSimulation to the first mapped measuring
 * device and prepares it. It then turns each raw reading into the simulation's next reading,
 * ignoring the raw text.
 */
using System;
using RALMEFEN.Test.Creation;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Devices;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Simulation;

internal class SimulatedMeasurement : MeasurementBase
{
	/// <summary>
	/// Null when the reader given to the constructor is not a SimulationAsciiReader, because of the
	/// as-cast there.
	/// </summary>
	public AsciiDataSimulation DataSimulation => _reader?.DataSimulation;

	private readonly SimulationAsciiReader _reader;
    protected override void SetPolarity(bool normal)
    {
    }

    protected override bool GetPolarity()
    {
	    return false;
    }

    protected override void OnTimerElapsed(object sender, long e)
    {
	    // Only periodic mode reports from the timer; other modes receive readings through the
	    // gauge reader.
	    if (CollectionMode != ECollectionMode.Periodic) 
		    return;
		Logger.Trace($"Time elapsed to get new reading from the device");
	    var readings = GetCurrentReading();
	    MeasuringEventSink?.OnReadingReceived(readings);
    }

    protected override void OnStartDataCollection(double interval)
    {
	    try
	    {
		    if (CollectionMode != ECollectionMode.Periodic)
		    {
			    // Stops any running timer before collection switches to the gauge reader.
			    _timer?.Stop();
			    // The buffer size is 100 divided by the interval, floored at 1. Interval 10 gives
			    // 10; interval 200 gives Convert.ToInt32(0.5), which rounds to 0 and becomes 1. An
			    // interval of 0 gives infinity, which Convert.ToInt32 rejects with
			    // OverflowException; that is logged and rethrown below.
			    var size =	Convert.ToInt32(100 / interval);
			    ReadingBufferSize = size > 1 ? size : 1;
			    UseGaugeBreakDetection = true;
			    // Only the primary measurement starts the reader and processes readings. In burst
			    // mode the reader is started first, with the interval rounded to an int.
			    if (IsPrimary)
			    {
				    if (CollectionMode == ECollectionMode.Burst)
				    {
					    Logger.Info("Start the gauge reader");
					    _periodicMeasurements = GaugeReader.Start(Convert.ToInt32(interval));
				    }
				    ProcessReadings();
			    }
		    }
		    else
		    {
			    Logger.Info("Start the periodic ...");
			    StartPeriodic(interval);
		    }
	    }
	    catch (System.Exception e)
	    {
		    Logger.Error(e, $"Error occured while running initiating the DataCollection in {CollectionMode} mode");
		    // Rethrows after logging so the caller still sees the failure.
		    throw;
	    }
    }

    protected override void OnStopDataCollection()
    {
	    if (CollectionMode != ECollectionMode.Periodic)
	    {
		    // Non-periodic collection ends by completing the gauge reader; periodic collection
		    // ends by stopping the timer.
		    GaugeReader.CompleteAdding();
		    Logger.Info("Stop data collection completed...");
	    }
	    else
	    {
		    StopPeriodic();
	    }
    }

    public override void Reset(EZero resetOption)
    {
    }

    public override void SetMode(string mode)
    {
    }

    public override string GetCurrentMode()
    {
	    return EMode.Normal.ToString();
    }

    public override PeakReading[] GetPeakReadings(params EPeak[] peak)
    {
	    // Null, not an empty array.
	    return null;
    }

    public override int GetFilterValue(EFilter option)
    {
	    // The same value for every filter option; SetFilterValue ignores writes, so it never
	    // changes.
	    return 250;
    }

    public override void SetFilterValue(EFilter option, int value)
    {
    }

    public override Amount GetCurrentReading(string dsName)
    {
	    // Always zero in the primary device's base unit, whatever data source name is asked for.
	    return Amount.Zero(PrimaryMeasuringDevice.BaseUnit);
    }

    public SimulatedMeasurement(IExtendedMeasuringDevice measuringDevice, ICommandBuilder commandBuilder, GaugeReader gaugeReader) : base(measuringDevice, commandBuilder, gaugeReader)
    {
	    _reader = gaugeReader as SimulationAsciiReader;
    }
}

internal class SimulationAsciiReader : AsciiGaugeReader
{
	/// <summary>
	/// Gates CanRead. It stays false until OnReadingCollection prepares the simulation, and is set
	/// back to false if preparation throws.
	/// </summary>
	private bool _canRun;

	internal AsciiDataSimulation DataSimulation { get; private set; }

	public SimulationAsciiReader(ExtendedMeasuringDeviceBase primaryModule) : base(primaryModule)
	{
		DataSimulation = new AsciiDataSimulation(primaryModule);
		EnableReadingFilter = true;
	}

	protected override bool CanRead() => _canRun;
	protected override string GetReading() => null;
    protected override bool IsValidAsciiReading(string data) => true;
    protected override AsciiGaugeResponse RawAsciiReadingToReadingPacket(string data, IExtendedMeasuringDevice measuringDevice, IExtendedMeasuringDevice tcmDevice) =>
	    DataSimulation.GetNextReading() as AsciiGaugeResponse;
    	protected override void OnReadingCollection()
    {
	    try
	    {
		    // The first mapped device becomes the simulation's measuring device before Prepare
		    // runs. A missing entry throws here and is handled like a failed Prepare.
		    DataSimulation.MeasuringDevice = DataSourceMeasuringDeviceMap[0];
		    DataSimulation?.Prepare();
		    _canRun = true;
	    }
	    catch (System.Exception e)
	    {
		    Logger.Error(e, "Error occured while starting the simulation");
		    _canRun = false;
	    }
	    // Base collection starts in both outcomes; with _canRun false, CanRead keeps it from
	    // reading.
	    base.OnReadingCollection();
    }
}
