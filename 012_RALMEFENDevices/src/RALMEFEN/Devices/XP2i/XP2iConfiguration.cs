using System;
using System.Collections.Generic;
using System.Linq;

namespace RALMEFEN.Devices.XP2i;

/// <summary>
/// Snapshot of an XP2i-family gauge's configuration. Settings are written through the device
/// itself, so a property cannot be set here.
/// </summary>
public class XP2iConfiguration : IDeviceConfiguration
{
    public string Model { get; set; }

    public string SerialNumber { get; set; }

    public string FirmwareVersion { get; set; }

    public string Unit { get; set; }

    public IProperty[] Properties { get; set; } = Array.Empty<IProperty>();

    public IProperty this[string name]
    {
        get => Properties.FirstOrDefault(p => p.Name == name);
        set => throw new NotSupportedException($"{name} is written through the device, not its configuration");
    }

    public void Save()
    {
    }

    /// <summary>The gauge's settings as exchanged in JSON with the cloud; null means not set.</summary>
    public class Config
    {
        public string Model { get; set; }
        public string Name { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public string Type { get; set; }
        public string SerialNumber { get; set; }
        public int? AutomaticShutoff { get; set; }
        public int? RecordingInterval { get; set; }
        public DateTime? CalibrationDate { get; set; }
        public DateTime? CalibrationDue { get; set; }
        public int? CalibrationWarningDays { get; set; }
        public int? CalibrationWarningType { get; set; }
        public string MessageStore { get; set; }
        public List<string> RunTags { get; set; }
        public bool? PasswordEnabled { get; set; }
        public bool? KeypadUserSpan { get; set; }
        public bool? AverageEnabled { get; set; }
        public int? ReadingsToAverage { get; set; }
        public bool? EnablePeakDisplay { get; set; }
        public bool? PsvEnabled { get; set; }
        public bool? RateEnabled { get; set; }
        public int? ReadingsToAverageRate { get; set; }
        public PressureUserDefinedUnit CustomUnit { get; set; }
        public List<string> Units { get; set; }
        public List<string> AvailableUnits { get; set; }
        public int? Resolution { get; set; }
        public string LoggingType { get; set; }
        public int? OverpressureCount { get; set; }
        public double? UserSpan { get; set; }
        public double? ZeroLimit { get; set; }
    }

    public class EditableConfiguration
    {
        public Config Config { get; set; }
    }

    public class PressureUserDefinedUnit
    {
        public double? Slope { get; set; }
        public double? Offset { get; set; }
        public int? Resolution { get; set; }
    }
}
