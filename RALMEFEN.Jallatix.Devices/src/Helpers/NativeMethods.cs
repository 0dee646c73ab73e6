/*
 * Declares P/Invoke bindings to the Windows multimedia timer functions in Winmm.dll. timeSetEvent
 * returns a timer ID, or zero on failure, which timeKillEvent later cancels. Calls to
 * timeBeginPeriod and timeEndPeriod must be paired with the same period.
 */
using System;
using System.Runtime.InteropServices;

namespace RALMEFEN.Jallatix.Devices.Helpers
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Keep a live reference to any delegate passed to timeSetEvent until the timer is killed.
        /// Otherwise the garbage collector may free it while native code still calls it.
        /// </summary>
        internal delegate void TimerCallback(uint uTimerID, uint uMsg, nuint dwUser, nuint dw1, nuint dw2);

        [DllImport("Winmm.dll", CharSet = CharSet.Auto)]
        internal static extern UInt32 timeSetEvent(UInt32 uDelay, UInt32 uResolution, TimerCallback lpTimeProc, nuint dwUser, UInt32 fuEvent);

        [DllImport("Winmm.dll", CharSet = CharSet.Auto)]
        internal static extern UInt32 timeKillEvent(UInt32 uTimerID);

        [DllImport("Winmm.dll", CharSet = CharSet.Auto)]
        internal static extern UInt32 timeGetTime();

        [DllImport("Winmm.dll", CharSet = CharSet.Auto)]
        internal static extern UInt32 timeBeginPeriod(UInt32 uPeriod);

        [DllImport("Winmm.dll", CharSet = CharSet.Auto)]
        internal static extern UInt32 timeEndPeriod(UInt32 uPeriod);
    }
}
