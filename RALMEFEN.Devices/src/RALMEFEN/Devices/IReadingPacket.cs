using System.Collections.Generic;
using TypedUnits;

namespace RALMEFEN.Devices;

/// <summary>
/// Readings of one instant, keyed by data source id.
/// </summary>
public interface IReadingPacket
{
    Dictionary<string, Amount> Readings { get; }

    Amount PrimaryLoad { get; }

    Amount PrimaryExtension { get; }

    Amount PrimaryTorque { get; }

    Amount Time { get; }
}
