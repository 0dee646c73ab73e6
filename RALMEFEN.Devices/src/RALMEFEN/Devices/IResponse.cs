/*
 * A device's reply data together with the command it answers.
 */
namespace RALMEFEN.Devices;

public interface IResponse
{
    object Data { get; }

    ICommand Command { get; }
}
