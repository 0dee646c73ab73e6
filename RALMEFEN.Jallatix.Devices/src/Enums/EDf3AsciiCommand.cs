/*
 * Maps DF3 command codes to ASCII command templates through get, set and clear attributes, where
 * {0} and {1} are argument positions; HasAck is set on the burst and test start and stop commands.
 */
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Common;
using System;

namespace RALMEFEN.Jallatix.Devices.Enums
{
    /// <summary>
    /// Defines commands for DF3 ACII. Commands are selected so that they do not conflict with existing DFs, protecting existing communication distribution indicators.
    /// </summary>
    internal enum EDf3AsciiCommand
    {
        [SetCommand( Command = "STM {0}!" )]
        TIME = 0x21,

        [GetCommand( Command = "RX {0}!" )]
        TRUEMEASUREMENT = 0x3E,

        [GetCommand( Command = "RB {0}!" )]
        COMBINEDTRUEMEASUREMENT = 0x3F,

        /// <summary>
        /// A member may carry one attribute of each command type, as here with set and clear;
        /// AllowMultiple=false only forbids repeating the same type.
        /// </summary>
        [SetCommand( Command = "BB {0}!", HasAck = true )]
        [ClearCommand( Command = "BE!", HasAck = true )]
        BURST_MODE_SEND = 0x41,

        [SetCommand( Command = "ZR {0} {1}!" )]
        ZERO = 0x44,

        [GetCommand( Command = "GAZ!" )]
        [SetCommand( Command = "SAZ {0}!" )]
        GAUGE_ZERO_OPTION = 0x45,

        [GetCommand( Command = "DM!" )]
        MODEL = 0x51,

        /// <summary>
        /// One template issues three queries, and the three TypeCodes entries give one String type
        /// for each value in the combined reply.
        /// </summary>
        [GetCommand( Command = "DM {0}!DS {0}!UC {0}!", TypeCodes = new[] { TypeCode.String, TypeCode.String, TypeCode.String } )]
        DEVICEIDENTIFICATION = 0x47, // returns Device model, serial number and calibration unit in a single response string

        /// <summary>
        /// Shares 0x51 with MODEL, so turning the number back into a name may give either member;
        /// looking up attributes by member name keeps the two apart.
        /// </summary>
        [GetCommand( Command = "DM {0}!" )]
        SOURCE_MODEL = 0x51,

        [GetCommand( Command = "DS {0}!" )]
        SERIALNUMBER = 0x52,

        [GetCommand( Command = "UC {0}!" )]
        CALIBRATIONUNIT = 0x5E,

        [GetCommand( Command = "DP!" )]
        POLARITY = 0x61,

        [SetCommand( Command = "SRF {0}!" )]
        GAUGE_FILTER = 0x6E,

        [SetCommand( Command = "TD!", HasAck = true )]
        STARTTEST = 0x84,

        [SetCommand( Command = "TE!", HasAck = true )]
        STOPTEST = 0x85,

        [GetCommand( Command = "R{0}!" )]
        GET_TEST_RESULT = 0x86,

        [GetCommand( Command = "GCS!" )]
        GET_CONNECTED_SOURCES = 0x62,

        [GetCommand( Command = "GS!" )]
        [SetCommand( Command = "SS {0}!" )]
        TEST_DATASOURCES = 0x83
    }
}
