/*
 * Device housekeeping contract covering reboot, sleep, bootloader entry, clock setting, overload
 * history and clearing, test slot selection and reset, recovery, and file read, write and memory
 * format. Write and FormatMemory report success as a bool.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using System;
using System.Collections.Generic;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Operations interface.
    /// </summary>
    public interface IOperations
    {
        bool SyncSystemTimeOnConnect { get; set; }

        IDeviceAccess DeviceAccess { get; }

        void Reboot();

        void Sleep();

        void SetBootloaderMode();

        void SetTime(DateTime time);

        /// <summary>
        /// Keyed by DateTime, so two overloads with the same timestamp cannot both be held.
        /// </summary>
        Dictionary<DateTime, Amount> GetOverloads();

        void ClearOverload();

        int ActiveTestSlot();

        void SetActiveTestSlot(int slotNo);

        void ResetTestConfiguration(int testNumber);

        void Recover(ERecover recoverOption);

        string Read(string file);

        bool Write(string file, string data);

        bool Write(string file, byte[] data);

        bool FormatMemory();
    }
}
