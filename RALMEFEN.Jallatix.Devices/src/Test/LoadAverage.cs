/*
 * Serializable, cloneable load-averaging settings made of an enable flag, a preload amount and a
 * timeout amount. Clone copies each amount through its own Clone, so a null amount stays null in
 * the copy.
 */
using System;
using RALMEFEN.Jallatix.Devices.Enums;
using StandardUnits;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    [Serializable]
    public class LoadAverage : ICloneable
    {
        public bool IsEnabled { get; set; }

        public Amount Preload { get; set; }

        public Amount Timeout { get; set; }

        public override string ToString()
        {
            return $"Preload = {Preload}, Timeout={Timeout}";
        }

        public object Clone()
        {
            return new LoadAverage()
                {IsEnabled = this.IsEnabled,Preload = Preload?.Clone() as Amount, Timeout = Timeout?.Clone() as Amount};
        }
    }
}
