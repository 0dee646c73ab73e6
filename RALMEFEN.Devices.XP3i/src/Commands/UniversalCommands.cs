namespace RALMEFEN.Devices.XP3i.Commands;

/// <summary>
/// These commands exist on the XP3i Legacy firmware. They can be expected to be present on the XP3i GUI or XP3i Cyrivik DFU firmware, this class is not a full list
/// </summary>
public static class UniversalCommands
{
	/// <summary>
	/// Returns Cyrivik model number. Response format a chart, ex:  
	/// *MOD0 G4-15PSIA-5PSID-5PSIB-10IN-CE-REB OuterUnit
	/// </summary>
	public const string ModelNumberQuery = "?MOD";

	/// <summary>
	/// Returns Cyrivik serial number
	/// </summary>
	public const string SerialNumberQuery = "?SN#";

	/// <summary>
	/// Retrieves memory locations. An example: !DMP0 1FCE10,1FCE25<br/>
	/// Responses: Dont have any examples, might not be very reliable, data is formatted poorly, no context on what memory is what, but can look at other exceptions to try and glean understanding of what is where.
	/// </summary>
	public const string ReadMemoryCommand = "!DMP";

	/// <summary>
	/// Returns the seed used for the authentication challenge
	/// </summary>
	public const string AuthSeedQuery = "?Z,T";

	/// <summary>
	/// Responds "!RST" and reboots the gauge. Reboot time is approximately 23 seconds
	/// </summary>
	public const string RebootCommand = "!RST";

	/// <summary>
	/// Returns a date formatted "YYYY-MM-DD" followed by a line break that shows the gauges calibration date. BTW line breaks are always represented with "\n\r" in the xp3i context.
	/// </summary>
	public const string CalibrationDateCommand = "?CDT";

	/// <summary>
	/// Returns a date formatted "YYYY-MM-DD" followed by a line break that shows the gauges calibration due date
	/// </summary>
	public const string CalibrationDueDateCommand = "?CDDT";

	/// <summary>
	/// Returns a date formatted "YYYY-MM-DD" followed by a line break that shows the gauges calibration warning date, the formatting is "1 due, 0 Valid, 3 Expired"
	/// </summary>
	public const string CalibrationWarningDateCommand = "?CWDT";

	/// <summary>
	/// Returns the current warning type, the warning types roughly translate to 1 - Due Validation, 2 -  Expired Validation, 3 - Valid Validation, 0 - None
	/// </summary>
	public const string CalibrationWarningTypeCommand = "?CS";

	/// <summary>
	/// Returns Calibration show status, 1 = Show, 0 = Hide
	/// </summary>
	public const string CalibrationWarningEnabledCommand = "?CM";

	/// <summary>
	/// Returns if the average value is enabled, 1 = ?AVG {Result}<br/>0 = ?AVG OFF
	/// </summary>
	public const string AverageEnabledCommand = "?AVG";

	/// <summary>
	/// Returns if the gauge in in PSV mode
	/// </summary>
	public const string PsvEnabledCommand = "?PSV";

	/// <summary>
	/// Returns current size of the average window, when average is not enable it returns 3 (the default,smallest value), likely a bug since SerialCommandTest set the window to 50, but the command returned 3<br/>
	/// Response: ?AVS3
	/// </summary>
	public const string AverageWindowSizeCommand = "?AVS";

	/// <summary>
	/// Returns PSD mode and the peaks, PSD mode 1 = SPV, 2 = SID, 3 = SIA, 4 = DPV, 5 = DID, 6 = DIA
	/// </summary>
	public const string PeaksEnabledCommand = "?PKS";

	/// <summary>
	/// Returns if the gauge is in rate mode, rate mode 1 = Regular, 2 = High Resolution?
	/// </summary>
	public const string RateEnabledCommand = "?RATE";

	/// <summary>
	/// Returns the concentration of h2o used for the pressure > dew point calculation. H2O is usually rate dependant so this might be the first ?H2O request
	/// </summary>
	public const string H2ODensityCommand = "?H2O";

	/// <summary>
	/// Returns what message the gauge will display on the main measurement screen, and if cals should be displayed. 1 = YCalMessage, 0 = NCalMessage
	/// </summary>
	public const string MessageStoreCommand = "?MSG";

	/// <summary>
	/// Enables or disables the automatic shut off between 1 and 30 minutes. Disabled by default.<br/>
	/// Response: ?AOT30<br/>
	/// </summary>
	public const string AutomaticShutOffCommand = "?AOT";

