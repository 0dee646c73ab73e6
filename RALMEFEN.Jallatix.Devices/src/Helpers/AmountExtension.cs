/*
 * Amount helpers: Abs drops the sign but keeps the unit, and TryParse reports a bad string as
 * false instead of throwing.
 */
using System;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Helpers;

public static class AmountExtension
    {
	    public static Amount Abs(this Amount amount) => new(Math.Abs(amount.Value), amount.Unit);

	    public static bool TryParse(string amountString, out Amount amount)
	    {
		    amount = null;
		    try
		    {
			    amount = new Amount(amountString);
		    }
		    catch (System.Exception e)
		    {
		    }

		    return amount != null;
	    }
    }
