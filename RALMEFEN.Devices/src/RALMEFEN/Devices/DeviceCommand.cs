/*
 * Holds an untyped command and its untyped payload as an ICommand.
 */
using RALMEFEN.Devices;

namespace RALMEFEN.Devices
{
    public class DeviceCommand : ICommand
    {
        public object Command { get; set; }
        public object Data { get; set; }
    }
}
