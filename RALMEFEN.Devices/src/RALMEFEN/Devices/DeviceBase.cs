/*
 * Base for devices reached through one ICommunication. Connect and Disconnect open and close that
 * channel only when its state needs it, and Connected reflects the channel's IsOpen. Subclasses
 * supply the command reads and writes, the type and the configuration.
 */
using System;
using NLog;
using RALMEFEN.Communication;

namespace RALMEFEN.Devices;

/// <summary>
/// A device reached through one communication channel; connecting opens the channel.
/// </summary>
public abstract class DeviceBase : IDevice, IDisposable
{
    /// <summary>
    /// A single static logger named after DeviceBase, shared by every subclass.
    /// </summary>
    protected static Logger Logger = LogManager.GetCurrentClassLogger();

    protected ICommunication _communication;

    protected DeviceBase(ICommunication communication)
    {
        _communication = communication;
    }

    public bool Connected => _communication != null && _communication.IsOpen;

    public string Name { get; protected set; }

    public abstract string Type { get; }

    public IAttachedDataSource[] AttachedDataSources { get; protected set; }

    public virtual void Connect()
    {
        // Connect needs a channel, while Disconnect and Connected also accept a null one.
        if (!_communication.IsOpen)
        {
            Logger.Debug($"Connecting {Name}");
            _communication.Open();
        }
    }

    public virtual void Disconnect()
    {
        if (_communication != null && _communication.IsOpen)
        {
            Logger.Debug($"Disconnecting {Name}");
            _communication.Close();
        }
    }

    public abstract IResponse Read(ICommand command);

    public abstract IResponse ReadLine(ICommand command);

    public abstract void Write(ICommand command);

    public abstract void WriteLine(ICommand command);

    public abstract string Read();

    public abstract IDeviceConfiguration ReadConfiguration();

    /// <summary>
    /// Dispose only closes the channel; the channel object itself is not disposed here.
    /// </summary>
    public virtual void Dispose()
    {
        Disconnect();
    }
}
