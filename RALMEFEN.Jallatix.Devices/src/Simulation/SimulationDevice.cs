/*
 * Measuring device that talks to no hardware: reads return AsciiResponse.None, writes and raw
 * reads throw NotSupportedException, and Connect and Disconnect do nothing. The constructor sets
 * the base unit from the requested quantity, then builds a SimulatedConfiguration and a
 * SimulatedMeasurement over a SimulationAsciiReader. SetParameters forwards simulation data to
 * that reader's AsciiDataSimulation.
 */
using System;
using System.Collections.Generic;
using RALMEFEN.Devices;
using StandardUnits;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Test.Common;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Simulation;

public class SimulationDevice : ExtendedMeasuringDeviceBase
{
	readonly IDeviceConfiguration _deviceConfiguration;
	public override IResponse Read(ICommand command) => AsciiResponse.None;

	public override IResponse ReadLine(ICommand command) => AsciiResponse.None;

	public override IDeviceConfiguration ReadConfiguration() => _deviceConfiguration;

	public override void Write(ICommand command) => throw new NotSupportedException();

	public override void WriteLine(ICommand command) => throw new NotSupportedException();

	public override string Type { get; }
	public override string Read()=> throw new NotSupportedException();


	protected override bool GetVidPid(out string vid, out string pid)
	{
		throw new NotSupportedException();
	}

	public override void Connect()
	{
	}

	public override void Disconnect()
	{
	}
	
	public void SetParameters(object data, IReadOnlyDictionary<string, Unit> dataSourceUnitPair)
	{
		((SimulatedMeasurement)Measurement).DataSimulation.SetParameters(data, dataSourceUnitPair);
	}

	public SimulationDevice(EQuantity primarySource) : base(null)
	{
		DataSourceType = EDataSource.Internal;
		DataSourceDescriptorId = Convert.ToInt32(GaugeType.DF3).ToString();
		Type = "DF3";
		// BaseUnit must be set before the configuration is built, because SimulatedConfiguration
		// reads its unit type to pick the model and units.
		GaugeBaseUnit = BaseUnit = BaseUnits.GetBaseUnit(primarySource);
		// The configuration constructor throws NotSupportedException unless the base unit maps to
		// force, length or torque.
		_deviceConfiguration = new SimulatedConfiguration(this);
		var gaugeReader = new SimulationAsciiReader(this);
		Measurement = new SimulatedMeasurement(this, null, gaugeReader);
		IsSimulatedDevice = true;
		// The name is the model text followed by the literal suffix {Simulation}, e.g.
		// DFS3-075{Simulation} when the configuration picked DFS3-075.
		Name = ((IDeviceDescription)_deviceConfiguration).Model + "{Simulation}";
	}

}
