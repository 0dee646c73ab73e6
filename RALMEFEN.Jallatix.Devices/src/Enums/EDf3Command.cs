/*
 * Lists the Df3 commands as an internal enum whose members each pair a distinct hex code, in
 * ascending order from 0x1F to 0xA6 with gaps, with one to three GetCommand, SetCommand and
 * ClearCommand attributes. For each operation, those attributes record a Command number, a HasAck
 * setting, the ordered System.TypeCode list of its values and an optional extra parameter type.
 * Some also set Length, Invert or IsFactoryCommand. Where a member has both read and write forms,
 * Get is usually numbered 1 and Set 2, while members with only Set and Clear number them 1 and 2.
 */
using RALMEFEN.Jallatix.Devices.Attribute;

namespace RALMEFEN.Jallatix.Devices.Enums;

/// <summary>
/// Because the enum is internal, it and its attribute table are visible only inside this assembly,
/// and every member value fits in one byte.
/// </summary>
internal enum EDf3Command
{
	/// <summary>
	/// This is the only attribute that sets HasAck = false explicitly; it lists two Byte values
	/// and, with no Command set, leaves that property at GetCommand's default.
	/// </summary>
	[GetCommand(HasAck = false, TypeCodes = new[] { TypeCode.Byte, TypeCode.Byte })]
	APPLICATIONVERSION = 0x1F,

	/// <summary>
	/// Unlike the other Get/Set pairs, both operations here use Command = 1, and this Get is one of
	/// three Get forms with HasAck = true.
	/// </summary>
	[SetCommand(Command = 1, HasAck = true, TypeCodes = new[] { TypeCode.Byte })]
	[GetCommand(Command = 1, HasAck = true, TypeCodes = new[] { TypeCode.Byte })]
	DEVICEADDRESS = 0x20,

	[SetCommand(HasAck = true, TypeCodes = new[] { TypeCode.UInt32 })]
	TIME = 0x21,

	/// <summary>
	/// This Get returns a UInt32 followed by a String, the only String list without a Length, and
	/// it is the one place where OptionalParamType is String.
	/// </summary>
	[GetCommand(HasAck = true, OptionalParamType = TypeCode.String, TypeCodes = new[] { TypeCode.UInt32, TypeCode.String })]
	EXPORT_FILE_FROM_DEVICE = 0x26,

