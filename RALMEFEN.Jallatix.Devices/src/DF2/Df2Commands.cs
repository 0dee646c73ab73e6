/*
 * Lists the fixed DF2 command strings, each paired with Get or Set access. The two gauge-name
 * entries are properties that build a new Df2Command on every read. The others are static fields
 * holding a single instance that every caller shares, so assigning a new Data to one of them
 * changes it for all later uses.
 */
using RALMEFEN.Jallatix.Devices.Enums;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    internal static class Df2Commands
    {
        internal static Df2Command GaugeNameReadingCommand
        {
            get
            {
                return new Df2Command("GX", EAccess.Get);
            }
        }
        internal static Df2Command GaugeNameCommand
        {
            get
            {
                return new Df2Command("G", EAccess.Get);
            }
        }
        internal static Df2Command ZeroGaugeCommand = new Df2Command("Z", EAccess.Set);
        internal static Df2Command ResetGaugeCommand = new Df2Command("R", EAccess.Set);
        internal static Df2Command RequestReadingCommand = new Df2Command("X", EAccess.Get);
        internal static Df2Command ChangeUnitCommand = new Df2Command("U", EAccess.Set);
        internal static Df2Command GetUnitCommand = new Df2Command("A", EAccess.Get);
        internal static Df2Command SetDataCollectionCommand = new Df2Command("F", EAccess.Set);
        internal static Df2Command SetPeakModeCommand = new Df2Command("P", EAccess.Set);
        internal static Df2Command GetOperatingStatusCommand = new Df2Command("S", EAccess.Get);
        internal static Df2Command StartContinuousDataCommand = new Df2Command("Y", EAccess.Set);
        internal static Df2Command LockGaugeCommand = new Df2Command("V", EAccess.Set);
        internal static Df2Command UnlockGaugeCommand = new Df2Command("W", EAccess.Set);
        internal static Df2Command GetLoopbackCommand = new Df2Command("*DF2-LOOPBACK?\r\n", EAccess.Get);
        /// <summary>
        /// The {0} placeholder is not filled here, and WriteToDevice writes Data as stored, so this
        /// text has to be formatted into a new command before it is executed.
        /// </summary>
        internal static Df2Command SetLoopbackCommand = new Df2Command("*DF2-LOOPBACK!{0}\r\n", EAccess.Set);
    }
}
