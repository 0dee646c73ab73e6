/*
 * A ComPortConnection that adds an IsUSB flag, which only this assembly can set. Both constructors
 * just pass their arguments to the base.
 */
using RALMEFEN.Communication;

namespace RALMEFEN.Jallatix.Devices.Df2
{
    public class Df2ComConnection : ComPortConnection
    {
        public bool IsUSB
        {
            get;
            internal set;
        }
        public Df2ComConnection(string portName) : base(portName)
        {

        }

        public Df2ComConnection(string portName, int baudRate) : base(portName, baudRate)
        {

        }
    }
}