	/// <summary>
	/// The collection expression here yields the same TypeCode[] as the new[] { ... } syntax used
	/// above; both forms appear throughout.
	/// </summary>
	[SetCommand(HasAck = true, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte], Length = int.MaxValue)] // length is variable
	IMPORT_FILE_TO_DEVICE = 0x27,

	/// <summary>
	/// REBOOTDEVICE, SLEEP, BOOTLOADERMODE, SAVECONFIGURATION, STARTTEST and STOPTEST each have a
	/// single Set that sets only HasAck, with no Command and no TypeCodes.
	/// </summary>
	[SetCommand(HasAck = true)]
	REBOOTDEVICE = 0x29,

	[SetCommand(HasAck = true)]
	SLEEP = 0x2A,

	[SetCommand(HasAck = true)]
	BOOTLOADERMODE = 0x2b,

	[SetCommand(HasAck = true, TypeCodes = new[] { TypeCode.Byte })]
	DEFAULTCONFIGURATION = 0x2C,

	/// <summary>
	/// Set, numbered 1, takes a Byte list with Length 4 and Invert = true, while Clear, numbered 2,
	/// carries no values at all.
	/// </summary>
	[SetCommand(HasAck = true, Length = 4, Invert = true, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte], Command = 1)]
	[ClearCommand(HasAck = true, Command = 2)]
	ADMINACCESS = 0x2D,

	/// <summary>
	/// The Set form takes 8 bytes, but the Clear form uses the same Length 4 and Invert = true
	/// pairing as the ADMINACCESS Set above.
	/// </summary>
	[SetCommand(Command = 1, HasAck = true, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte], Length = 8)]
	[ClearCommand(Command = 2, HasAck = true, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte], Length = 4, Invert = true)]
	ADMINPASSWORD = 0x2e,

	/// <summary>
	/// Set and Clear here carry only a Command number and HasAck, with no values and no optional
	/// parameter.
	/// </summary>
	[SetCommand(Command = 1, HasAck = true)]
	[ClearCommand(Command = 2, HasAck = true)]
	CALIBRATION_MODE = 0x31,

	[SetCommand(OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Byte])]
	RECOVER = 0x32,

	/// <summary>
	/// This Set has an optional Byte parameter but no TypeCodes list.
	/// </summary>
	[SetCommand(OptionalParamType = TypeCode.Byte, HasAck = true)]
	AxM_UPGRADE = 0x33,

	/// <summary>
	/// This Get reads an Int32, whereas the next three measurement entries read a Single; none of
	/// these four Get forms sets HasAck or Command.
	/// </summary>
	[GetCommand(OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Int32])]
	ACTUALMEASUREMENT = 0x3D,

	[GetCommand(OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Single])]
	TRUEMEASUREMENT = 0x3E,

	[GetCommand(OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Single])]
	UNCALIBRATED_MEASUREMENT = 0x3F,

	[GetCommand(OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Single])]
	MODE_MEASUREMENT = 0x40,

	/// <summary>
	/// This is the only member with all three operations whose Get has no Command number: Set takes
	/// a UInt32, Clear takes only the optional Byte, and Get returns a Byte then a Single.
	/// </summary>
	[SetCommand(Command = 1, HasAck = true, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.UInt32])]
	[ClearCommand(Command = 2, HasAck = true, OptionalParamType = TypeCode.Byte)]
	[GetCommand(TypeCodes = [TypeCode.Byte, TypeCode.Single])]
	BURST_MODE_SEND = 0x41,

	/// <summary>
	/// This entry has the same Set and Clear shape as BURST_MODE_SEND but no Get form.
	/// </summary>
	[SetCommand(Command = 1, HasAck = true, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.UInt32])]
	[ClearCommand(Command = 2, HasAck = true, OptionalParamType = TypeCode.Byte)]
	BURST_MODE_LOGGING = 0x42,

	[SetCommand(HasAck = true, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte])]
	ZERO = 0x44,


	/// <summary>
	/// IsFactoryCommand appears only on Set attributes: here and on fourteen later ones, never on a
	/// Get.
	/// </summary>
	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Single], IsFactoryCommand = true)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
	SCALING_FACTOR = 0x45,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Single], IsFactoryCommand = true)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
	SCALING_OFFSET = 0x46,

	/// <summary>
	/// A Length of 128 pairs with a single String; the String lengths used in this enum are 8, 16,
	/// 64 and 128.
	/// </summary>
	[GetCommand(OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.String], Length = 128)]
	DEVICEIDENTIFICATION = 0x47,

	/// <summary>
	/// This is the only UInt16 OptionalParamType; every other one is Byte, except the String on
	/// EXPORT_FILE_FROM_DEVICE.
	/// </summary>
	[GetCommand(OptionalParamType = TypeCode.UInt16, TypeCodes = [TypeCode.String], Length = 64)]
	FIRMWAREVERSION = 0x48,

	/// <summary>
	/// This is one of two Set forms without HasAck, the other being CALIBRATIONPOINT; its Get and
	/// Set share the same 8-length String shape.
	/// </summary>
	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.String], Length = 8)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.String], Length = 8)]
	HARDWAREVERSION = 0x49,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.String], Length = 16)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.String], Length = 16)]
	LANGUAGE = 0x4A,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	DECIMAL_SEPARATOR = 0x4B,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.String], Length = 16, IsFactoryCommand = true)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.String], Length = 16)]
	MODEL = 0x51,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.String], Length = 16, IsFactoryCommand = true)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.String], Length = 16)]
	SERIALNUMBER = 0x52,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Single], IsFactoryCommand = true)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Single])]
	CAPACITY = 0x53,

	/// <summary>
	/// RESOLUTION numbers Get 1, Set 2 and Clear 3, the same scheme that ACTIVE_TEST_NUMBER uses.
	/// </summary>
	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[ClearCommand(Command = 3, OptionalParamType = TypeCode.Byte, HasAck = true)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte])]
	RESOLUTION = 0x54,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.String], Length = 8)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.String], Length = 8)]
	UNIT = 0x55,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.String], Length = 128, IsFactoryCommand = true)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.String], Length = 128)]
	AVAILABLEUNITS = 0x56,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.String], Length = 8, IsFactoryCommand = true)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.String], Length = 8)]
	CAPACITYUNITS = 0x57,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.String], Length = 8, IsFactoryCommand = true)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.String], Length = 8)]
	CALBRATIONRUNNUMBER = 0x58,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte], IsFactoryCommand = true)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	CALIBRATIONPOINTSCOUNT = 0x59,

	/// <summary>
	/// Set has neither HasAck nor an optional parameter, while Get has an optional Byte and Invert
	/// = true; both carry a Byte followed by two Singles.
	/// </summary>
	[SetCommand(Command = 2, TypeCodes = [TypeCode.Byte, TypeCode.Single, TypeCode.Single], IsFactoryCommand = true)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte, TypeCode.Single, TypeCode.Single], Invert = true)]
	CALIBRATIONPOINT = 0x5A,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.UInt32], IsFactoryCommand = true)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.UInt32])]
	LASTCALIBRATIONDATE = 0x5B,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.UInt32], IsFactoryCommand = true)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.UInt32])]
	CALIBRATIONDUEDATE = 0x5C,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.UInt32], IsFactoryCommand = true)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.UInt32])]
	CALIBRATIONWARNINGDAYS = 0x5D,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.String], Length = 8, IsFactoryCommand = true)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.String], Length = 8)]
	CALIBRATIONUNIT = 0x5E,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.UInt32], IsFactoryCommand = true)]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.UInt32])]
	NUMBEROFOVERLOADS = 0x5F,

	/// <summary>
	/// This entry is Get-only but still numbered Command = 1, like GET_TEST_RESULT; it returns a
	/// Byte, a Single and a UInt32 in that order.
	/// </summary>
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte, TypeCode.Single, TypeCode.UInt32])]
	OVERLOADRECORD = 0x60,

	/// <summary>
	/// The attributes appear Get first here, but the numbering still follows the usual Get 1, Set
	/// 2.
	/// </summary>
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	POLARITY = 0x61,

	/// <summary>
	/// This Get-only entry returns four Bytes and sets neither Command nor HasAck.
	/// </summary>
	[GetCommand(TypeCodes = [TypeCode.Byte, TypeCode.Byte, TypeCode.Byte, TypeCode.Byte])]
	CONNECTEDSOURCES = 0x62,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.String], Length = 8)]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.String], Length = 8)]
	USERDEFINEDUNITS = 0x63,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
	UDU_CONVERSIONFACTOR = 0x64,

	/// <summary>
	/// Set sends one Byte but Get returns two, so the read and write shapes differ.
	/// </summary>
	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte, TypeCode.Byte])]
	FEATUREENABLE = 0x65,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	DISPLAYMODE = 0x66,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	DISPLAYBRIGHTNESS = 0x67,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte, TypeCode.UInt32])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte, TypeCode.UInt32])]
	AUTOSHUTDOWN = 0x68,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte, TypeCode.UInt32])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte, TypeCode.UInt32])]
	AUTODIM = 0x69,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.UInt32])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.UInt32])]
	TCM_DATARATE = 0x6A,

	[GetCommand(TypeCodes = [TypeCode.Single])]
	TCM_SYNC = 0x6B,

	/// <summary>
	/// This is the reverse of FEATUREENABLE: Set sends two Bytes and Get returns one, both with an
	/// optional Byte.
	/// </summary>
	[SetCommand(Command = 2, HasAck = true, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte, TypeCode.Byte])]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte])]
	GAUGE_FILTER = 0x6E,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	ZERO_ON_BOOT = 0x6F,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	ZERO_BUTTON = 0x70,

	[SetCommand(HasAck = true)]
	SAVECONFIGURATION = 0x82,

	/// <summary>
	/// This Get has HasAck = true, unlike most Get forms, and takes an optional Byte that the Set
	/// does not.
	/// </summary>
	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte, TypeCode.Byte])]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Byte])]
	TEST_DATASOURCES = 0x83,

	[SetCommand(HasAck = true)]
	STARTTEST = 0x84,

	[SetCommand(HasAck = true)]
	STOPTEST = 0x85,

	/// <summary>
	/// This Get-only entry has Command = 1 and Invert = true and returns one Single.
	/// </summary>
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Single], Invert = true)]
	GET_TEST_RESULT = 0x86,

	/// <summary>
	/// This Set takes one Byte and has no Command number.
	/// </summary>
	[SetCommand(HasAck = true, TypeCodes = [TypeCode.Byte])]
	TEST_PARAMETERS = 0x87,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Byte, TypeCode.Byte])]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte, TypeCode.Byte])]
	TESTLIMIT = 0x88,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Single])]
	TESTLIMIT_HIGHSETPOINT = 0x89,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Single])]
	TESTLIMIT_LOWSETPOINT = 0x8A,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Single])]
	TESTLIMIT_NOMINALSETPOINT = 0x8B,

	[SetCommand(Command = 2, OptionalParamType = TypeCode.Byte, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, OptionalParamType = TypeCode.Byte, TypeCodes = [TypeCode.Byte])]
	TESTLIMIT_BANDWIDTH = 0x8C,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	LOAD_LIMIT = 0x8E,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
	LOAD_LIMIT_HIGHSETPOINT = 0x8F,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
	LOAD_LIMIT_LOWSETPOINT = 0x90,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	LOAD_AVERAGING = 0x92,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
	LOAD_AVERAGING_PRELOAD = 0x93,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.UInt32])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.UInt32])]
	LOAD_AVERAGING_TIMEOUT = 0x94,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	PEAK_DETECTION = 0x95,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
	PEAK_DETECTION_THRESHOLD = 0x96,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte, TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte, TypeCode.Byte])]
	BREAK_DETECTION = 0x97,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Single])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Single])]
	BREAKDETECTION_TRIGGERPOINT = 0x98,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	BREAKDETECTION_PERCENTAGEDROP = 0x99,

	/// <summary>
	/// A single Byte type with Length = 5; TEST_STOP_CONDITION below uses the same shape for both
	/// of its operations.
	/// </summary>
	[SetCommand(Command = 2, HasAck = true, TypeCodes = new[] { TypeCode.Byte }, Length = 5)]
	[GetCommand(Command = 1, TypeCodes = new[] { TypeCode.Byte }, Length = 5)]
	TEST_START_CONDITION = 0xA1,

	[SetCommand(Command = 2, HasAck = true, TypeCodes = new[] { TypeCode.Byte }, Length = 5)]
	[GetCommand(Command = 1, TypeCodes = new[] { TypeCode.Byte }, Length = 5)]
	TEST_STOP_CONDITION = 0xA2,

	/// <summary>
	/// Clear, numbered 3, has Invert = true and an optional Byte but no TypeCodes.
	/// </summary>
	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.Byte])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.Byte])]
	[ClearCommand(Command = 3, HasAck = true, OptionalParamType = TypeCode.Byte, Invert = true)]
	ACTIVE_TEST_NUMBER = 0xA3,

	/// <summary>
	/// This Get-only entry has no Command and returns a UInt32 then a Single.
	/// </summary>
	[GetCommand(TypeCodes = new[] { TypeCode.UInt32, TypeCode.Single })]
	EVENTS = 0xA5,

	/// <summary>
	/// As the last member it has no trailing comma, so a member added after it needs one first.
	/// </summary>
	[SetCommand(Command = 2, HasAck = true, TypeCodes = [TypeCode.UInt32])]
	[GetCommand(Command = 1, TypeCodes = [TypeCode.UInt32])]
	EVENT_MASK = 0xA6
}
