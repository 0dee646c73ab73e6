/*
 * An initialization stage that carries a filter option and an integer value. The value is 250
 * unless the two-argument constructor sets it, and ToString renders it as "option - value".
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Test.Creation;

namespace RALMEFEN.Jallatix.Devices.Test
{
    [System.Serializable]
    public class MtmStageInitializeFilter : MtmStageInitialize
    {
        public EFilter Option { get; set; }
        public int Value { get; set; } = 250;

        public MtmStageInitializeFilter()
        {
        }

        public MtmStageInitializeFilter(EFilter option, int value)
        {
            this.Option = option;
            this.Value = value;
        }

        public override string ToString()
        {
            return $"{Option} - {Value}";
        }
    }
}
