using System;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices;

/// <summary>
/// Provides the implementation to build Modbus command
/// </summary>
public class ModbusCommandBuilder<T> : ICommandBuilder, ICommandExecute<ICommand> where T : Enum
{
    #region Initialisation

    /// <summary>
    /// Creates an instance of the command builder with an associated device
    /// </summary>
    /// <param name="device">The device to associate with the command builder</param>
    public ModbusCommandBuilder(IDevice device)
    {
        Device = device;
    }

    #endregion

    /// <summary>
    /// Gets the device that this builder serves.
    /// </summary>
    public IDevice Device { get; }

    /// <summary>
    /// Provides the implementation to build the modbus command
    /// </summary>
    /// <param name="command"></param>
    /// <param name="access"></param>
    /// <param name="data"></param>
    /// <param name="optionalParam"></param>
    /// <returns></returns>
    public ICommand Build(object command, EAccess access, object[] data, object optionalParam)
    {
        // The device must implement IAddressable<int>, and command must be a boxed T, or the cast
        // throws InvalidCastException.
        return new ModbusCommand<T>(((IAddressable<int>)Device).Address, (T)command, access, data, optionalParam);
    }

    public IResponse Execute(ICommand command)
    {
        return Execute(command, false);
    }

    /// <summary>
    /// The flush flag is accepted but not passed on; Execute is called without flushing.
    /// </summary>
    public IResponse Execute(ICommand command, bool flush)
    {
        if(command is ModbusCommand<T> modbusCommand)
        {
            // The device must implement ICommunicationInfo, or this cast throws.
            return modbusCommand.Execute(((ICommunicationInfo)Device).Communication);
        }
        else
            throw new InvalidOperationException("Invalid command");
    }
}
