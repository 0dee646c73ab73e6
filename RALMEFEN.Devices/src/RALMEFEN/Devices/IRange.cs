/*
 * Read-only minimum and maximum bounds of type T.
 */
namespace RALMEFEN.Devices;

public interface IRange<T>
{
    T Minimum { get; }

    T Maximum { get; }
}
