/*
 * Flashes XP3i firmware through the DfuSe utility once the device is running its bootloader.
 * UnconfiguredXP3i calls Validate before Update. Validate accepts only an existing file together
 * with the XP3i vendor id and boot-mode product id, and it reports a missing file ahead of an id
 * mismatch. Update waits for a DfuSe device to appear, then writes the file and copies the outcome
 * into a FirmwareUpdateResult. Each progress event from the library becomes an OnProgress event.
 */
using Cyrivik.DfuUtility;
using NLog;

namespace RALMEFEN.Devices.XP3i;

internal class UpdateDeviceWithDfu
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly DeviceIdentifiers.PID _pid;

    private readonly DeviceIdentifiers.VID _vid;

    private readonly string _firmwareFile;

    public UpdateDeviceWithDfu(DeviceIdentifiers.VID vid, DeviceIdentifiers.PID pid, string firmwareFile)
    {
        _vid = vid;
        _pid = pid;
        _firmwareFile = firmwareFile;
    }

    public event EventHandler<FirmwareUpdateProgressEventArgs>? OnProgress;

    public (bool Valid, string ErrorMessage) Validate()
    {
        var fileExists = File.Exists(_firmwareFile);

        // Both conditions must hold. For example, an existing file with a different PID fails with
        // the PID message.
        if (fileExists && _vid == XP3i.Vid && _pid == XP3i.BootPid)
        {
            Logger.Trace("Firmware update is valid and ready to update device.");
            return (true, string.Empty);
        }

        var reason = !fileExists
            ? $"The firmware file or package does not exist at {_firmwareFile}"
            : $"UpdateDeviceWithDfu only supports XP3is with PID {XP3i.BootPid}.";

        Logger.Error($"Failed to validate firmware update with error message: {reason}");
        return (false, reason);
    }

    public FirmwareUpdateResult Update()
    {
        // The updater always targets the XP3i boot ids, not the _vid and _pid fields, which only
        // Validate checks.
        var updater = new DfuSeFirmwareUpdate(XP3i.Vid, XP3i.BootPid);

        updater.OnFirmwareUpdateProgress += (sender, args) =>
                                            {
                                                var progress = new FirmwareUpdateProgressEventArgs(args.Percentage, args.Message, args.IsFailed);

                                                OnProgress?.Invoke(sender, progress);
                                            };

        Logger.Info($"Staring firmware update usingh file {_firmwareFile}");
        // The async work runs on the thread pool and Result blocks on it, so Update is
        // synchronous. Any exception thrown inside reaches the caller wrapped in an
        // AggregateException.
        var result = Task.Run
        (
            async () =>
            {
                var upgradeResult = new FirmwareUpdateResult();

                var inDfuMode = await updater.WaitForDfuSeDeviceToBeAvailable();

                if (inDfuMode)
                {
                    var response = await updater.UpdateFirmware(new FileInfo(_firmwareFile));

                    upgradeResult.Success = response.Success;
                    upgradeResult.Error = response.ErrorMessage;

                    return upgradeResult;
                }

                // Reached when no DfuSe device became available, so no write was attempted.
                upgradeResult.Success = false;
                upgradeResult.Error = "Could not find a device in DFU mode";
                return upgradeResult;
            }
        ).Result;

        Logger.Info($"Firmware update {(result.Success ? "succeeded" : $"failed :{result.Error}")}");

        return result;
    }
}