	/// <summary>
	/// if the gauge is automatically shutting off after a amount of time.<br/>
	/// Response: ?IA1<br/>
	/// </summary>
	public const string IsAutomaticShutOffEnabled = "?IAO";

	/// <summary>
	/// Returns the internal state value that effects the option pressure tare. No response was captured for this command, but the sequence is likely ?P,T -> !PRS 1,2,3 -> value changes if it returns
	/// </summary>
	public const string PressureTareCommand = "?P,T";

	/// <summary>
	/// Returns the current XP3i Legacy firmware DFU version<br/>
	/// ex: 450-1182H-01<br/>
	/// Cyrivik changed how this version number is structured partway through the software life cycle, so it has gone from 450-1182H-01 to AM12345-1 when the Legacy firmware was updated to allow the point of upgrade to Cyrivik firmware. Dont count on one format or another, but look for the structure when parsing this number
	/// </summary>
	public const string VersionCommand = "?VEX";

	/// <summary>
	/// Returns the version of the hardware<br/>
	/// ex: 450-1184-PX 02
	/// </summary>
	public const string HardwareVersion = "?VHW";

	/// <summary>
	/// Returns the logging interval in seconds
	/// Example Response: ?DLI1<br/>
	/// The logging always square wave oscillates, with 1 second intervals being the highest frequency log, and 1 hour being the most infrequent. You should see behavior like: 1 second, 2 second, 4 second, 8 second, 4 second, 8 second, 4 second, 8 second...
	/// </summary>
	public const string LoggingIntervalCommand = "?DLI";

	/// <summary>
	/// Returns a file count, and size in bytes for named log files.<br/>
	/// Example: ?DLD#1 (sequential)~2369270040908315337#1473
	/// </summary>
	public const string DataLoggerFileMetaData = "?DLD";

	/// <summary>
	/// Returns a csv document of one of the data logger log files. The result contains double quotes "%s", only use underscores for the file name.<br/>
	/// ex: FILE_20241101_185043_1729.csv<br/>
	/// Response: Time,VALUE1,VALUE2,VALUE3,VALUE4,VALUE5,VALUE6<br/>
	///			  ,"250.16 psa","0.1205 in Hg","66.3698 mbarg","1729.1 mmHg","2346.65 Pa","250.162 kPa"
	/// </summary>
	public const string SingleDataLoggerFile = "?PDL";

	/// <summary>
	/// Returns all the log files, as well as logging rate<br/>
	/// Example: ?ADL concatinated> !FLDFILE_20241101~2369270040908315337~385!FLDFILE_20241101_191630_5121~2369366280963317474~454?FLD2.36936E+15
	/// </summary>
	public const string AllDataLoggerFiles = "?ADL";

	/// <summary>
	/// Returns if the data logger is enabled<br/>
	/// ex: ?DLF1
	/// </summary>
	public const string DataLoggerEnabledCommand = "?DLF";

	/// <summary>
	/// Returns the resolution, 6 is the highest value, as in 6 significant figures, total number of digits. Example: 250.162, oxygen concentration read as 99.1435
	/// </summary>
	public const string Resolution = "?MDD";

	/// <summary>
	/// Returns the logging type for the datalogger<br/>
	/// ex: ?DLT1 (tagname)
	/// </summary>
	public const string LoggingType = "?DLT";

	/// <summary>
	/// Returns the value for Run Tags
	/// </summary>
	public const string RunTags = "?DRT";

	/// <summary>
	/// Returns the value for Average Rate Window Size
	/// </summary>
	public const string AverageRateWindowSizeCommand = "?RAS";

	/// <summary>
	/// Returns the zero limit value
	/// </summary>
	public const string ZeroLimit = "?SZL";

	/// <summary>
	/// Returns the user span value
	/// </summary>
	public const string UserSpan = "?SUS";

	/// <summary>
	/// Returns the number of times the gauge has been overpressure protected
	/// </summary>
	public const string OverPressureCount = "?OPC";

	/// <summary>
	/// Returns the enabled units for the gauge (*GEU0 PSA, *GEU1 PSD)
	/// </summary>
	public const string GetEnabledUnits = "?GEU";

	/// <summary>
	/// Returns the available units to enable (*GAU0 mbara,*GAU1 mbard,*GAU2 mmHga,*GAU3 mmHgd,*GAU4 inHga,*GAU5 inHgd,*GAU6 psia,*GAU7 psid,*GAU8 bara,*GAU9 bard,*GAU10 PA,*GAU11 KPA (0x0B KPA_CMD)
	/// </summary>
	public const string GetAvailableUnits = "?GAU";

