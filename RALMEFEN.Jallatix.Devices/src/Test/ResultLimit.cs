/*
 * Extends Limit with a limiting method and the Amount the limit applies to.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    public class ResultLimit : Limit
    {
        public ELimitingMethod Limiting { get; set; }

        public Amount Value { get; set; }
    }
}
