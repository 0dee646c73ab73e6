/*
 * A firmware updater that reports progress through FirmwareUpdating and can switch the device into
 * boot mode.
 */
using System;
using RALMEFEN.Devices.Factory;

namespace RALMEFEN.Devices;

public interface IFirmwareUpdate
{
    event EventHandler<ProgressEventArgs> FirmwareUpdating;

    FirmwareUpdateResult UpdateFirmware(string firmwareFile, bool eraseAll = false);

    void SetBootMode();
}
