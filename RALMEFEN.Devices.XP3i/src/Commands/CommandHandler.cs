/*
 * Wraps a text command protocol for a pressure gauge. Query methods send "?" commands and turn the
 * replies into strings, numbers, dates, flags or lists. Setters send "!" commands and report a
 * CommandResponse whose Success is true only when the trimmed reply is exactly "A,0". "~~"
 * commands change model, unit and reset settings, and FactoryKeyManager sends an unlock command on
 * creation and a lock command on disposal. Most methods catch every exception, log it and return a
 * fixed fallback value, while the generic and factory methods throw DeviceException instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Device.Net.Exceptions;
using NLog;
using ServiceStack;
using Exception = System.Exception;
using RALMEFEN.Communication;
using RALMEFEN.Devices.XP3i.Models;
using RALMEFEN.Devices.XP2i;

namespace RALMEFEN.Devices.XP3i.Commands
{
    /// <summary>
    /// Every call goes through the injected CommonDeviceCommunication; the separate ICommunication
    /// is only passed along to NumberResponses. The handler holds no device state of its own, so
    /// each call reads or writes the gauge directly.
    /// </summary>
    public class CommandHandler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ICommunication _communication;
        private readonly CommonDeviceCommunication _commonDeviceCommunication;
        /// <summary>
        /// A writable copy of the invariant culture, used for the parsing in the query methods. Its
        /// calendar is set once in the constructor and never changed afterwards.
        /// </summary>
        private CultureInfo _cultureInfo;

        public CommandHandler(ICommunication communication, CommonDeviceCommunication deviceCommunication)
        {
            // InvariantCulture is read-only, so it is cloned first; setting TwoDigitYearMax on the
            // shared instance would throw InvalidOperationException.
            _cultureInfo = (CultureInfo) CultureInfo.InvariantCulture.Clone();
            // With a maximum of 2099, every two-digit year yy is read as 20yy, so "99" becomes
            // 2099 instead of 1999 when a reply uses a short year format.
            _cultureInfo.Calendar.TwoDigitYearMax = 2099;
            _communication = communication;
            _commonDeviceCommunication = deviceCommunication;
        }

        public string ModelNumber()
        {
            try
            {
                // Returns whatever SendCommandToDevice hands back, unparsed; any exception becomes
                // the fixed text "WrongModel#".
                return _commonDeviceCommunication.SendCommandToDevice("?MOD");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return "WrongModel#";
            }
        }

        public string SerialNumber()
        {
            try
            {
                // The serial number comes back over two lines. Each line is trimmed and the lines
                // are joined with nothing between them, so " 12 " and "345" give "12345".
                string serialNumberRaw = _commonDeviceCommunication.SendCommandWithSimpleMultiLineResponse("?SN#", numberOfLines: 2)
                    .ConvertAll(x => x.Trim()).Join(string.Empty);
                Logger.Info("Command:?SN#.Response:" + serialNumberRaw);
                return serialNumberRaw;

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // This placeholder is returned on any failure, so callers cannot tell it apart
                // from a gauge whose serial really is "00000" without checking the log.
                return "00000";
            }
        }

        public string FirmWareVersion()
        {
            try
            {
                return _commonDeviceCommunication.SendCommandToDevice("?VEX");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return "0.0.0";
            }
        }

        public string HardwareVersion()
        {
            try
            {
                return _commonDeviceCommunication.SendCommandToDevice("?VHW");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return "00";
            }
        }

        /// <summary>
        /// Returns null when the reply is null or empty, the parsed date when parsing succeeds, and
        /// DateTime.MaxValue after any exception, including a reply that neither parse accepts.
        /// </summary>
        public DateTime? GetCalibrationDate()
        {
            string calDate = "";
            try
            {
                calDate = _commonDeviceCommunication.SendCommandToDevice("?CDT");

                if (calDate.IsNullOrEmpty())
                {
                    return null;
                }
                // The MM-dd-yy form is tried first. With the culture set above, a reply "12-31-30"
                // gives December 31 of 2030, not 1930.
                if (DateTime.TryParseExact(calDate,"MM-dd-yy", _cultureInfo, DateTimeStyles.None, out var dateGained))
                {
                    return dateGained;
                }
                // Any other layout goes through a general parse with the same culture. A
                // FormatException here ends in the catch and the MaxValue result.
                return DateTime.Parse(calDate, _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error($"Could not get calibration date.Response:{calDate}. {e}");
                return DateTime.MaxValue;
            }
        }

        /// <summary>
        /// Unlike GetCalibrationDate there is no fixed format to try first. A parse failure returns
        /// DateTime.MinValue rather than MaxValue, and an empty reply returns null.
        /// </summary>
        public DateTime? GetCalibrationDueDate()
        {
            try
            {
                var calDueDate = _commonDeviceCommunication.SendCommandToDevice("?CDDT");
                if (calDueDate.IsNullOrEmpty())
                {
                    return null;
                }

                return DateTime.Parse(calDueDate, _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Computes the warning period in whole days as the distance between the stored warning
        /// date and the due date. The due date is re-queried here rather than taken from
        /// GetCalibrationDueDate.
        /// </summary>
        public int GetCalibrationWarningPeriod()
        {
            try
            {
                var calWarningDate = _commonDeviceCommunication.SendCommandToDevice("?CWDT");
                if (calWarningDate.IsNullOrEmpty())
                {
                    return 0;
                }

                // Both dates are parsed with the same culture. If ?CDDT returns an empty reply,
                // the parse on the due date throws and the method returns 0.
                var dateWarning = DateTime.Parse(calWarningDate, _cultureInfo);
                var calDueDate = _commonDeviceCommunication.SendCommandToDevice("?CDDT");
                var dateDue = DateTime.Parse(calDueDate, _cultureInfo);
                // Convert.ToInt32 rounds the double day count to the nearest integer; a warning
                // date 30 days before the due date gives 30.
                var warningPeriod = Convert.ToInt32((dateDue - dateWarning).TotalDays, _cultureInfo);
                // The sign is dropped, so a warning date after the due date still yields a
                // positive period. This matches SetCalibrationWarningDate, which subtracts the
                // period from the due date.
                if (warningPeriod < 0)
                {
                    warningPeriod *= -1;
                }
                Logger.Info($"Cal warning period:{warningPeriod}");
                return warningPeriod;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0;
            }
        }

        /// <summary>
        /// Maps the device state to 0 for none, 1 for ALT, 2 for CONST and 3 for BOOT. This is the
        /// same numbering SetCalibrationWarningType accepts.
        /// </summary>
        public int GetCalibrationWarningType()
        {
            try
            {
                var calWarningEnabled = _commonDeviceCommunication.SendCommandToDevice("?CM");
                // "NCM" means the warning is switched off, so ?CS is not queried at all. Any other
                // reply, including an empty one, moves on to the style query.
                if (calWarningEnabled == "NCM")
                {
                    return 0;
                }

                // An unrecognised style string falls to 0, the same value as a disabled warning.
                switch (_commonDeviceCommunication.SendCommandToDevice("?CS"))
                {
                    case "ALT": return 1;
                    case "CONST": return 2;
                    case "BOOT": return 3;
                    default: return 0;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0;
            }
        }

        /// <summary>
        /// These four flag readers have no try/catch, so any exception from NumberResponses reaches
        /// the caller, unlike IsKeypadUserSpanEnabled below.
        /// </summary>
        public bool GetAverageEnabled()
        {
            return _commonDeviceCommunication.NumberResponses(_communication, "?AVG");
        }

        public bool GetRateEnabled()
        {
            return _commonDeviceCommunication.NumberResponses(_communication, "?RATE");
        }

        public bool GetPsvEnabled()
        {
            return _commonDeviceCommunication.NumberResponses(_communication, "?PSV");
        }

        public bool GetPeaksEnabled()
        {
            return _commonDeviceCommunication.NumberResponses(_communication, "?PKS");
        }

        public int GetAverageWindowSize()
        {
            try
            {
                return int.Parse(_commonDeviceCommunication.SendCommandToDevice("?AVS"), _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // On any failure the window size is reported as 2, not 0, so a caller cannot
                // detect a failed read from the value alone.
                return 2;
            }
        }

        public string GetWaterReference()
        {
            try
            {
                return _commonDeviceCommunication.SendCommandToDevice("?H2O");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return string.Empty;
            }
        }

        public string GetMessageStore()
        {
            try
            {
                return _commonDeviceCommunication.SendCommandToDevice("?MSG");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return "WrongMessageStore";
            }
        }

        public int GetAutomaticShutOff()
        {
            try
            {
                // ?AOT is sent only when ?IAO replies exactly "1"; any other reply reports 0
                // without a second round trip. A non-numeric ?AOT reply throws in int.Parse and
                // also yields 0.
                return _commonDeviceCommunication.SendCommandToDevice("?IAO") == "1" ? int.Parse(_commonDeviceCommunication.SendCommandToDevice("?AOT"), _cultureInfo) : 0;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0;
            }
        }

        /// <summary>
        /// Reads the list of units currently switched on. The multi-line read stops at the "EOU"
        /// marker, and CleanListResponse removes the marker and separators.
        /// </summary>
        public List<string> EnabledUnits()
        {
            try
            {
                return CleanListResponse(_commonDeviceCommunication
                    .SendCommandToDeviceWithMultiLineResponse("?GEU",
                        new List<string> {"EOU"}));
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new List<string>();
            }
        }

        /// <summary>
        /// Same shape as EnabledUnits but for the units the gauge can offer. SetEnabledUnit and
        /// SetAvailableUnits both rely on this list, and an empty list is returned on failure.
        /// </summary>
        public List<string> AvailableUnits()
        {
            try
            {
                return CleanListResponse(_commonDeviceCommunication
                    .SendCommandToDeviceWithMultiLineResponse("?GAU",
                        new List<string> {"EOU"}));
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new List<string>();
            }
        }

        private static List<string> CleanListResponse(string response)
        {
            // Splits on CRLF, commas, spaces and the literal "EOU" and drops empty pieces. "PSI,
            // BAR\r\nEOU" becomes the two items PSI and BAR, and an empty reply gives an empty
            // list.
            string[] output = response.Split(new[] {"\r\n", ",", " ", "EOU"}, StringSplitOptions.RemoveEmptyEntries);
            return output.ToList();
        }

        public int GetLoggingInterval()
        {
            try
            {
                return int.Parse(_commonDeviceCommunication.SendCommandToDevice("?DLI"), _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0;
            }
        }

        /// <summary>
        /// Downloads one log file by name. It returns the text with the end marker removed and an
        /// ErrorMessage that is empty unless the device reported an open failure or sent nothing.
        /// </summary>
        public SingleDataLoggerFile GetSingleDataLoggerFileContent(string fileName)
        {
            // The file name follows the command after one space, so "?PDL run1" is sent for the
            // name run1.
            var command = string.Format(_cultureInfo, "{0} {1}", "?PDL", fileName);
            string response = "";
            try
            {
                Logger.Info("Getting data for log file:" + command);
                // Reading stops at the first of the three terminator strings. The extra arguments
                // are passed through unchanged to SendCommandToDeviceWithMultiLineResponse,
                // including the long 360000 value used for large files.
                response = _commonDeviceCommunication
                    .SendCommandToDeviceWithMultiLineResponse(command,
                        new List<string> {"Stop", "End of File", "Issue opening the file"}, false,
                        360000, 500, true);
                // Only the "End of File" marker is removed. "Stop" and the open-failure text stay
                // in FileData.
                response = response.Replace("End of File", string.Empty);

                // The error test looks for the open-failure phrase followed by a period. An empty
                // payload also counts as an error even when the transfer itself raised nothing.
                return new SingleDataLoggerFile
                {
                    FileData = response,
                    ErrorMessage = response.Contains("Issue opening the file.") || response.IsNullOrEmpty()
                        ? "Command " + command + ".Response:" + response
                        : ""
                };
            }
            catch (Exception e)
            {
                Logger.Error($"Error while getting data from a single log file Response:{response}.{e}");
                return new SingleDataLoggerFile
                {
                    FileData = "", //lets return empty file
                    ErrorMessage = e.ToString()
                };
            }
        }

        public bool IsDataLoggerEnabled()
        {
            try
            {
                bool dataLoggerEnabled = false;
                // The 10 passed here is forwarded as the second argument of SendCommandToDevice.
                // The gauge counts as enabled only when the reply contains the exact phrase, so a
                // partially enabled logger reports false.
                if (_commonDeviceCommunication
                    .SendCommandToDevice("?DLF", 10)
                    .Contains("DataLogger - Fully Enabled"))
                {
                    dataLoggerEnabled = true;
                }

                return dataLoggerEnabled;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Reads the number of displayed decimal digits that SetResolution writes with !MDD; a
        /// non-numeric reply gives 0.
        /// </summary>
        public int Resolution()
        {
            try
            {
                return int.Parse(_commonDeviceCommunication.SendCommandToDevice("?MDD"), _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0;
            }
        }

        /// <summary>
        /// The reply is returned as raw text. On failure a readable error sentence is returned in
        /// the same string, so callers compare against it rather than checking for null.
        /// </summary>
        public string LoggingType()
        {
            try
            {
                return _commonDeviceCommunication.SendCommandToDevice("?DLT", 10);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return "Failed getting record type";
            }
        }

        public List<string> RunTags()
        {
            var runningTags = new List<string>();
            try
            {
                // The whole reply is split and materialised by ToArray before the loop adds
                // anything. Any exception therefore leaves the list empty. TrimEnd removes only
                // trailing spaces, so "A, B" yields "A" and " B".
                foreach (var sValue in _commonDeviceCommunication.SendCommandToDevice("?DRT").Split(new []{','},StringSplitOptions.RemoveEmptyEntries).Select(sValue => sValue.TrimEnd()).ToArray())
                {
                    runningTags.Add(sValue);
                }

                return runningTags;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return runningTags;
            }
        }

        /// <summary>
        /// Reads the rate averaging window, returning 0 both for a disabled rate mode and for any
        /// failure.
        /// </summary>
        public int GetAverageWindowSizeRate()
        {
            try
            {
                var raw = _commonDeviceCommunication.SendCommandToDevice("?RAS");
                // A reply containing "X,12" is the device's refusal, logged as rate mode off or a
                // gauge without dual display, and is reported as 0 instead of being parsed.
                if (raw.Contains("X,12"))
                {
                    Logger.Error("Rate mode is disabled or gauge is not DD(dual display)");
                    return 0;
                }

                return Convert.ToInt32(raw, _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0;
            }
        }

        public double ZeroLimit()
        {
            try
            {
                // The invariant-based culture means a reply like "0.5" parses with a dot decimal
                // separator whatever the machine's locale; a failure yields 0.0.
                return Convert.ToDouble(_commonDeviceCommunication.SendCommandToDevice("?SZL"), _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0.0;
            }
        }

        public double UserSpan()
        {
            try
            {
                // The explicit 0 is the timeout argument also used by the SendCommand helpers; 0.0
                // is returned when the reply cannot be converted.
                return Convert.ToDouble(_commonDeviceCommunication.SendCommandToDevice("?SUS", 0), _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0.0;
            }
        }

        public double UserOffset()
        {
            try
            {
                return double.Parse(_commonDeviceCommunication.SendCommandToDevice("?UPO"), _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0.0;
            }
        }

        public double UserFactor()
        {
            try
            {
                return double.Parse(_commonDeviceCommunication.SendCommandToDevice("?UUF"), _cultureInfo);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0.0;
            }
        }

        public int OverPressureCount()
        {
            try
            {
                // TryParse means a non-numeric reply becomes 0 without an exception or log entry.
                // Only a communication failure reaches the catch.
                return int.TryParse(_commonDeviceCommunication.SendCommandToDevice("?OPC"), out var overPressureCounter)
                    ? overPressureCounter
                    : 0;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0;
            }
        }

        /// <summary>
        /// Builds the user unit from three reads in order: ?UUR for resolution, then ?UUF for slope
        /// and ?UPO for offset through UserFactor and UserOffset.
        /// </summary>
        public XP2iConfiguration.PressureUserDefinedUnit UserDefinedUnits()
        {
            try
            {
                // Only a failure here reaches this catch. UserFactor and UserOffset catch their
                // own errors and return 0.0, so the result can hold a real resolution with zero
                // slope or offset.
                var userDefinedResolution = int.Parse(_commonDeviceCommunication.SendCommandToDevice("?UUR"), _cultureInfo);

                return new XP2iConfiguration.PressureUserDefinedUnit
                {
                    Slope = UserFactor(),
                    Offset = UserOffset(),
                    Resolution = userDefinedResolution
                };
            }
            catch (Exception e)
            {
                Logger.Error($"Could not read user defined units. {e}");
                // On failure every property of the returned unit keeps its default value, which
                // SetUserDefinedUnit would then skip where those properties are null.
                return new XP2iConfiguration.PressureUserDefinedUnit();
            }
        }

        public bool IsUserConfigLocked()
        {
            bool isUnlocked=false;
            try
            {
                var status = _commonDeviceCommunication.SendCommandToDevice("?ICL");
                // Returns true only for an exact "1" reply. Failures are logged and read as false.
                if (status == "1")
                {
                    //locked
                    isUnlocked = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
               //ignore
            }
            return isUnlocked;
        }

        /// <summary>
        /// Returns the stored device name, or an empty string after a logged failure.
        /// </summary>
        public string GetUserDefinedName()
        {
            try
            {
                return _commonDeviceCommunication.SendCommandToDevice("?UDN");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                //ignore
            }

            return string.Empty;
        }

        public bool IsKeypadUserSpanEnabled()
        {
            try
            {
                // Wrapped in try/catch, so a failing read reports false instead of throwing as the
                // four flag readers above do.
                return _commonDeviceCommunication.NumberResponses(_communication, "?KUS");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Formats "command parameter" with the invariant culture, so 1.5 is sent as "1.5". A null
        /// parameter leaves a trailing space, as in "!AOT ".
        /// </summary>
        private string ToCommand(string command, object parameter) =>
            string.Format(CultureInfo.InvariantCulture, "{0} {1}", command, parameter);

        /// <summary>
        /// Convenience overload that builds the command text with ToCommand and then sends it with
        /// the same timeout.
        /// </summary>
        protected (string commandSent, string commandResponse) SendCommand(string command, object parameter,
            int timeout = 0)
        {
            return SendCommand(ToCommand(command, parameter), timeout);
        }

        /// <summary>
        /// Returns the exact text sent with the reply. The log entry shows the raw reply, while the
        /// caller gets it trimmed, which is what ValidateCommand compares.
        /// </summary>
        protected (string commandSent, string commandResponse) SendCommand(string command, int timeout = 0)
        {
            var responseForCurve = _commonDeviceCommunication.SendCommandToDevice(command, timeout);
            Logger.Trace("Sending command {0} and getting response {1}", command,
                responseForCurve);
            return (command, responseForCurve.Trim());
        }

        public CommandResponse SetMessageStore(string message)
        {
            // commandSent and response stay empty when SendCommand throws, because the tuple is
            // assigned only after it returns. FailedCommand then reports an empty command.
            var commandSent = "";
            string response = "";
            try
            {
                (commandSent, response) = SendCommand("!MSG", message);
                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Message store", e);
            }
        }

        /// <summary>
        /// A null time is still sent, as "!AOT " with nothing after it, and the reply decides
        /// Success.
        /// </summary>
        public CommandResponse SetAutomaticShutoff(int? time)
        {
            var commandSent = "";
            string response = "";

            try
            {
                (commandSent, response) = SendCommand("!AOT", time);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Auto shut off", e);
            }
        }

        /// <summary>
        /// A value of 0 sends only !NCM. Any other value sends !YCM and then !CS with the style
        /// name.
        /// </summary>
        public CommandResponse SetCalibrationWarningType(int? warning)
        {
            var commandSent = "";
            try
            {
                string response = "";

                if (warning == 0)
                {
                    (commandSent, response) = SendCommand("!NCM");
                }
                else
                {
                    (commandSent, response) = SendCommand("!YCM");
                    // Values other than 1, 2 or 3 give an empty style, so "!CS " is sent with no
                    // name.
                    var warningType = warning switch
                    {
                        1 => "ALT",
                        2 => "CONST",
                        3 => "BOOT",
                        _ => ""
                    };
                    (commandSent, response) = SendCommand("!CS", warningType);
                }

                // Success and Response reflect only the last command sent. A failed !YCM reply is
                // overwritten by the !CS reply and not reported.
                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "cal warning type", e);
            }
        }

        public CommandResponse SetPeaks(bool? enablePeaks)
        {
            var commandSent = "";

            try
            {
                string response = "";
                // With a null argument nothing is sent, response stays "" and ValidateCommand
                // fails, so the result is Success false with an empty command.
                if (enablePeaks != null)
                {
                    if (enablePeaks == true)
                    {
                        (commandSent, response) = SendCommand("!PKS");
                    }
                    else
                    {
                        (commandSent, response) = SendCommand("!NPK");
                    }
                }

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Peaks", e);
            }
        }

        /// <summary>
        /// Uses the SendCommandToDevice overload that takes the flag itself. The reported Command
        /// is the bare "!AVG" without any argument.
        /// </summary>
        public CommandResponse SetAverageEnabled(bool? enableAverage)
        {
            string command = "!AVG";
            string configName = "Average enabled";
            try
            {
                Logger.Info($"Enable average? {enableAverage}");
                var response = _commonDeviceCommunication.SendCommandToDevice(command, 0, enableAverage, true);

                return new CommandResponse {Command = command, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(command, configName, e);
            }
        }

        public CommandResponse SetPsv(bool? enablePsv)
        {
            string command = "!PSV";
            string configName = "PSV mode";
            try
            {
                // Same pattern as SetAverageEnabled: the nullable flag is handed to
                // SendCommandToDevice unchanged and only the reply is checked.
                var response = _commonDeviceCommunication.SendCommandToDevice(command, 0, enablePsv, true);

                return new CommandResponse {Command = command, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(command, configName, e);
            }
        }

        /// <summary>
        /// The window size is appended as text; the reply is not compared with GetAverageWindowSize
        /// afterwards.
        /// </summary>
        public CommandResponse SetAverageWindowSize(int? averageWindow)
        {
            var commandSent = "";
            string response = "";

            try
            {
                (commandSent, response) = SendCommand("!AVS", averageWindow);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "AVG window size", e);
            }
        }

        public CommandResponse SetRateEnabled(bool? enableRate)
        {
            string command = "!RATE";
            string configName = "Rate mode";
            try
            {
                var response = _commonDeviceCommunication.SendCommandToDevice(command, 0, enableRate, true);

                return new CommandResponse {Command = command, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(command, configName, e);
            }
        }

        /// <summary>
        /// Writes the value that GetAverageWindowSizeRate reads back with ?RAS.
        /// </summary>
        public CommandResponse SetAverageRateWindowSize(int? averageRateWindow)
        {
            var commandSent = "";
            string response = "";

            try
            {
                (commandSent, response) = SendCommand("!RAS", averageRateWindow);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "AVG RATE window size", e);
            }
        }

        /// <summary>
        /// Writes the calibration date in yyyyMMdd form, while the readers accept MM-dd-yy or a
        /// general parse of what the device sends back.
        /// </summary>
        public CommandResponse SetCalibrationDate(DateTime userCalDate)
        {
            try
            {
                Logger.Info("Setting cal date");
                // The date is rendered with eight digits, so the first day of a month is sent with
                // a leading zero in the month and day fields, and time of day is dropped.
                var command = $"{"!CDT"} {userCalDate:yyyyMMdd}";
                (string commandSent, string response) = SendCommand(command);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand("!CDT", "Calibration date", e);
            }
        }

        /// <summary>
        /// Same shape as SetCalibrationDate: the due date is sent in yyyyMMdd form and only the
        /// "A,0" reply decides Success.
        /// </summary>
        public CommandResponse SetCalibrationDueDate(DateTime userDueDate)
        {
            try
            {
                var command = $"{"!CDDT"} {userDueDate:yyyyMMdd}";
                (string commandSent, string response) = SendCommand(command);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand("!CDDT", "Calibration due date", e);
            }
        }

        /// <summary>
        /// The warning date is derived from the due date already on the device, so the due date
        /// must be written before this is called.
        /// </summary>
        public CommandResponse SetCalibrationWarningDate(int? warningPeriod)
        {
            string commandSent = "";

            try
            {
                string response;
                (commandSent, response) = SendCommand("?CDDT");
                // With no due date stored, nothing is written and Success is true, with no Command
                // or Response filled in.
                if (response.IsNullOrEmpty())
                {
                    Logger.Info("There is not cal due date set on device.Can't set cal warning date.");
                    return new CommandResponse {Success = true};
                }

                // This parse uses the plain invariant culture, not the copy with TwoDigitYearMax
                // set. An unparsable reply throws and ends in FailedCommand with "?CDDT" as the
                // command.
                var dateDue = DateTime.Parse(response, CultureInfo.InvariantCulture);
                // A null period makes Value throw InvalidOperationException, which also ends in
                // FailedCommand. A period of 30 places the warning date 30 days before the due
                // date.
                var dateWarning = dateDue.AddDays(-warningPeriod.Value);

                // The difference is recomputed only for the log line and equals the period for
                // whole-day inputs.
                var warningDateDifferenceInDays = Convert.ToInt32((dateDue - dateWarning).TotalDays);
                Logger.Info($"Setting cal WARNING date.Cal due date:{dateDue}, Cal warning date:{dateWarning}. Difference:{warningDateDifferenceInDays} days");

                // Only the !CWDT reply decides Success; the ?CDDT reply is not validated.
                var command = $"{"!CWDT"} {dateWarning:yyyyMMdd}";
                (string warningCommandSent, string warningResponse) = SendCommand(command);

                return new CommandResponse {Command = warningCommandSent, Response = warningResponse, Success = ValidateCommand(warningResponse)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Calibration warning date", e);
            }
        }

        /// <summary>
        /// The interval is sent as given; GetLoggingInterval reads it back with ?DLI.
        /// </summary>
        public CommandResponse SetLoggingInterval(int? interval)
        {
            var commandSent = "";
            string response = "";
            try
            {
                (commandSent, response) = SendCommand("!DLI", interval);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Logging interval", e);
            }
        }

        public CommandResponse SetResolution(int? resolutionDigits)
        {
            var commandSent = "";
            string response = "";

            try
            {
                (commandSent, response) = SendCommand("!MDD", resolutionDigits);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Resolution", e);
            }
        }

        public CommandResponse SetLoggingType(string loggingType)
        {
            var commandSent = "";
            string response = "";

            try
            {
                (commandSent, response) = SendCommand("!DLT", loggingType);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Logging type", e);
            }
        }

        public CommandResponse SetRunTags(List<string> runTags)
        {
            // This join runs outside the try, so a null list throws to the caller instead of
            // producing a failed CommandResponse. Tags ["A","B"] are sent as "!DRT A,B".
            string tags = string.Join(",", runTags.ToArray());
            string commandSent = "", response = "";
            try
            {
                (commandSent, response) = SendCommand("!DRT", tags);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Run tags", e);
            }
        }

        /// <summary>
        /// The double is formatted with the invariant culture through ToCommand, so 0.25 is sent as
        /// "0.25".
        /// </summary>
        public CommandResponse SetZeroLimit(double zero)
        {
            var commandSent = "";
            string response = "";

            try
            {
                (commandSent, response) = SendCommand("!SZL", zero);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Zero limit", e);
            }
        }

        /// <summary>
        /// The third argument, 1000, becomes the timeout passed to SendCommandToDevice, unlike the
        /// 0 default used by most setters.
        /// </summary>
        public CommandResponse SetUserSpan(double? userSpan)
        {
            var commandSent = "";
            string response = "";

            try
            {
                (commandSent, response) = SendCommand("!SUS", userSpan, 1000);

                return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "User Span", e);
            }
        }

        /// <summary>
        /// Unlike the other setters this one catches nothing. Any non-"A,0" reply becomes a
        /// DeviceException naming the sent command and the reply.
        /// </summary>
        public void SetDefaultUnit(string unit)
        {
            (string commandSent, string response) = SendCommand("!SDU", unit);

            if (!ValidateCommand(response))
            {
                throw new DeviceException("Unable to set default unit - " + commandSent + " returned " + response);
            }
        }

        /// <summary>
        /// Enables exactly the requested units by sending !SEU for each and then !DEU for every
        /// available unit that was not enabled. When the counts match, a single !TAEU is sent
        /// instead.
        /// </summary>
        public CommandResponse SetEnabledUnit(List<string> unitsToEnable)
        {
            var commandSent = "";
            string response = "";

            try
            {
                List<string> availableUnits = AvailableUnits();
                // Only the counts are compared, not the names. If AvailableUnits fails and returns
                // an empty list, an empty request also matches and !TAEU is sent.
                if (unitsToEnable.Count == availableUnits.Count)
                {
                    (commandSent, response) = SendCommand("!TAEU");
                    return new CommandResponse {Command = commandSent, Response = response, Success = ValidateCommand(response)};
                }

                var errorMessage = "";
                // With available [PSI, BAR, KPA] and a request [psi, bar], each !SEU that succeeds
                // removes its match, so only KPA is left to disable.
                foreach (string unit in unitsToEnable)
                {
                    (commandSent, response) = SendCommand("!SEU", unit);
                    if (ValidateCommand(response))
                    {
                        //dynamically update this list as it is updated
                        var found = availableUnits.SingleOrDefault(u => u.Equals(unit, StringComparison.OrdinalIgnoreCase));
                        if (found != null)
                        {
                            availableUnits.Remove(found);
                        }
                    }
                    else
                    {
                        errorMessage = $"Could not enable unit command: {"!SEU"} {unit},response:{response}";
                        Logger.Error(errorMessage);
                    }
                }

                // The disable step runs only if every !SEU succeeded, so a partial failure leaves
                // the other available units as they were.
                if (errorMessage.IsNullOrEmpty())
                {
                    DisableUnit(availableUnits);
                }

                // ErrorMessage holds only the last failed unit, and Response is the last !SEU
                // reply, not one from the disable step.
                return new CommandResponse {Command = "!SEU", Response = response, ErrorMessage = errorMessage, Success = errorMessage.IsNullOrEmpty()};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Enabled unit", e);
            }
        }

        /// <summary>
        /// Keeps going after a rejected !DEU and only logs it. An exception stops the loop and is
        /// logged, with nothing reported back to SetEnabledUnit.
        /// </summary>
        private void DisableUnit(List<string> unitsToDisable)
        {
            try
            {
                foreach (var unit in unitsToDisable)
                {
                    (string commandSent, string response) = SendCommand("!DEU", unit);
                    if (!ValidateCommand(response))
                    {
                        Logger.Error("Could not disable unit command:" + commandSent + ", response:" + response);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Writes offset, slope and resolution in that order, skipping any that are null. A unit
        /// with all three null sends nothing and reports Success true.
        /// </summary>
        public CommandResponse SetUserDefinedUnit(XP2iConfiguration.PressureUserDefinedUnit userUnit)
        {
            try
            {
                var errorMessage = "";
                var response = "";
                var commandSent = "";
                // Each failure overwrites errorMessage, so when several writes fail only the last
                // one is reported. Response likewise holds the last reply.
                if (userUnit.Offset.HasValue)
                {
                    (commandSent, response) = SendCommand("!UPO", userUnit.Offset);
                    if (!ValidateCommand(response))
                    {
                        errorMessage = "Failed to set user offset " + commandSent + ". Response:" + response;
                        Logger.Error(errorMessage);
                    }
                }

                if (userUnit.Slope.HasValue)
                {
                    (commandSent, response) = SendCommand("!UUF", userUnit.Slope);
                    if (!ValidateCommand(response))
                    {
                        errorMessage = "Failed to set user slope " + commandSent + ". Response:" + response;
                        Logger.Error(errorMessage);
                    }
                }

                if (userUnit.Resolution.HasValue)
                {
                    (commandSent, response) = SendCommand("!UUR", userUnit.Resolution);
                    if (!ValidateCommand(response))
                    {
                        errorMessage = "Failed to set user resolution " + commandSent + ". Response:" + response;
                        Logger.Error(errorMessage);
                    }
                }

                return new CommandResponse
                {
                    Command = "User unit set commands",
                    ErrorMessage = errorMessage,
                    Response = response, 
                    Success = errorMessage.IsNullOrEmpty()
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand("User units", "user units", e);
            }
        }

        /// <summary>
        /// Accepts only "68F", "60F" and "4C"; any other value sends nothing and leaves commandSent
        /// and response empty.
        /// </summary>
        public CommandResponse SetWaterReference(string waterDensity)
        {
            string commandSent = "", response = "";
            string configName = "Water reference";
            bool success = true;
            try
            {
                switch (waterDensity)
                {
                    case "68F":
                        commandSent = "!68F";
                        response = _commonDeviceCommunication.QueryResponses(commandSent);
                        break;

                    case "60F":
                        commandSent = "!60F";
                        response = _commonDeviceCommunication.QueryResponses(commandSent);
                        break;

                    case "4C":
                        // The device command for 4C carries an underscore, unlike the other two.
                        commandSent = "!_4C";
                        response = _commonDeviceCommunication.QueryResponses(commandSent);
                        break;
                }
                // For an unrecognised input the empty response fails this check, so the result is
                // Success false with an empty Command.
                if (!ValidateCommand(response))
                {
                    Logger.Error("Could not update water reference. Command:" + commandSent + ".Response:" + response);
                    success = false;
                }

                return new CommandResponse
                {
                    Command = commandSent,
                    Response = response,
                    Success = success
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, configName, e);
            }
        }

        /// <summary>
        /// Sends !SCL with the password through QueryResponses. The reported Command is "!SCL"
        /// without the password, and the reply is not copied into the result.
        /// </summary>
        public CommandResponse SetUserPassword(string password)
        {
            var errorMessage = "";
            var commandSent = "!SCL";
            try
            {
                var command = ToCommand(commandSent, password);
                
                // The 0 and "havePassword" arguments are passed through to QueryResponses exactly
                // as the other password methods pass them.
                var response = _commonDeviceCommunication.QueryResponses(command,0,"havePassword");
                if (!ValidateCommand(response))
                {
                    errorMessage = "Could not set user password. Response:" + response;
                    Logger.Error(errorMessage);
                }

                return new CommandResponse
                {
                    Command = commandSent,
                    ErrorMessage = errorMessage,
                    Success = errorMessage.IsNullOrEmpty()
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Set user password", e);
            }
        }

        /// <summary>
        /// Sends !RCL with the password, the same command UnlockConfigSettings uses. Only
        /// ErrorMessage and Success describe the outcome.
        /// </summary>
        public CommandResponse ResetUserPassword(string password)
        {
            var errorMessage = "";
            var commandSent = "!RCL";
            try
            {
                var command = ToCommand(commandSent, password);
                
                var response = _commonDeviceCommunication.QueryResponses(command,0,"havePassword");
                if (!ValidateCommand(response))
                {
                    errorMessage = "Could not reset user password. Response:" + response;
                    Logger.Error(errorMessage);
                }

                return new CommandResponse
                {
                    Command = commandSent ?? "",
                    Success = errorMessage.IsNullOrEmpty(),
                    ErrorMessage = errorMessage
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Reset user password", e);
            }
        }

        /// <summary>
        /// Sends the same !SCL command as SetUserPassword, but with a looser success rule and the
        /// device reply included in the result.
        /// </summary>
        public CommandResponse LockConfigSettings(string password)
        {
            var errorMessage = "";
            var commandSent = "!SCL";
            try
            {
                var command = ToCommand(commandSent, password);
                
                var response = _commonDeviceCommunication.QueryResponses(command,0,"havePassword");
                // An exact "A,0" passes ValidateCommand. The Contains test also accepts a reply
                // holding "A,0" alongside other text, so only a reply without "A,0" anywhere
                // counts as a failure.
                if (!ValidateCommand(response) && !response.Contains("A,0")) //xp3i returns A,0 when locking
                {
                    errorMessage = "Could not lock configuration settings. Response:" + response;
                    Logger.Error(errorMessage);
                }

                return new CommandResponse
                {
                    Command = commandSent,
                    Success = errorMessage.IsNullOrEmpty(),
                    ErrorMessage = errorMessage,
                    Response = response
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "Lock configuration settings", e);
            }
        }

        /// <summary>
        /// Mirrors ResetUserPassword with !RCL but includes the reply in the result. The password
        /// stays out of the reported Command.
        /// </summary>
        public CommandResponse UnlockConfigSettings(string password)
        {
            var errorMessage = "";
            var command = "!RCL";
            try
            {
                var commandWithPassword = ToCommand(command, password);
                var response = _commonDeviceCommunication.QueryResponses(commandWithPassword,0,"havePassword");
                if (!ValidateCommand(response))
                {
                    errorMessage = "Could not unlock configuration settings. Response:" + response;
                    Logger.Error(errorMessage);
                }

                return new CommandResponse
                {
                    Command = command??"",
                    Success = errorMessage.IsNullOrEmpty(),
                    ErrorMessage = errorMessage,
                    Response = response
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(command, "Unlock configuration settings", e);
            }
        }

        /// <summary>
        /// The name is appended after a space, so a name with spaces travels as several words after
        /// "!UDN".
        /// </summary>
        public CommandResponse SetUserDefineName(string userDeviceName)
        {
            var commandSent = "";
            string response = "";
            try
            {
                (commandSent, response) = SendCommand("!UDN", userDeviceName);

                return new CommandResponse
                {
                    Command = commandSent,
                    Response = response,
                    Success = ValidateCommand(response)
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(commandSent, "User defined name", e);
            }
        }

        /// <summary>
        /// Same pattern as SetAverageEnabled: the nullable flag goes to SendCommandToDevice and the
        /// reported Command is the bare "!KUS".
        /// </summary>
        public CommandResponse SetKeypadUserSpan(bool? enableKeypadUserSpan)
        {
            string command = "!KUS";
            try
            {
                var response = _commonDeviceCommunication.SendCommandToDevice(command, 0, enableKeypadUserSpan, true);

                return new CommandResponse {Command = command, Response = response, Success = ValidateCommand(response)};
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return FailedCommand(command, "Keypad user span", e);
            }
        }

        /// <summary>
        /// Uses the local clock, not UTC.
        /// </summary>
        public void SetRtcDate()
        {
            SetRtcDate(DateTime.Now);
        }

        //example 93/8/9
        public void SetRtcDate(DateTime rtcDateTime)
        {
            try
            {
                // Sends the date as six digits, yyMMdd. The reply is not checked, and exceptions
                // are only logged, so the caller gets no signal of failure.
                SendCommand("!DATE", $"{rtcDateTime:yyMMdd}");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public void SetRtcTime()
        {
            SetRtcTime(DateTime.Now);
        }

        /// <summary>
        /// Sends HHmmss in 24-hour form, with the same unchecked reply and log-only error handling
        /// as SetRtcDate.
        /// </summary>
        public void SetRtcTime(DateTime rtcDateTime)
        {
            try
            {
                SendCommand("!TIME", $"{rtcDateTime:HHmmss}");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// A fixed 2000 timeout is used, and anything but an "A,0" reply throws DeviceException
        /// with the sent text and reply.
        /// </summary>
        public void SendGenericCommand(string commandToSend)
        {
            (var commandSent, string response) = SendCommand(commandToSend, 2000);
            if (!ValidateCommand(response))
            {
                throw new DeviceException("Invalid response from command " + commandSent + " - " + response);
            }
        }

        public void SendGenericCommand(string commandToSend, object parameter)
        {
            (var commandSent, string response) = SendCommand(commandToSend, parameter, 2000);
            if (!ValidateCommand(response))
            {
                throw new DeviceException("Invalid response from command " + commandSent + " - " + response);
            }
        }

        /// <summary>
        /// Returns the trimmed reply with no validation; it is meant for query commands whose
        /// replies are data rather than "A,0".
        /// </summary>
        public string GetGenericResponse(string commandToSend)
        {
            (var commandSent, string response) = SendCommand(commandToSend, 2000);

            return response;
        }

        public string GetGenericResponse(string commandToSend, object parameter)
        {
            (var commandSent, string response) = SendCommand(commandToSend, parameter, 2000);

            return response;
        }


        /// <summary>
        /// Enable access to factory settings by temporarily changing state to Factory Access On
        /// This is used in a Using Statement. Example: using (cmd.FactoryUnlock("012345ABC")) {...run commands...}
        /// </summary>
        /// <param name="unlockCode">Bench password for gauge</param>
        /// <returns>IDisposable:FactoryKeyManager to reset state on exit</returns>
        public FactoryKeyManager FactoryUnlock(string unlockCode)
        {
            // The unlock happens in the FactoryKeyManager constructor, so a rejected code throws
            // here and there is no object whose Dispose would relock.
            return new FactoryKeyManager(this, unlockCode);
        }


        /// <summary>
        /// Holds the unlocked state for the lifetime of a using block. Dispose sends the relock
        /// only when CloseWhenDone is still true.
        /// </summary>
        public class FactoryKeyManager : IDisposable
        {
            /// <summary>
            /// Setting this to false before disposal leaves the gauge unlocked after the using
            /// block ends.
            /// </summary>
            public bool CloseWhenDone = true;
            private readonly CommandHandler _handler;

            /// <summary>
            /// Reaches the outer handler's private members directly, which a nested class may do.
            /// The unlock code is sent as "~~UG code" with a 0 timeout.
            /// </summary>
            public FactoryKeyManager(CommandHandler source, string unlockCode)
            {
                _handler = source;
                string response = _handler._commonDeviceCommunication
                    .SendCommandToDevice(_handler.ToCommand("~~UG", unlockCode), 0).Trim();
                // A rejected code throws before construction completes, so no relock command is
                // ever sent for this attempt.
                if (!_handler.ValidateCommand(response))
                    throw new DeviceException("Cannot Unlock Gauge - " + response);
            }

            public void Dispose()
            {
                // The relock reply is ignored, and Dispose never throws because of it.
                if (CloseWhenDone) _handler.SendCommand("~~LG");
            }
        }
        
       
        public void SetDataAccuracy(string accuracy) //SPS,SQA
        {
            // The value is sent unchecked on this side; the trailing comment lists the accepted
            // codes, and a non-"A,0" reply throws.
            string response = SendCommand("~~MNDA", accuracy).commandResponse;
            if (!ValidateCommand(response))
                throw new DeviceException("Setting model accuracy to " + accuracy + " failed - " + response);
        }

        public void SetDataConnection(string position) //FDC,FDP, BDC
        {
            string response = SendCommand("~~MNDC", position).commandResponse;
            if (!ValidateCommand(response))
                throw new DeviceException("Setting model connection to " + position + " failed - " + response);
        }

        public void SetBaseModelName(string baseName) //<p>
        {
            string response = SendCommand("~~MNBM", baseName, 2000).commandResponse; //XP3iLev: <p>, HARP: PGC,PHC,PMC
            if (!ValidateCommand(response))
                throw new DeviceException("Setting base name to " + baseName + " failed - " + response);
        }

        public void SetAdapterType(string type) //BSP,OT:SAE
        {
            string response = SendCommand("~~MNDT", type).commandResponse;
            if (!ValidateCommand(response))
                throw new DeviceException("Setting model adapter to " + type + " failed - " + response);
        }

        /// <summary>
        /// Uses a 2000 timeout. Success is decided by the "A,0" reply like the other model
        /// commands.
        /// </summary>
        public void UpdateModelName()
        {
            string response = SendCommand("~~AMN", 2000).commandResponse;
            if (!ValidateCommand(response))
                throw new DeviceException("Updating model name failed - " + response);
        }

        /// <summary>
        /// Uses a 1000 timeout and the same "A,0" check, throwing DeviceException otherwise.
        /// </summary>
        public void RevertModel()
        {
            string response = SendCommand("~~RMN", 1000).commandResponse;
            if (!ValidateCommand(response))
                throw new DeviceException("Setting reverting model name failed - " + response);
        }

        /// <summary>
        /// Replaces the gauge's available unit list. Every current unit is removed with ~~DAU
        /// first, then each requested unit is added with ~~SAU.
        /// </summary>
        public void SetAvailableUnits(List<string> availableUnits)
        {
            // If reading the current list fails, an empty list comes back and the clearing loop
            // does nothing, so the new units are added on top of the old ones.
            var availUnits = AvailableUnits();
            foreach (var unit in availUnits)
            {
                string response = SendCommand("~~DAU", unit).commandResponse;
                if (!ValidateCommand(response))
                {
                    // On a failed removal PSI is added back before throwing. Its reply is not
                    // checked, and units already removed stay removed.
                    SendCommand("~~SAU", "PSI");
                    throw new DeviceException("Unable to clear available units");
                }
            }

            // Units are added in the order given. A failure part way through adds PSI back and
            // throws, keeping the units added so far.
            foreach (var unit in availableUnits)
            {
                (string commandSent, string response) = SendCommand("~~SAU", unit);
                if (!ValidateCommand(response))
                {
                    SendCommand("~~SAU", "PSI");
                    throw new DeviceException($"Unable to set all units to available - {commandSent} returned {response} ");
                }
            }
        }

        public void resetGauge()
        {
            // Success here is judged by the word "Restarting" in the reply, not by "A,0".
            string response = SendCommand("~~RESET").commandResponse;
            if (!response.Contains("Restarting"))
                throw new DeviceException("Unable top reset gauge - " + response);
        }

        /// <summary>
        /// Marks a failure with Success false and puts the config name and full exception text into
        /// Response. ErrorMessage stays unset.
        /// </summary>
        private CommandResponse FailedCommand(string command, string config, Exception e)
        {
            return new CommandResponse
            {
                Command = command,
                Response = $"Failed to set {config} | {e}",
                Success = false
            };
        }

        //if response is A,0 then it is successful
        private bool ValidateCommand(string response)
        {
            // Only an exact "A,0" after trimming counts as success, so "A,0 OK" fails. A null
            // response throws NullReferenceException, which most setters catch.
            return response.Trim().Equals("A,0");
        }
    }
}
