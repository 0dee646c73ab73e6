/*
 * Holds a gauge configuration read elsewhere and collects changes for Save. The indexer reads from
 * Properties but writes into a private change set, so Properties stays as it was read. Save sends
 * the whole set in one Write call as JSON shaped like EditableConfiguration. Config serves both as
 * the JSON shape and as the list of names that may be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RALMEFEN.Devices.XP2i;

/// <summary>
/// Snapshot of an XP2i-family gauge's configuration. Settings set here (by the names of
/// <see cref="Config"/>) are written to the gauge on Save, through <see cref="Write"/>.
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
        // Reads only the snapshot: a value set but not yet saved and read back is not seen here,
        // and an unknown name gives null.
        get => Properties.FirstOrDefault(p => p.Name == name);
        // The name must match a public property of Config, case-sensitively, and Write must be
        // set. A null property is stored as a null value, and setting the same name twice keeps
        // the last value.
        set => _changes[typeof(Config).GetProperty(name) != null && Write != null ? name : throw new NotSupportedException($"{name} is not a setting of this gauge")] = value?.Value;
    }

    /// <summary>Writes settings, given as an EditableConfiguration in JSON, to the gauge; false when one failed.</summary>
    public Func<string, bool> Write { get; set; }

    /// <summary>
    /// Pending settings keyed by Config property name, kept until a Save succeeds.
    /// </summary>
    private readonly Dictionary<string, object> _changes = new Dictionary<string, object>();

    public void Save()
    {
        // With nothing pending, Write is not called at all. Setting RecordingInterval to 60 sends
        // {"Config":{"RecordingInterval":60}}.
        if (_changes.Count > 0 && !Write(JsonSerializer.Serialize(new { Config = _changes })))
            throw new InvalidOperationException("The gauge refused a setting");
        // Reached only after a successful write; a refused write keeps every pending setting, so a
        // later Save sends them all again.
        _changes.Clear();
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
