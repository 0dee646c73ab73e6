/*
 * Read-only view of a named device setting and its flags.
 */
namespace RALMEFEN.Devices;

public interface IProperty
{
    string Name { get; }

    object Value { get; }

    bool CanConfigure { get; }

    bool IsConstant { get; }
}
