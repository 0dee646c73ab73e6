using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Communication;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices;

/// <summary>
/// Provides the implementation to build the Modbus commands to be dispatched to the device
/// </summary>
public class ModbusCommand<T> : DeviceCommand, ICommandExecute<ICommunication> where T : Enum
{
    #region Properties

    /// <summary>
    /// Provides the flag to control events
    /// </summary>
    public bool ScanForEvents
    {
        get => _scanForEvents;
        set => _scanForEvents = value;
    }

    /// <summary>
    /// Provides the flag to control acknowledgement
    /// </summary>
    public bool HandleAcknowledgement { get; set; } = true;

    /// <summary>
    /// Provides the number of retries incase any fault in the last attempt
    /// </summary>
    public int RetryCount { get; set; } = 3;

    #endregion Properties

    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    private int _address;
    private EAccess _accessType;
    private CommandAttribute _commandAttribute;
    private volatile bool _scanForEvents;

    #region Initialisation

    /// <summary>
    /// Provides the default constructor, to preserve the inherited values
    /// </summary>
    private ModbusCommand()
    {
    }

    /// <summary>
    /// Parameterized constructor to accept the command 
    /// </summary>
    internal ModbusCommand(int deviceAddress, T df3CommandType, CommandAttribute commandAttribute)
    {
        _address = deviceAddress;
        Command = df3CommandType;
        _commandAttribute = commandAttribute;
    }

    /// <summary>
    /// Parameterized constructor to build definite command
    /// </summary>
    internal ModbusCommand(int deviceAddress, T df3CommandType, EAccess accessMode, object[] data = null, object optionalParameter = null)
    {
        Build(deviceAddress, df3CommandType, accessMode, data, optionalParameter);
    }

    #endregion Initialisation

    #region APIs

    /// <summary>
    /// Execute the Modbus command
    /// </summary>
    /// <param name="communication">The communication channel</param>
    /// <param name="address">The device address</param>
    /// <param name="df3CommandType">The Modbus command</param>
    /// <param name="accessMode">The access type - Get</param>
    /// <param name="data">The data to be written</param>
    /// <param name="optionalParameter">The optional parameter to be passed</param>
    /// <returns>IResponse with the status</returns>
    public static IResponse Execute(ICommunication communication, int address, T df3CommandType, EAccess accessMode, object[] data = null, object optionalParameter = null)
    {
        var modbusCommand = new ModbusCommand<T>(address, df3CommandType, accessMode, data, optionalParameter);
        return modbusCommand.Execute(communication);
    }

    /// <summary>
    /// Provides the implementation to execute the command with the communication object
    /// </summary>
    /// <param name="communication">The object having the ICommunication reference</param>
    /// <returns>Object of IResponse type</returns>
    public IResponse Execute(ICommunication communication)
    {
        return Execute(communication, false);
    }

