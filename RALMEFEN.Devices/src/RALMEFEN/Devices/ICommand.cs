/*
 * A device command as untyped command and data objects.
 */
namespace RALMEFEN.Devices;

public interface ICommand
{
    object Command { get; set; }

    object Data { get; set; }
}
