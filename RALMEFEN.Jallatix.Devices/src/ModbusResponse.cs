using System;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices;

/// <summary>
/// A response has an error only through Exception; HasError is true exactly when it is set.
/// </summary>
internal class ModbusResponse : DeviceResponse
{
    internal ByteBlock RawData { get; set; }

    public bool HasMultipleValues { get; set; }

    public System.Exception Exception { get; set; }

    public bool HasError => Exception != null;

    public ModbusResponse(object response) : base(response)
    { }

    public ModbusResponse(object response, ICommand command) : base(response, command)
    { }
}

/// <summary>
/// Modbus response returned from device
/// </summary>
/// <typeparam name="T">Specific type of command, retained for evaluation</typeparam>
/// <seealso cref="DeviceResponse" />
internal class ModbusCommandResponse<T> : ModbusResponse where T : Enum
{
    /// <summary>
    /// Gets the modbus command for which this response was returned.
    /// </summary>
    /// <value>
    /// The modbus command.
    /// </value>
    public T ModbusCommand { get; internal set; }

    /// <summary>
    /// Parameterized constructor
    /// </summary>
    /// <param name="response">Instance of the response</param>
    public ModbusCommandResponse(object response)
        : base(response)
    {
    }

    /// <summary>
    /// Parameterized constructor
    /// </summary>
    /// <param name="response">Instance of the response</param>
    /// <param name="command">Instance of the command of generic type</param>
    public ModbusCommandResponse(object response, T command)
        : base(response, null)
    {
        ModbusCommand = command;
    }

    /// <summary>
    /// Parameterized constructor
    /// </summary>
    /// <param name="response">Instance of the response</param>
    /// <param name="command">Instance of the command of generic type</param>
    public ModbusCommandResponse(object response, ICommand command)
        : base(response, command)
    {
        // The enum is recovered by parsing the command's text form, so that text must name a
        // member of T or be a number Enum.Parse accepts.
        if (command != null)
            ModbusCommand = (T)Enum.Parse(typeof(T), command.Command.ToString());
    }
}