	/// <summary>
	/// Returns the user slope factor value
	/// </summary>
	public const string UserSlopeFactor = "?UUF";

	/// <summary>
	/// Returns the user pressure offset value
	/// </summary>
	public const string UserPressureOffset = "?UPO";

	/// <summary>
	/// Returns the user unit resolution value
	/// </summary>
	public const string UserUnitResolution = "?UUR";

	/// <summary>
	/// Returns if the user configuration (calibration and config) of the gauge is locked. Locked gauges return true. Need to unlock gauge to send most commands.
	/// </summary>
	public const string IsUserConfigLocked = "?ICL";

	/// <summary>
	/// Returns the gauge's real time clock, seems it just returns the epoch time for some reason
	/// </summary>
	public const string RtcDate = "?DATE";

	/// <summary>
	/// Returns the value for the From Factory User Defined Name using the Cyrivik DFU Firmware
	/// </summary>
	public const string UserDefinedName = "?UDN";

	/// <summary>
	/// Returns the value for the From Factory Keypad User Span using the Cyrivik DFU Firmware
	/// </summary>
	public const string KeypadUserSpan = "?KUS";

	/// <summary>
	/// Sets what message the gauge will display on the main measurement screen, and if cals should be displayed. Cal limits are 10 chars per cal, 1 is yes 0 is no<br/>
	/// Example: !MSG1
	/// </summary>
	public const string SetMessageStoreCommand = "!MSG";

	/// <summary>
	/// Enables or disables the automatic shut off between 1 and 30 minutes. Disabled by default. Send 0 to disable<br/>
	/// Example: !AOT22
	/// </summary>
	public const string SetAutomaticShutoffTimeCommand = "!AOT";

	/// <summary>
	/// Sets the calibration shows status in the gauge upper hand left corner. Show type limits are 1,2,3,0 these are translated as 1 - Due Validation, 2 -  Expired Validation, 3 - Valid Validation, 0 - None
	/// </summary>
	public const string SetCalibrationShowType = "!CS";

	/// <summary>
	/// Sets the calibration date on the gauge, date limits are 10 chars, YYYY-MM-DD
	/// </summary>
	public const string SetCalibrationDateCommand = "!CDT";

	/// <summary>
	/// Sets the calibration due date on the gauge, date limits are 10 chars, YYYY-MM-DD
	/// </summary>
	public const string SetCalibrationDueDateCommand = "!CDDT";

	/// <summary>
	/// Sets the calibration warning date on the gauge, date limits are 10 chars, YYYY-MM-DD
	/// </summary>
	public const string SetCalibrationWarningDateCommand = "!CWDT";

	/// <summary>
	/// Sets the averaging mode, 1 enabled, 0 disabled
	/// </summary>
	public const string SetAveragingMode = "!AVG";

	/// <summary>
	/// Sets the average window size, best to use odd numbers for longer windows because the algorithm works off the middle of the array. Limits set on the gauge at 3 - 150 seconds, regular max is 50
	/// </summary>
	public const string SetAverageWindowSizeCommand = "!AVS";

	/// <summary>
	/// Sets the gauge to peaks mode
	/// </summary>
	public const string EnablePeaksCommand = "!PKS";

	/// <summary>
	/// Sets the gauge to no peaks mode
	/// </summary>
	public const string DisablePeaksCommand = "!NPK";

	/// <summary>
	/// Sets the gauge in YCal messages mode
	/// </summary>
	public const string SetYesCalMessages = "!YCM";

	/// <summary>
	/// Sets the gauge in NCal messages mode
	/// </summary>
	public const string SetNoCalMessages = "!NCM";

	/// <summary>
	/// Sets the logging interval rate on the gauge in seconds<br/>
	/// Example: !DLI1
	/// </summary>
	public const string SetLoggingIntervalCommand = "!DLI";

	/// <summary>
	/// Deletes a single data logger file, where DeleteAllLogFiles below clears every log, so the
	/// two must not be swapped. Like the other "!" commands, this prefix changes gauge state, while
	/// the matching "?" forms only read it. It shares the "!D" start with DeleteAllLogFiles
	/// ("!DCL") and SetLoggingInterval ("!DLI"), so the full four-character prefix has to be sent
	/// as it stands. A shortened or mistyped prefix could reach one of those other commands. The
	/// file to delete is named in the style listed by AllDataLoggerFiles and read by
	/// SingleDataLoggerFile, for example FILE_20241101_185043_1729.csv, using underscores rather
	/// than spaces. On a locked gauge most commands are refused, so IsUserConfigLocked may need to
	/// be checked and UnlockGauge sent first.
	/// </summary>
	public const string DeleteSingleDataLoggerFile = "!DDF";

