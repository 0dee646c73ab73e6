using System;

namespace RALMEFEN.Jallatix.Devices.Exception
{
    /// <summary>
    /// This class is to be inherited by any other exception that
    /// may be thrown during cummunication with the device.
    /// </summary>
    public class CommunicationException : System.Exception
    {
        public CommunicationException()
        {

        }

        public CommunicationException(string message) : base(message)
        {

        }

        public CommunicationException(string message, System.Exception innerException) : base(message, innerException)
        {

        }
    }
}
