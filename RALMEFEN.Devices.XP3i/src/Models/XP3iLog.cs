using System;
using System.Collections.Generic;

namespace RALMEFEN.Devices.XP3i.Models;

/// <summary>
/// Metadata for one recorded log, where ErrorMessage is filled when the log cannot be read.
/// </summary>
public class XP3iLog
{
    /// <summary>
    ///     Gets or sets file name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Gets or sets log file path
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    ///     Gets or sets log type
    /// </summary>
    public string LogType { get; set; }

    /// <summary>
    ///     Gets or sets channels
    /// </summary>
    public List<Sensor> Sensors { get; set; } = null;

    /// <summary>
    ///     Gets or sets start time
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    ///     Gets or sets end time
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    ///     Gets or sets error message
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    ///     Gets or sets run tags
    /// </summary>
    public string RunTags { get; set; }

    /// <summary>
    ///     Gets or sets size
    /// </summary>
    public int Size { get; set; }

    /// <summary>
    ///     Gets or sets number of samples
    /// </summary>
    public int NumberOfSamples { get; set; }

    /// <summary>
    ///     Gets or sets recording interval
    /// </summary>
    public int RecordingInterval { get; set; }

    /// <summary>
    /// Gets or sets hash information
    /// </summary>
    public List<HashInfo> HashInfo { get; set; }
}

/// <summary>
/// One recorded channel of a log, given by its name and unit.
/// </summary>
public class Sensor
{
    /// <summary>
    ///     Gets or sets sensor name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Gets or sets sensor unit
    /// </summary>
    public string Unit { get; set; }
}