	/// <summary>
	/// Deletes all log files.<br/>
	/// ex: !DCLABLEMyLoggedFile
	/// </summary>
	public const string DeleteAllLogFiles = "!DCL";

	/// <summary>
	/// Sets the resolution 3-6<br/>
	/// Examples: !MDD6
	/// </summary>
	public const string SetResolution = "!MDD";

	/// <summary>
	/// Sets the type of logging 0 = tagname, 1 = filename<br/>
	/// Example: !DLT1
	/// </summary>
	public const string SetLoggingType = "!DLT";

	/// <summary>
	/// Sets the value for Run Tags, pretty much needs to be there to log the data<br/>
	/// Example: !DRT1
	/// </summary>
	public const string SetRunTags = "!DRT";

	/// <summary>
	/// Sets the it to be in rate mode<br/>
	/// Example: !RATE<br/>
	/// Have not known the difference yet between 0 rate mode and + 1 rate mode
	/// </summary>
	public const string SetRateMode = "!RATE";

	/// <summary>
	/// Sets the value for Average Rate Window Size (seconds, 3-300)<br/>
	/// Example: !RAS5
	/// </summary>
	public const string SetAverageRateWindowSizeCommand = "!RAS";

	/// <summary>
	/// Sets the zero limit value (+ maybe - values)<br/>
	/// Example: !SZL0.01
	/// </summary>
	public const string SetZeroLimit = "!SZL";

	/// <summary>
	/// Sets the user span value as a number. Does mutate the calibration<br/>
	/// Example: !SUS248.162
	/// </summary>
	public const string SetUserSpan = "!SUS";

	/// <summary>
	/// Sets the enabled unit with the unit: bar,mbar,inHg,psi,in H20,mmHg,cmHg,mH20,Kg/cm²,mmH20,MPa,KPa,mHg,Torr,hPa,iH20<br/>
	/// Example: !SEU0
	/// </summary>
	public const string SetEnabledUnit = "!SEU";

	/// <summary>
	/// Sets the default unit on the gauge main screen. Use the unit names from ?GAU from the gauge, this value has been seen before enabling the unit<br/>
	/// Example: !SDU0
	/// </summary>
	public const string SetDefaultUnit = "!SDU";

	/// <summary>
	/// Disables the chosen unit<br/>
	/// Example: !DEU0
	/// </summary>
	public const string DisableUnit = "!DEU";

	/// <summary>
	/// Enables all the loaded units by calling enable unit for each one, use ?GEU and the documentation to check what units are enabled
	/// </summary>
	public const string EnableAllAvailableUnits = "!TAEU";

	/// <summary>
	/// Sets the user pressure offset value<br/>
	/// Example: !UPO1
	/// </summary>
	public const string SetUserPressureOffset = "!UPO";

	/// <summary>
	/// Sets the user slope factor value<br/>
	/// Example: !UUF2.36936E+15
	/// </summary>
	public const string SetUserSlopeFactor = "!UUF";

	/// <summary>
	/// Sets the user unit resolution value (kg/cm2 is found like this, and maybe some others)<br/>
	/// Example: !UUR12
	/// </summary>
	public const string SetUserUnitResolution = "!UUR";

	/// <summary>
	/// Sets the 4 degrees celsius value<br/>
	/// Example: !_4C0.68363
	/// </summary>
	public const string SetTemp4C = "!_4C";

	/// <summary>
	/// Sets the 68 degrees fahrenheit value<br/>
	/// Example: !68F0.37788
	/// </summary>
	public const string SetTemp68F = "!68F";

	/// <summary>
	/// Sets the 60 degrees fahrenheit value<br/>
	/// Example: !60F0.3662
	/// </summary>
	public const string SetTemp60F = "!60F";

	/// <summary>
	/// Sets the user password, 10 char limit, but it errors on spaces<br/>
	/// Example: !SCL1234567890
	/// </summary>
	public const string SetUserPassword = "!SCL";

	/// <summary>
	/// Resets the user password (empty string)<br/>
	/// Example: !RCL
	/// </summary>
	public const string ResetUserPassword = "!RCL";

	/// <summary>
	/// Sets the user defined gauge name, 32 char limit, does accept special characters<br/>
	/// Example: !UDN32 12345678901234567890123456789012
	/// </summary>
	public const string SetUserDefinedName = "!UDN";

