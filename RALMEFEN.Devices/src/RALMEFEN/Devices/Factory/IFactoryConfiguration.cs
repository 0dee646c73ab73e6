/*
 * Exposes one IFactoryTest through its Test property.
 */
namespace RALMEFEN.Devices.Factory;

public interface IFactoryConfiguration
{
    IFactoryTest Test { get; }
}