    /// <summary>
    /// Provides the implementation to execute the command with the communication object
    /// </summary>
    /// <param name="communication">The object having the ICommunication reference</param>
    /// <param name="flush">Flag to control the flow</param>
    /// <returns>Object of IResponse type</returns>
    public IResponse Execute(ICommunication communication, bool flush)
    {
        // The post-write pause starts at 25 ms and grows to 100 ms on the TCM COM link, so replies
        // have time to arrive before reading begins.
        var delayInMilliSec = 25;
        // Locking on the channel keeps a whole write-then-read exchange from interleaving with
        // another command on the same link.
        lock (communication)
        {
            if (flush)
                communication.Flush();

            var payload = new ByteBlock();
            var data = Data as ByteBlock;
            // Frame layout is address, command, payload length, payload, checksum; each header
            // field must fit in one byte or Convert.ToByte throws OverflowException.
            payload.Append(Convert.ToByte(_address));
            payload.Append(Convert.ToByte(Command));
            // Data is set to a ByteBlock only by Build; a command made through the attribute-only
            // constructor has null Data here.
            payload.Append(Convert.ToByte(data.Length));
            payload.Append(data);
            // The checksum covers every byte appended so far (address through payload), so it must
            // be appended after the payload and before any line terminator.
            payload.Append(Checksum.Calculate(payload.ToArray(), 0));

            if (communication is TCMComCommunication)
            {
                // The newline goes after the checksum, so it is not covered by it.
                payload.Append(System.Text.Encoding.UTF8.GetBytes(communication.NewLine));
                delayInMilliSec += 75;
            }

            Logger.Trace("COM Write - " + payload);
            communication.Write(payload.ToByteArray());
            Thread.Sleep(delayInMilliSec);

            IResponse response;
            // Without acknowledgement handling nothing is read back, and the response carries no
            // data.
            if (!HandleAcknowledgement)
            {
                response = new ModbusCommandResponse<T>(null, this);
            }
            else
                response = ReadAndParse(communication);

            // Event scanning starts only after the command's own reply has been read, so the
            // background reader does not take bytes meant for that reply.
            if (_scanForEvents)
            {
                // The wait gives up after 120 seconds; the continuation also runs when scanning
                // ends normally, but only raises an event if the flag is still set.
                Task.Factory.StartNew(() => ReadAndParseEvents(communication)).WaitAsync(TimeSpan.FromSeconds(120)).ContinueWith(p =>
                {
                    // The flag is still set only when the scan ends without ScanForEvents being
                    // cleared, for example on timeout. Clearing it first keeps the FirmwareUpdate
                    // event at 0x10 from being raised twice.
                    if (ScanForEvents)
                    {
                        ScanForEvents = false;
                        OnEventReceived(new(Enums.ETestEvent.FirmwareUpdate, 0x10));
                    }
                });
            }
            return response;
        }
    }

    #endregion APIs

    #region Utilities - Execution

    /// <summary>
    /// Provides the local implementation to execute the command with the communication object
    /// </summary>
    /// <param name="communication">The object having the ICommunication reference</param>
    /// <returns>Object of IResponse type</returns>
    internal static IResponse Read(ICommunication communication, ModbusCommand<T> modbusCommand)
    {
        return modbusCommand.ReadAndParse(communication);
    }

    /// <summary>
    /// Provides the implementation to read and parse
    /// </summary>
    /// <param name="communication">The object having the ICommunication reference</param>
    /// <returns>Object of IResponse type</returns>
    private IResponse ReadAndParse(ICommunication communication)
    {
        //1. read 1 byte - 0x05
        //2. read 1 byte - command
        //3. read 1 byte - response length
        //4. read datalength + 1 checksum bytes - payload
        var acknowledgement = RetryRead(communication, 3);
        // The third header byte gives the payload length; a value of 5 makes the next read take 6
        // bytes (payload plus checksum).
        var dataLength = Convert.ToInt32(acknowledgement[2]);
        // The trailing checksum byte is read but not verified.
        var responsePayload = RetryRead(communication, dataLength + 1);
        var readBlock = new ByteBlock(acknowledgement);
        readBlock.Append(responsePayload);
        Logger.Trace($"COM Read - {readBlock}");
        // RetryRead throws rather than return null, so this branch only covers a null coming back
        // from a successful read.
        if (responsePayload == null)
        {
            return new ModbusCommandResponse<T>(null, this) { Exception = new System.Exception("No response for the command") };
        }
        var rawData = new ByteBlock(responsePayload);
        return ParseData(rawData, dataLength, _commandAttribute != null ? _accessType : EAccess.Set, _commandAttribute?.TypeCodes, _commandAttribute?.Length ?? default);
    }