	/// <summary>
	/// Sets the gauge's real time clock with format HH:MM:SS<br/>
	/// Example: !TIME18:00:00
	/// </summary>
	public const string SetRtcTime = "!TIME";

	/// <summary>
	/// Sets the gauge's real time clock with format YYYY-MM-DD<br/>
	/// Example: !DATE2026-01-01
	/// </summary>
	public const string SetRtcDate = "!DATE";

	/// <summary>
	/// Sets the state of the psv mode for the gauge<br/>
	/// Example read: ?PSV1 (1 = enabled, 0 = disabled)<br/>
	/// Example write: !PSV1
	/// </summary>
	public const string SetPsvEnabled = "!PSV";

	/// <summary>
	/// Sets the From Factory Keypad User Span using the Cyrivik DFU Firmware
	/// Example Sets: !KUS250.162
	/// Example Gets: ?KUS250.162
	/// </summary>
	public const string SetKeypadUserSpan = "!KUS";

	/// <summary>
	/// Gets the value of OPT. Not sure of right guess of what it represents<br/>
	/// Response: ?OPT-7.2042e+15
	/// </summary>
	public const string GetOverloadThreshold = "?OPT";

	/// <summary>
	/// Unlock the gauge (disable user password)<br/>
	/// Example: ~~UG
	/// </summary>
	public const string UnlockGauge = "~~UG";

	/// <summary>
	/// Lock the gauge (enable user password)<br/>
	/// Example: ~~LG
	/// </summary>
	public const string LockGauge = "~~LG";

	/// <summary>
	/// Enables a unit from the next factory available unit list. You cant use only the ?GAU list to add units, you need to count how many units are there then add more to the list (?GAU0 to ?GAU8 are the default, that becomes ?GAU9 to ?GAU11)<br/>
	/// Example: ~~SAU9<br/>
	/// Response should repeat
	/// </summary>
	public const string SetAvailableUnit = "~~SAU";

	/// <summary>
	/// Deletes all the available units. After this command the list that ?GAU references is empty, and would need to be added again if you wanted to use them<br/>
	/// Example: ~~DAU
	/// </summary>
	public const string DeleteAvailableUnits = "~~DAU";

	/// <summary>
	/// Turns data logging on, but there is no way to turn it off once its on (besides reboot)<br/>
	/// Example: !SDF1
	/// </summary>
	public const string SetDataLogging = "!SDF";

	/// <summary>
	/// Adds number to the model name. 10 limit per model name section on the gauge. Example: SensorName model extension > SensorName CE approval
	/// </summary>
	public const string AdjustModelName = "~~AMN";

	/// <summary>
	/// Sets the MODEL DATA Sensor Accuracy field. Will verify against is2g_model_name[] at 0x1De520. 10 char limit
	/// </summary>
	public const string SetModelNameDataAccuracy = "~~MNDA";

	/// <summary>
	/// Sets the MODEL DATA Sensor Connection Location field. Will verify against is2g_model_name[] at 0x1De520. 10 char limit
	/// </summary>
	public const string SetModelNameDataConnectionLocation = "~~MNDC";

	/// <summary>
	/// Sets the MODEL DATA Sensor Adapter Type field. Will verify against is2g_model_name[] at 0x1De520, and model_data_word. 10 char limit
	/// </summary>
	public const string SetModelNameDataAdapterType = "~~MNDT";

	/// <summary>
	/// Sets the model name 'base' value. Can be up to 80 characters (with a string length limit of 150 characters). CERTIFIED 10x-PSIA/D-REB/CE? needs to be in the first additional model name section, otherwise it doesn't appear on the screen
	/// </summary>
	public const string SetModelBaseName = "~~MNBM";

	/// <summary>
	/// Reverts the stored model name back to what it originally was
	/// </summary>
	public const string RevertModelName = "~~RMN";

	/// <summary>
	/// Reboot the gauge<br/>
	/// Example: ~~RESET
	/// </summary>
	public const string ResetGauge = "~~RESET";

	/// <summary>
	/// Sets the value of OPT, unknown what this represents<br/>
	/// Example: ~~OPT-7.2042e+15
	/// </summary>
	public const string SetOverloadThreshold = "~~OPT";

	/// <summary>
	/// Puts the gauge into bootloader mode<br/>
	/// Example: !BOOT<br/>
	/// Response: ?ACKBOOT<br/>
	/// Communications over
	/// </summary>
	public const string PutInBootloaderMode = "!BOOT";
}
