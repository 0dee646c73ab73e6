using TypedUnits;

namespace RALMEFEN.Devices;

/// <summary>
/// A drive that moves the extension axis.
/// </summary>
public interface IExtensionOperation
{
    Amount Speed { get; set; }

    void ReturnToZero();

    void Jog(EJog direction);

    void Jog(EJog direction, Amount speed);
}
