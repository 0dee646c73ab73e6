/*
 * Defines the fixed vocabulary used to talk to the TCM device: test modes, response error kinds,
 * test event codes, device state codes, and two command tables. The command tables hold no logic.
 * Their wire details sit in GetCommand, SetCommand and ClearCommand attributes, so a member only
 * names an operation and whatever reads those attributes supplies the text or payload.
 * ETcmAsciiCommand describes text commands that end in CR LF. ETcmModbusCommand describes numeric
 * codes with typed payloads. To add a command, add a member with the right attributes, and keep
 * explicitly set numeric values unchanged.
 */
using System;
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Common;

namespace RALMEFEN.Jallatix.Devices.Enums
{
    public enum ETCMMode
    {
        Compression,

        Tension,

        CycleCompression,

        CycleTension,
    }

    /// <summary>
    /// NoError has the value 0, so a field of this type that is never assigned reads as NoError.
    /// </summary>
    public enum EResponseError
    {
        NoError,
        ParsingError,
        Invalid,
        Overload,
        NoData,
        Unknown,
        DeviceError,
        NAK
    }

    /// <summary>
    /// The codes up to FirmwareUpdate are distinct single bits and can be combined with bitwise OR,
    /// e.g. NegativeBreak | Overload gives 0x0005. Bits 0x0010 and 0x0080 are unassigned. There is
    /// no Flags attribute, so ToString on a combination prints the number, not the names.
    /// </summary>
    public enum ETestEvent
    {
        None = 0x0000,
        NegativeBreak = 0x0001,
        PositiveBreak = 0x0002,
        Overload = 0x0004,
        AutoStop = 0x0008,
        HighLimit = 0x0020,
        LowLimit = 0x0040,
        GaugeStop = 0x0100,
        FirmwareUpdate = 0x0200,
        /// <summary>
        /// BurstError sets all sixteen low bits, so a mask test such as (value &amp; Overload) !=
        /// 0, or HasFlag, is also true for BurstError. Compare with == BurstError before testing
        /// single bits.
        /// </summary>
        BurstError = 0xFFFF,
    }

    public enum ETestStatus
    {
        Running,
        Passed,
        Failed,
    }

    /// <summary>
    /// Each state carries a readable description and a short code string through NameValue, e.g.
    /// Setup with "SETP". The codes range from two characters ("FE") to four ("SETP").
    /// </summary>
    internal enum ETCMState
    {
        [NameValue("Application setup is executing", "SETP")]
        Setup,

        [NameValue("Application setup is done", "DONE")]
        Done,

        [NameValue("In User Mode", "USER")]
        User,

        [NameValue("In Test Mode", "TEST")]
        Test,

        [NameValue("In Factory Mode", "FACT")]
        Factory,

        [NameValue("Drive is unprogrammed", "UNP")]
        Unprogrammed,

        [NameValue("Firmware error", "FE")]
        FirmwareError,

        [NameValue("Main power is off", "OFF")]
        PowerOff,

        [NameValue("Motor is overloaded", "LOAD")]
        MotorOverloaded,

        [NameValue("Electronics or motor is too hot", "HOT")]
        Hot,

        [NameValue("Fatal system error", "FATL")]
        Fatal,

        [NameValue("Limit Switch Fault", "LSF")]
        LimitSwitchFault,
    }

    /// <summary>
    /// GetCommand gives the literal text sent to read a member and SetCommand the text sent to
    /// write it. A member with only one of these supports only that direction, e.g. State can only
    /// be read and BootMode only written. {0} and {1} are composite format items for the caller's
    /// data, e.g. SN!{0} with 1234 becomes SN!1234 followed by CR LF.
    /// </summary>
    public enum ETcmAsciiCommand
    {
        /// <summary>
        /// Clear sends only CR LF. HasAck is not set here, unlike every other member.
        /// </summary>
        [SetCommand(Command = "\r\n", Kind = EParameter.None)]
        Clear,

