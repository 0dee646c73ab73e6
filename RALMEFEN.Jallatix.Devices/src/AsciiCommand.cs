/*
 * Builds text commands, sends them over a shared communication channel and collects the replies.
 * The builder merges an optional parameter into the argument array and creates a command. The
 * command's constructor looks up the attribute that matches the access type (get, set or clear)
 * and puts the attribute's format string in place of the enum value. Executing locks the channel,
 * flushes it and writes the formatted text. It can then read an acknowledgement line and, for get
 * access, one or more reply lines into an AsciiResponse, and it repeats the whole exchange up to
 * three more times. Failures are logged and show up only as an incomplete response, not as
 * exceptions.
 */
using System.Text;
using NLog;
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using Logger = NLog.Logger;

namespace RALMEFEN.Jallatix.Devices
{
    public class AsciiCommand<T> : DeviceCommand, ICommandExecute<ICommunication> where T : Enum
    {
        private ICommunication _communication;
        private EAccess _accessType;
        /// <summary>
        /// Stays null until Build finds an attribute for the access type. Execute dereferences it
        /// for HasAck, HasEOF and TypeCodes.
        /// </summary>
        private CommandAttribute? _cmdAttribute = null;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public IResponse Execute(ICommunication param) { return Execute(param, false); }

        /// <summary>
        /// A failed flush is only logged, so a stale buffer never stops the command from being
        /// sent.
        /// </summary>
        private void Flush()
        {
            try
            {
                _communication.Flush();
            }
            catch (System.Exception e)
            {
                Logger.Debug(e, "Error while flushing the buffer");
            }
        }

        /// <summary>
        /// Reads whole lines until the latest line contains one of the markers, or until three
        /// reads in a row fail; any successful read resets that count. After a failed read, the
        /// marker test still uses the previous line. Example: the lines "12.5" and "EOF" build
        /// "12.5", line break, "EOF", line break. Removing EOF and trimming the trailing line
        /// breaks then returns "12.5".
        /// </summary>
        private string ReadTillValue(bool replaceEofWithEmptyString, bool replaceLastNewLine, params string[] value)
        {
            StringBuilder builder = new StringBuilder();
            var trials = 3;
            var readData = string.Empty;
            do
            {
                try
                {
                    readData = _communication.ReadLine();
                    builder.AppendLine(readData.TrimEnd('\0'));
                    trials = 3;
                }
                catch (System.Exception e)
                {
                    trials--;
                    Logger.Debug(e, "Couldn't fetch the value");
                }
            } while (!value.Any(p => readData.Contains(p)) && trials > 0);

            if (replaceEofWithEmptyString)
            {
                // The first replace drops the marker together with the line break that AppendLine
                // added. The second catches any marker left without that exact break.
                builder = builder.Replace("EOF\r\n", string.Empty);
                builder = builder.Replace("EOF", string.Empty);
            }

            if (replaceLastNewLine)
            {
                return builder.ToString().TrimEnd(new[] { '\n', '\r' });
            }

            return builder.ToString();
        }

        /// <summary>
        /// An access value outside Get, Set and Clear, or a failed lookup, ends as CommandException
        /// NotSupported because the catch wraps every exception. If no attribute is found, Command
        /// keeps the enum value itself.
        /// </summary>
        private void Build(T command, EAccess access, object[]? data)
        {
            Command = command;
            Data = data;
            _accessType = access;
            try
            {
                switch (_accessType)
                {
                    case EAccess.Get:
                        _cmdAttribute = command.GetAttributeOfType<T, GetCommandAttribute>();
                        break;
                    case EAccess.Set:
                        _cmdAttribute = command.GetAttributeOfType<T, SetCommandAttribute>();
                        break;
                    case EAccess.Clear:
                        _cmdAttribute = command.GetAttributeOfType<T, ClearCommandAttribute>();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(access), access, null);
                }

                if(_cmdAttribute != null)
                {
                    // A null Command on the attribute leaves Command null, which Execute treats as
                    // nothing to send.
                    Command = _cmdAttribute.Command?.ToString();
                }
            }
            catch (System.Exception e)
            {
                Logger.Debug(e, $"{command}-{access} not supported");
                throw new CommandException(ECommandException.NotSupported);
            }
        }

