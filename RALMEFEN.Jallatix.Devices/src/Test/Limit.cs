/*
 * Settable minimum and maximum amounts with an enable flag, satisfying both the limit and the
 * range interfaces; nothing checks that minimum stays below maximum.
 */
using RALMEFEN.Jallatix.Devices.Interfaces;
using StandardUnits;
using RALMEFEN.Devices;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    public class Limit  : ILimit<Amount>, IRange<Amount>
    {
        #region IRange<Amount>
        public Amount Minimum { get ;set ;}
        public Amount Maximum { get ; set;}
        #endregion
        public bool IsEnabled { get; set; }


    }
}
