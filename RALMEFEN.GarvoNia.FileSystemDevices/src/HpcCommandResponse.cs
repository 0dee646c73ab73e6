/*
 * Wraps a device response and, through Parse, takes an error code and a success flag from fixed
 * offsets in the raw reply bytes.
 */
using System.Linq;
using RALMEFEN.Devices;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    class HpcCommandResponse : DeviceResponse
    {
        public HpcCommandResponse(object response) : base(response)
        {

        }

        public HpcCommandResponse(object response, ICommand command) : base(response, command)
        {

        }

        public bool IsSuccess { get; set; }

        public int ErrorCode { get; set; }

        internal void Parse(byte[] response)
        {
            ErrorCode = System.BitConverter.ToInt32(response.Skip(9).Take(sizeof(int)).ToArray(), 0);
            // BitConverter.ToBoolean reads only the byte at offset 5; any non-zero value means
            // success.
            IsSuccess = System.BitConverter.ToBoolean(response.Skip(5).Take(sizeof(int)).ToArray(), 0);
        }
    }
}