        public IResponse Execute(ICommunication communication, bool flush)
        {
            var response = new AsciiResponse(null, this);
            try
            {
                if (!string.IsNullOrEmpty(Command?.ToString()))
                {
                    // Locking on the passed channel object stops concurrent commands on it from
                    // interleaving their writes and reads.
                    lock (communication)
                    {
                        Flush();
                        var ackRetry = 3;
                        // Without an acknowledgement the exchange counts as acknowledged from the
                        // start. So a set or clear stops after the first write, and a get repeats
                        // only when reading its reply fails.
                        var acknowledged = !_cmdAttribute!.HasAck;
                        var whileEnds = false;

                        // SafeGet falls back to an empty string when formatting throws. When Data
                        // is an object array it is formatted again directly, so a format error
                        // there goes to the outer catch.
                        var executeCommand = ExtendedMeasuringDeviceBase.SafeGet(() => string.Format(Command!.ToString()!, Data), string.Empty);
                        if (Data is object[] objData)
                        {
                            executeCommand = string.Format(Command!.ToString()!, objData);
                        }

                        // The test ackRetry-- > 0 is evaluated with 3, 2, 1 and then 0, so the
                        // body runs at most four times.
                        do
                        {
                            Logger.Debug("Writing " + executeCommand);
                            _communication.Write(executeCommand);
                            Thread.Sleep(25);

                            if (_cmdAttribute.HasAck)
                            {
                                try
                                {
                                    var ackRes = _communication.ReadLine();
                                    Thread.Sleep(25);
                                    // A line with "A,0" marks acknowledgement and one with "N,0" a
                                    // refusal. Acknowledged is false only for a refusal without
                                    // "A,0", so an unrecognized line still reports true while the
                                    // loop writes again.
                                    acknowledged = ackRes.Contains("A,0");
                                    whileEnds = ackRes.Contains("N,0");
                                    response.Acknowledged = acknowledged || !whileEnds;
                                    Logger.Debug($"Received ACK: {acknowledged}, NACK:{whileEnds}");
                                }
                                catch (System.Exception ex)
                                {
                                    Logger.Debug(ex, $"Couldn't read the ackowledgement for {executeCommand}. Pending Retry: {ackRetry}");
                                }
                            }

                            Logger.Debug($"{Command} executed with ACK: {acknowledged}, NACK:{whileEnds}");

                            if (_accessType == EAccess.Get)
                            {
                                try
                                {
                                    // There is one read per type code. With three codes, three
                                    // replies are joined, each followed by a space, as "a b c ".
                                    // With no codes or one code, a single reply is read with no
                                    // separator.
                                    int len = _cmdAttribute.TypeCodes?.Length ?? 1;
                                    string val = len > 1 ? " " : string.Empty;
                                    StringBuilder responseBuilder = new StringBuilder();
                                    do
                                    {
                                        responseBuilder.Append(_cmdAttribute.HasEOF ? ReadTillValue(true, true, "EOF").Trim() : _communication.ReadLine().Trim(new[] { '\n', '\r', '\0' }));
                                        responseBuilder.Append(val);
                                    } while (--len > 0);

                                    // The response is replaced on each get attempt, so it holds
                                    // the data of the last attempt.
                                    response = new AsciiResponse(responseBuilder.ToString(), this);
                                    if (executeCommand.Contains("RTP!") || executeCommand.Contains("RCP!"))
                                    {
                                        Logger.Debug($"Data Received for {executeCommand} is {response.Data}");
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Logger.Debug(ex, $"Couldn't read the data for {executeCommand}. Pending Retry: {ackRetry}");
                                    // Clearing acknowledged makes a failed reply read send the
                                    // command again.
                                    acknowledged = false;
                                }
                            }

                            if (acknowledged)
                            {
                                break;
                            }
                        } while (ackRetry-- > 0);

                        return response;
                    }
                }

                // This is thrown inside the try, so an empty Command is only logged and the caller
                // receives the blank response.
                throw new CommandException(ECommandException.InvalidArgs);
            }
            catch (System.Exception e)
            {
                Logger.Debug(e, $"Error while executing the command - {Command}");
            }

            return response;
        }

        internal AsciiCommand(ICommunication communication, T command, EAccess accessMode, object[]? data = null)
        {
            _communication = communication;
            Build(command, accessMode, data);
        }
    }

    /// <summary>
    /// Creates AsciiCommand instances bound to the device's channel and runs only commands of the
    /// same enum type; any other command throws NotSupported.
    /// </summary>
    public class AsciiCommandBuilder<T> : ICommandBuilder, ICommandExecute<ICommand> where T : Enum
    {
        private readonly ICommunication _communication;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public IResponse Execute(ICommand command)
        {
            return Execute(command, false);
        }

        public IResponse Execute(ICommand command, bool flush)
        {
            if (command is AsciiCommand<T> cmd)
            {
                return cmd.Execute(_communication, flush);
            }

            throw new CommandException(ECommandException.NotSupported);
        }

        /// <summary>
        /// The optional parameter becomes the only argument when data is empty. Otherwise it is
        /// appended and the whole array is reversed: [a, b] with p gives [p, b, a], so p fills slot
        /// {0}. The cast to T throws, uncaught, when command is not a T.
        /// </summary>
        public ICommand Build(object command, EAccess access, object[]? data, object? optionalParam)
        {
            if (optionalParam != null)
            {
                if (data == null || !data.Any())
                {
                    data = new[] { optionalParam };
                }
                else if (data.Any())
                {
                    try
                    {
                        data = data.ToList().Append(optionalParam).Reverse().ToArray();
                    }
                    catch (System.Exception e)
                    {
                        Logger.Error(e, $"Error occured while building the {command} for {access}");
                    }
                }
            }

            return new AsciiCommand<T>(_communication, (T)command, access, data);
        }

        public AsciiCommandBuilder(ExtendedMeasuringDeviceBase measuringDeviceBase)
        {
            // _communication stays null when the device does not implement ICommunicationInfo.
            if (measuringDeviceBase is ICommunicationInfo info)
            {
                _communication = info.Communication;
            }
        }
    }
}