    /// <summary>
    /// Provides the implementation to read the events asynchronously
    /// </summary>
    /// <param name="communication">Communication channel</param>
    private void ReadAndParseEvents(ICommunication communication)
    {
        //1. read 1 byte - 0x05
        //2. read 1 byte - command
        //3. read 1 byte - response length
        //4. read datalength + 1 checksum bytes - payload
        do
        {
            lock (communication)
            try
            {
                // A one-byte read that throws is caught below and the loop polls again while
                // ScanForEvents stays true.
                var acknowledgement = RetryRead(communication, 1);
                if (acknowledgement != null && acknowledgement.Length > 0)
                {
                    var readCommand = RetryRead(communication, 2);
                    // The command byte is parsed through its decimal text, so it must name a
                    // defined member of T or be accepted by Enum.Parse as a number.
                    var com = (T)Enum.Parse(typeof(T), readCommand[0].ToString());
                    var dataLength = Convert.ToInt32(readCommand[1]);
                    var responsePayload = RetryRead(communication, dataLength + 1);
                    var readBlock = new ByteBlock(acknowledgement);
                    readBlock.Append(readCommand);
                    readBlock.Append(responsePayload);
                    Logger.Trace($"COM Read - {readBlock}");
                    // Only frames whose command is EVENTS raise EventReceived; other frames are
                    // logged and dropped.
                    if (com.Equals(Enums.EDf3Command.EVENTS))
                    {
                        var attribute = AttributeHelper.GetAttributeOfType<T, GetCommandAttribute>(com);
                        if (responsePayload != null)
                        {
                            var response = ParseData(new ByteBlock(responsePayload), dataLength, EAccess.Get, attribute.TypeCodes, attribute.Length);
                            var values = (object[])response.Data;
                            // Event payloads must parse to at least two values: the event code,
                            // then its argument.
                            OnEventReceived(new((Enums.ETestEvent)Convert.ToInt32(values[0]), values[1]));
                        }
                        else
                        {
                            ModbusCommand<T>.Logger.Debug($"Expected datablock isn't received for {com}");
                        }
                    }
                    else
                    {
                        ModbusCommand<T>.Logger.Debug($"Not an event, instead {com}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                ModbusCommand<T>.Logger.Debug(ex, "Error occured while parsing the events");
            }
        }
        while (ScanForEvents);
    }

    /// <summary>
    /// Provides the implementation to read and parse
    /// </summary>
    /// <param name="communication">The object having the ICommunication reference</param>
    /// <returns>Object of IResponse type</returns>
    internal static IResponse Read(ICommunication communication)
    {
        var readBuffer = communication.ReadBuffer();
        return Parse(readBuffer);
    }

    /// <summary>
    /// Parses the read buffer into appropriate response
    /// </summary>
    /// <param name="readBuffer">Response string read from device</param>
    /// <returns>Parsed response object from the readBuffer string</returns>
    internal static IResponse Parse(byte[] readBuffer)
    {
        if (readBuffer != null && readBuffer.Any())
        {
            //Since the readings are thread independent, we need to determine the source, hence the command used to read will be used to build this command.
            var com = default(T);
            try
            {
                var address = Convert.ToInt32(readBuffer[0]);
                // A boxed int is unboxed straight to T, so T's underlying type must be int or the
                // cast throws and falls to the catch.
                com = (T)(object)Convert.ToInt32(readBuffer[1]);
                var attribute = AttributeHelper.GetAttributeOfType<T, GetCommandAttribute>(com);
                var modbusCommand = new ModbusCommand<T>(address, com, attribute);
                // When no Get attribute exists the packet is treated as Set and parses to no
                // values.
                return modbusCommand.ParseResponse(attribute != null ? EAccess.Get : EAccess.Set, new(readBuffer), attribute?.TypeCodes, attribute?.Length ?? default);
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, $"Error occured while parsing the readings packet for {com}.");
            }
        }
        // Empty input and parse failures both end here with "No data found".
        return new ModbusCommandResponse<T>(null, (ICommand)null) { Exception = new System.Exception("No data found") };
    }

    /// <summary>
    /// Parse the response into an object
    /// </summary>
    /// <param name="accessType">Access right for the command</param>
    /// <param name="responsePayload">String of responses from the device</param>
    /// <param name="typeCodes">The type codes used to identify the value type</param>
    /// <param name="commandResponseLength">The length of the expected command response</param>
    /// <returns>Parsed response</returns>
    /// <exception cref="ArgumentOutOfRangeException">If the command does not exist</exception>
    private IResponse ParseResponse(EAccess accessType, ByteBlock responsePayload, System.TypeCode[] typeCodes, int commandResponseLength)
    {
        // This expects the full frame (address, command, length, data), not just the payload.
        var command = (Enums.EDf3Command)Convert.ToInt32(responsePayload[1]);
        Logger.Trace($"Data read for command {command} is - {responsePayload.ToString()}");
        var actualDataLength = Convert.ToInt32(responsePayload[2]);

        // The data starts after the three header bytes; the checksum is left out.
        var dataBytes = responsePayload.GetSubData(3, actualDataLength);
        return ParseData(dataBytes, actualDataLength, accessType, typeCodes, commandResponseLength);
    }

    private IResponse ParseData(ByteBlock dataBlock, int dataLength, EAccess accessType, System.TypeCode[] typeCodes, int commandResponseLength)
    {
        // Error checking runs before type parsing, so an error frame throws CommandException
        // instead of being decoded.
        ThrowIfError(dataBlock, dataLength);

        if (accessType == EAccess.Get)
        {
            var tempData = new List<object>();
            var runningIndex = 0;
            foreach (var typeCode in typeCodes)
            {
                var typeSize = ModbusCommand<T>.GetTypeCodeSize(typeCode);
                // Values that do not fit in the remaining data are dropped, and the loop stops at
                // the first one that does not fit.
                if (runningIndex + typeSize > dataLength)
                {
                    break;
                }

                object tempValue = null;
                switch (typeCode)
                {
                    case System.TypeCode.SByte:
                    case System.TypeCode.Byte:
                        // A byte-array value takes all remaining bytes from runningIndex, not
                        // just one.
                        tempValue = commandResponseLength > 1 ? dataBlock.GetSubData(runningIndex, dataLength - runningIndex).ToArray() : dataBlock[runningIndex];
                        break;

                    case System.TypeCode.Int16:
                        tempValue = ByteBlock.ToShort(dataBlock.GetSubData(runningIndex, typeSize).ToArray());
                        break;

                    case System.TypeCode.Int32:
                        tempValue = ByteBlock.ToInt(dataBlock.GetSubData(runningIndex, typeSize).ToArray());
                        break;

                    case System.TypeCode.Single:
                        tempValue = ByteBlock.ToFloat(dataBlock.GetSubData(runningIndex, typeSize).ToArray());
                        break;

                    case System.TypeCode.UInt16:
                        tempValue = ByteBlock.ToUShort(dataBlock.GetSubData(runningIndex, typeSize).ToArray());
                        break;

                    case System.TypeCode.UInt32:
                        tempValue = ByteBlock.ToUInt(dataBlock.GetSubData(runningIndex, typeSize).ToArray());
                        break;

                    case System.TypeCode.String:
                        // A string uses all the remaining bytes, so it must be the last type code.
                        var subData = dataBlock.GetSubData(runningIndex, dataLength - runningIndex);
                        tempValue = subData.ToAsciiString(typeCode);
                        break;

                    default:
                        throw new System.ArgumentOutOfRangeException();
                }

                runningIndex = runningIndex + typeSize;
                tempData.Add(tempValue);
            }
            // One value is returned bare, two or more as an object array, and none as null.
            var dataFound = tempData.Count > 1;
            return new ModbusCommandResponse<T>(dataFound ? tempData.ToArray() : tempData.FirstOrDefault(), this) { HasMultipleValues = dataFound, RawData = dataBlock };
        }
        return new ModbusCommandResponse<T>(default, this) { RawData = dataBlock };
    }

    /// <summary>
    /// Throws CommandException if device response has error
    /// </summary>
    /// <param name="response">Device response</param>
    private static void ThrowIfError(ByteBlock response, int dataLength)
    {
        // A frame of two bytes or fewer starting with 0xF3 is a device error, and its second byte
        // is the error code.
        if (dataLength <= 2 && response[0] == 0xF3)
        {
            throw new Exception.CommandException((ECommandException)response.GetAt(1));
        }
    }

    #endregion Utilities - Execution

    #region Utilities - Build Command

    /// <summary>
    /// Get the type code size
    /// </summary>
    /// <param name="typeCode"></param>
    /// <returns></returns>
    public static byte GetTypeCodeSize(System.TypeCode typeCode)
    {
        byte typeSize = 0;
        switch (typeCode)
        {
            // These sizes set both how far parsing steps and the lower bound for each value's fit
            // check. String counts as 1, because strings are read to the end of the data.
            case System.TypeCode.Object:
                typeSize = 4;
                break;
            case System.TypeCode.DBNull:
                typeSize = 4;
                break;
            case System.TypeCode.Boolean:
                typeSize = 1;
                break;
            case System.TypeCode.Char:
                typeSize = 2;
                break;
            case System.TypeCode.SByte:
                typeSize = 1;
                break;
            case System.TypeCode.Byte:
                typeSize = 1;
                break;
            case System.TypeCode.Int16:
                typeSize = 2;
                break;
            case System.TypeCode.UInt16:
                typeSize = 2;
                break;
            case System.TypeCode.Int32:
                typeSize = 4;
                break;
            case System.TypeCode.UInt32:
                typeSize = 4;
                break;
            case System.TypeCode.Int64:
                typeSize = 8;
                break;
            case System.TypeCode.UInt64:
                typeSize = 8;
                break;
            case System.TypeCode.Single:
                typeSize = 4;
                break;
            case System.TypeCode.Double:
                typeSize = 8;
                break;
            case System.TypeCode.Decimal:
                typeSize = 16;
                break;
            case System.TypeCode.DateTime:
                typeSize = 8;
                break;
            case System.TypeCode.String:
                typeSize = 1;
                break;
        }
        return typeSize;
    }

    /// <summary>
    /// Appends the data to build the command payload
    /// </summary>
    /// <param name="payload">The complete payload to be built</param>
    /// <param name="data">The data to be appended in the command</param>
    /// <param name="length">The length of the value</param>
    /// <param name="typeCodes">The type codes to identify the value types</param>
    private void AppendPayload(ByteBlock payload, object[] data, int length = 1, params System.TypeCode[] typeCodes)
    {
        for (int i = 0; i < typeCodes.Length; i++)
        {
            switch (typeCodes[i])
            {
                case System.TypeCode.Byte:
                    if (length > 1)
                        payload.Append((byte[])data[i]);
                    else
                        payload.Append(Convert.ToByte(data[i]));
                    break;

                case System.TypeCode.Int16:
                    payload.Append(Convert.ToInt16(data[i]));
                    break;

                case System.TypeCode.Int32:
                    payload.Append(Convert.ToInt32(data[i]));
                    break;

                case System.TypeCode.SByte:
                    // The SByte case checks length > 0, not > 1; with the sizes from
                    // GetTypeCodeSize it always takes the ASCII branch.
                    if (length > 0)
                        payload.AppendAsciiString(data[i].ToString());
                    else
                        payload.Append((short)Convert.ToSByte(data[i]));
                    break;
                case System.TypeCode.Single:
                    payload.Append(Convert.ToSingle(data[i]));
                    break;

                case System.TypeCode.UInt16:
                    payload.Append(Convert.ToUInt16(data[i]));
                    break;

                case System.TypeCode.UInt32:
                    payload.Append(Convert.ToUInt32(data[i]));
                    break;

                case System.TypeCode.String:
                    // Trailing and leading NUL characters are stripped before encoding; a null
                    // value is passed on as null.
                    payload.AppendAsciiString(data[i]?.ToString()?.Trim('\0'));
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Builds the Modbus command
    /// </summary>
    /// <param name="deviceAddress">Address of the device</param>
    /// <param name="df3CommandType">Modbus command</param>
    /// <param name="accessMode">Access mode - Get, Set or Clear</param>
    /// <param name="data">Data to be used to build the command if access mode is Set or Clear</param>
    /// <param name="optionalParameter">Optional parameter</param>
    /// <exception cref="ArgumentOutOfRangeException">No matching access mode</exception>
    private void Build(int deviceAddress, T df3CommandType, EAccess accessMode, object[] data, object optionalParameter)
    {
        _address = deviceAddress;
        _accessType = accessMode;
        // The command is stored as a byte, so T's values must fit in 0..255.
        Command = Convert.ToByte(df3CommandType);

        switch (accessMode)
        {
            case EAccess.Get:
                _commandAttribute = AttributeHelper.GetAttributeOfType<T, GetCommandAttribute>(df3CommandType);
                break;

            case EAccess.Set:
                _commandAttribute = AttributeHelper.GetAttributeOfType<T, SetCommandAttribute>(df3CommandType);
                break;

            case EAccess.Clear:
                _commandAttribute = AttributeHelper.GetAttributeOfType<T, ClearCommandAttribute>(df3CommandType);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(accessMode), accessMode, null);
        }

        var payload = new ByteBlock();
        if (_commandAttribute != null)
        {
            // The Invert flag decides the order: optional parameter then sub-command, or
            // sub-command then optional parameter.
            if (_commandAttribute.Invert == false)
            {
                if (_commandAttribute.OptionalParamType != System.TypeCode.Empty)
                {
                    AppendPayload(payload, new[] { optionalParameter }, ModbusCommand<T>.GetTypeCodeSize(_commandAttribute.OptionalParamType), _commandAttribute.OptionalParamType);
                }
                // A sub-command byte is added only when it is positive; zero means there is none.
                if (Convert.ToInt32(_commandAttribute.Command) > 0)
                {
                    payload.Add(Convert.ToByte(_commandAttribute.Command));
                }
            }
            else
            {
                if (Convert.ToInt32(_commandAttribute.Command) > 0)
                {
                    payload.Add(Convert.ToByte(_commandAttribute.Command));
                }

                if (_commandAttribute.OptionalParamType != System.TypeCode.Empty)
                {
                    AppendPayload(payload, new[] { optionalParameter }, ModbusCommand<T>.GetTypeCodeSize(_commandAttribute.OptionalParamType), _commandAttribute.OptionalParamType);
                }
            }

            if (_commandAttribute.TypeCodes != null)
            {
                // Data values are appended only for Set and Clear, so data given with Get is
                // ignored.
                if (_accessType == EAccess.Set || _accessType == EAccess.Clear)
                {
                    if (data != null)
                    {
                        AppendPayload(payload, data, _commandAttribute.Length, _commandAttribute.TypeCodes);
                    }
                }
            }
        }

        // With no matching attribute the payload is empty, so the frame still goes out with length
        // 0.
        Data = payload;
    }

    #endregion Utilities - Build Command

    private byte[] RetryRead(ICommunication communication, int count)
    {
        var retry = RetryCount;
        var readCount = count;
        // Each attempt asks only for the bytes still missing, so partial reads build up across
        // attempts.
        var list = new List<byte>(count);
        do
        {
            try
            {
                list.AddRange(communication.Read(readCount));
                // Read exceptions are logged and count as a used attempt; after RetryCount
                // attempts the shortfall throws CommunicationException.
                readCount = count - list.Count;
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, "Error occured while Retry Read");
            }
            if (readCount <= 0)
                break;
            retry--;
        }
        while (retry > 0);
        if (readCount > 0)
        {
            var error = $"Could not retrieve the {count} bytes from the read buffer for {Command}. Number of bytes received: {list?.Count}";
            ModbusCommand<T>.Logger.Error(error);
            throw new Exception.CommunicationException(error);
        }
        return list.ToArray();
    }

    /// <summary>
    /// Provides the event for the states and indications
    /// </summary>
    public event System.EventHandler<TestEventArgs<object>> EventReceived;

    /// <summary>
    /// Provides the raise event method for the Event
    /// </summary>
    /// <param name="e"></param>
    protected virtual void OnEventReceived(TestEventArgs<object> e)
    {
        EventReceived?.Invoke(this, e);
    }
}