        [GetCommand(Command = "*IDN?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        Identification,

        [GetCommand(Command = "SN?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        [SetCommand(Command = "SN!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        SerialNumber,

        [GetCommand(Command = "MN?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        [SetCommand(Command = "MN!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        ModelNumber,

        /// <summary>
        /// The double-question-mark queries (MN??, U??, S??, M??) are read-only and marked
        /// Constant. The Property members they sit beside read and write the current value.
        /// </summary>
        [GetCommand(Command = "MN??\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Constant)]
        Models,

        [GetCommand(Command = "U?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        [SetCommand(Command = "U!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        Unit,

        [GetCommand(Command = "U??\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Constant)]
        MachineUnits,

        [GetCommand(Command = "S?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        [SetCommand(Command = "S!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        Speed,

        [GetCommand(Command = "S??\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Constant)]
        SpeedRange,

        [GetCommand(Command = "M?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        [SetCommand(Command = "M!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        Mode,

        [GetCommand(Command = "M??\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Constant)]
        MachineModes,

        [SetCommand(Command = "BOOT!\r\n", HasAck = true, Kind = EParameter.Property)]
        BootMode,

        [SetCommand(Command = "T!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        RunTestMode,

        [GetCommand(Command = "*STATE?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        State,

        [GetCommand(Command = "*LOG?{0}\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        Log,

        [GetCommand(Command = "T??{0}\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        TestResults,

        /// <summary>
        /// This command takes two format items. The square brackets and slash are literal
        /// characters and are sent as written, e.g. arguments 3 and 5 give T??3[/5].
        /// </summary>
        [GetCommand(Command = "T??{0}[/{1}]\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        IndexedTestResults,

        [GetCommand(Command = "T?{0}\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        TestName,

        [GetCommand(Command = "*DF2-LOOPBACK?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        [SetCommand(Command = "*DF2-LOOPBACK!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        Loopback,

        [GetCommand(Command = "TTY-PC?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        [SetCommand(Command = "TTY-PC!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        TtyPc,

        [GetCommand(Command = "TTY-DF?\r\n", HasAck = true, HasEOF = true, Kind = EParameter.Property)]
        [SetCommand(Command = "TTY-DF!{0}\r\n", HasAck = true, Kind = EParameter.Property)]
        TtyDf,

        /// <summary>
        /// The members above are numbered implicitly from 0 to 20, so these explicit values cannot
        /// collide with them. ReturnToZero, JogUp and JogDown use the same numbers as the
        /// same-named ETcmModbusCommand members, and Zero uses the number of ZeroExtension.
        /// </summary>
        [SetCommand(Command = "[RZ]\r\n", HasAck = true, Kind = EParameter.None)]
        ReturnToZero = 0x79,

        [SetCommand(Command = "[ZR]\r\n", HasAck = true, Kind = EParameter.None)]
        Zero = 0x7A,

        [SetCommand(Command = "[JGUP]\r\n", HasAck = true, Kind = EParameter.None)]
        JogUp = 0x73,

        [SetCommand(Command = "[JGDN]\r\n", HasAck = true, Kind = EParameter.None)]
        JogDown = 0x74,

        [SetCommand(Command = "[JGSP]\r\n", HasAck = true, Kind = EParameter.None)]
        JogStop = 0x75,
    }

    /// <summary>
    /// Each member's value is its numeric code. TypeCodes lists the payload value types in order.
    /// Length appears only with String payloads (4, 8 or 24). Command holds a small number per
    /// access kind. One member can carry Get, Set and Clear attributes at once, each with its own
    /// number and payload.
    /// </summary>
    internal enum ETcmModbusCommand
    {
        [GetCommand(Length = 8, TypeCodes = [TypeCode.String], Command = 1)]
        ModelNumber = 0x6C,

        [GetCommand(Length = 8, TypeCodes = [TypeCode.String], Command = 1)]
        SerialNumber = 0x6D,

        [GetCommand(Length = 24, TypeCodes = [TypeCode.String], Command = 1)]
        FirmwareVersion = 0x6E,

        /// <summary>
        /// SteamData reads three values (a UInt32, then two Singles), writes one UInt32 with
        /// acknowledgement, and clears with Command 2.
        /// </summary>
        [GetCommand(TypeCodes = [TypeCode.UInt32, TypeCode.Single, TypeCode.Single])]
        [SetCommand(TypeCodes = [TypeCode.UInt32], HasAck = true, Command = 1)]
        [ClearCommand(Command = 2, HasAck = true)]
        SteamData = 0x3C,

        /// <summary>
        /// Sync is the only member with OptionalParamType, a Single, alongside its two listed
        /// TypeCodes.
        /// </summary>
        [GetCommand(OptionalParamType = TypeCode.Single, TypeCodes = [TypeCode.Single, TypeCode.UInt32])]
        Sync = 0x6B,

        [GetCommand(Command = 1, TypeCodes = [TypeCode.Single, TypeCode.Single], HasAck = true)]
        CurrentReading = 0x7F,

        [SetCommand(Command = 1, HasAck = true)]
        [ClearCommand(Command = 2, HasAck = true)]
        Df3ControlEnable = 0x2F,

        [SetCommand(Command = 1, HasAck = true)]
        StartTest = 0x71,

        [SetCommand(Command = 1, HasAck = true)]
        StopTest = 0x72,

        /// <summary>
        /// StopEvents writes a single Byte. Like SetLimit and SetSpeed, it sets no Command number.
        /// </summary>
        [SetCommand(TypeCodes = [TypeCode.Byte], HasAck = true)]
        StopEvents = 0xA7,

        /// <summary>
        /// Both jog directions set with Command 3 and clear with Command 2. ReturnToZero and
        /// ZeroExtension also set with 3 but have no clear.
        /// </summary>
        [SetCommand(Command = 3, HasAck = true)]
        [ClearCommand(Command = 2, HasAck = true)]
        JogUp = 0x73,

        [SetCommand(Command = 3, HasAck = true)]
        [ClearCommand(Command = 2, HasAck = true)]
        JogDown = 0x74,

        [SetCommand(Command = 3, HasAck = true)]
        ReturnToZero = 0x79,

        [SetCommand(Command = 3, HasAck = true)]
        ZeroExtension = 0x7A,

        /// <summary>
        /// SetLimit also has a GetCommand with no Command number. The separate GetLimit member
        /// reads with Command 1.
        /// </summary>
        [GetCommand(TypeCodes = [TypeCode.Single])]
        [SetCommand(TypeCodes = [TypeCode.Single], HasAck = true)]
        SetLimit = 0x75,

        [GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
        GetLimit = 0x76,

        [SetCommand(TypeCodes = [TypeCode.Single], HasAck = true)]
        SetSpeed = 0x77,

        [GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
        GetSpeed = 0x78,

        /// <summary>
        /// The per-access number cannot be derived from the access kind. Unit reads with 2 and
        /// writes with 1, while Mode reads with 1 and writes with 2.
        /// </summary>
        [GetCommand(Command = 2, Length = 4, TypeCodes = [TypeCode.String])]
        [SetCommand(Command = 1, HasAck = true)]
        Unit = 0x80,

        [GetCommand(Command = 1, Length = 8, TypeCodes = [TypeCode.String])]
        [SetCommand(Command = 2, HasAck = true)]
        Mode = 0x7B,

        /// <summary>
        /// SpeedUp and SpeedDown follow the Df3ControlEnable pattern: set with Command 1, clear
        /// with Command 2.
        /// </summary>
        [SetCommand(Command = 1, HasAck = true)]
        [ClearCommand(Command = 2, HasAck = true)]
        SpeedUp = 0x7C,

        [SetCommand(Command = 1, HasAck = true)]
        [ClearCommand(Command = 2, HasAck = true)]
        SpeedDown = 0x7D,
    }
}
