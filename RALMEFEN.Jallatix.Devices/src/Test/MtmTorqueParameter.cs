/*
 * A parameter limited to torque. The string and amount constructors throw
 * InvalidParameterException when a quantity-typed value is not in a torque dimension, and values
 * go to the protocol converted to newton-millimetres.
 */
using System;
using StandardUnits;
using RALMEFEN.Test.Creation;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    [Serializable]
    public class MtmTorqueParameter : MtmParameter
    {
        private void ValidQuantityOrThrow()
        {
            // Only quantity-typed values are checked, so values of any other type pass without a
            // dimension check.
            if ((this.Type == EType.Quantity) && (IsDimensionOf(TorqueUnits.NewtonMillimeter) == false))
            {
                throw new InvalidParameterException("MtmTorqueParameter - " + Value?.ToString() + " is not torque units!");
            }
        }

        protected override Amount ScaleToProtocol(Amount value)
        {
            return value.ConvertedTo(TorqueUnits.NewtonMillimeter);
        }


        /// <summary>
        /// The internal parameterless constructor skips the torque check.
        /// </summary>
        internal MtmTorqueParameter() : base()
        {

        }
       
        public MtmTorqueParameter(string value, bool isVariable = false) : base(value, isVariable)
        {
            ValidQuantityOrThrow();
        }

        public MtmTorqueParameter(Amount quantity) : base(quantity)
        {
            ValidQuantityOrThrow();
        }
    }
}
