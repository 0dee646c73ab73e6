/*
 * Drives an XP3i that has no configuration, over an ICommunication link that it owns and disposes.
 * Every read writes the command text as one line and then reads one line back; a null reply
 * becomes an empty response. The configuration comes from sending "?VEX" and keeping the reply as
 * the firmware version. A firmware update runs in order: it checks the file and USB identifiers,
 * sends "!BOOT" and closes the link, and then hands over to the DFU updater. The updater's
 * progress is raised again from this device.
 */
using System;
using RALMEFEN.Communication;
using RALMEFEN.Devices.Factory;

namespace RALMEFEN.Devices.XP3i;

public class UnconfiguredXP3i : IDevice, IDisposable, IFirmwareUpdate
{
    public UnconfiguredXP3i(ICommunication communication)
    {
        _communication = communication;
        AttachedDataSources = Array.Empty<IAttachedDataSource>();
        Name = string.Empty;
        Type = "Unconfigured XP3i";
    }

    public void Dispose()
    {
        _communication.Dispose();
    }

    public event EventHandler<ProgressEventArgs>? FirmwareUpdating;

    public IAttachedDataSource[] AttachedDataSources { get; }
    public bool Connected { get; private set; }

    public string Name { get; }

    public string Type { get; }

    public void Connect()
    {
        if (!_communication.IsOpen)
        {
            _communication.Open();
        }

        // Connected is set even when the link was already open, so a second call only sets the
        // flag again.
        Connected = true;
    }

    public void Disconnect()
    {
        if (_communication.IsOpen)
        {
            _communication.Close();
        }

        Connected = false;
    }

    public IResponse Read(ICommand command)
    {
        return ReadLine(command);
    }

    public IDeviceConfiguration ReadConfiguration()
    {
        // The reply line becomes the firmware version of the returned configuration and is stored
        // without parsing.
        var raw = ReadLine(new DeviceCommand { Command = "?VEX" });

        return new UnconfiguredXP3iConfiguration(raw.ToString()!);
    }

    public IResponse ReadLine(ICommand command)
    {
        WriteLine(command);

        var response = _communication.ReadLine() ?? string.Empty;
        return new DeviceResponse(response);
    }

    public void SetBootMode()
    {
        WriteLine(new DeviceCommand { Command = "!BOOT" });
        Disconnect();
    }

    public void Write(ICommand command)
    {
        WriteLine(command);
    }

    public void WriteLine(ICommand command)
    {
        _communication.WriteLine(command.Command.ToString()!);
    }

    public FirmwareUpdateResult UpdateFirmware(string firmwareFile, bool eraseAll = false)
    {
        var xp3i = new UpdateDeviceWithDfu(XP3i.Vid, XP3i.BootPid, firmwareFile);
        // Progress is raised again with this device as sender. The success flag is the inverse of
        // IsFailed, and the maximum is fixed at 100.
        xp3i.OnProgress += (_, args) => FirmwareUpdating?.Invoke(this, new ProgressEventArgs(args.Percentage, args.Message, !args.IsFailed, 100f));

        var validate = xp3i.Validate();

        if (!validate.Valid)
        {
            return new FirmwareUpdateResult { Error = validate.ErrorMessage, Success = false };
        }

        // Boot mode is entered only after validation passes. A missing file or an id mismatch
        // returns an error and leaves the link open.
        SetBootMode();

        return xp3i.Update();
    }

    private readonly ICommunication _communication;
}
