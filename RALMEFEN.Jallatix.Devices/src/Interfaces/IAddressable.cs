/*
 * Exposes an address of any chosen type through one read-only property.
 */
namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    public interface IAddressable<T>
    {
        T Address { get; }
    }
}
