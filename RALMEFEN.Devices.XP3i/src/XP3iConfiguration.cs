using System.Collections.Generic;
using Newtonsoft.Json;
using RALMEFEN.Devices.XP3i.Models;

namespace RALMEFEN.Devices.XP3i;

/// <summary>
///     Child class of device configuration that has extra properties specific to the XP3i
/// </summary>
public class XP3iConfiguration : XP2i.XP2iConfiguration
{
    /// <summary>
    ///     Gets or sets xp3i logs
    /// </summary>
    [JsonIgnore]
    public List<XP3iLog> Logs { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether gets or sets password protection.
    /// </summary>
    public bool? PasswordEnabled { get; set; }

    /// <summary>
    ///     Gets or sets device config
    /// </summary>
    public new Config Config { get; set; }
}
