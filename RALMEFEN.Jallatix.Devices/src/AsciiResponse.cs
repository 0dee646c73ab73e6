/*
 * Device reply carrying an optional acknowledgement flag and a captured exception; only the
 * exception decides HasError.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Devices;
using System;

namespace RALMEFEN.Jallatix.Devices
{
    class AsciiResponse : DeviceResponse
    {        
        /// <summary>
        /// Three states: null until set, then true or false.
        /// </summary>
        public bool? Acknowledged { get; set; } = null;

        public System.Exception Exception { get; set; }
        
        public bool HasError => (Exception != null);

        public AsciiResponse(object response)
            : base(response)
        {
        }

        public AsciiResponse(object response, ICommand command)
            : base(response, command)
        {
        }

        public static AsciiResponse None = new AsciiResponse(null);
        
    }
}
