/*
 * A CommunicationException whose message comes from an ECommandException code. The constructor
 * maps each listed code to a fixed text, and the Message override returns that text. Any other
 * code makes the constructor throw ArgumentOutOfRangeException instead of building the exception.
 */
using RALMEFEN.Jallatix.Devices.Enums;

namespace RALMEFEN.Jallatix.Devices.Exception
{
    public class CommandException : CommunicationException
    {
        private readonly string _commandException;

        /// <summary>
        /// Falls back to the base message only when no text was stored.
        /// </summary>
        public override string Message
        {
            get
            {
                if (string.IsNullOrEmpty(_commandException))
                {
                    return base.Message;
                }
                return _commandException;
            }
        }
        /// <summary>
        /// Uses the parameterless base constructor, so the base message is the framework default.
        /// </summary>
        public CommandException(ECommandException commandException)
        {
            switch (commandException)
            {
                case ECommandException.Unknown:
                    _commandException = "Unknown Command";
                    break;
                case ECommandException.NotImplemented:
                    _commandException = "Command is not implemented";
                    break;
                case ECommandException.InvalidArgs:
                    _commandException = "Invalid arguments to process the command";
                    break;
                case ECommandException.InvalidCondition:
                    _commandException = "Invalid conditions to process the command";
                    break;
                case ECommandException.NoPermission:
                    _commandException = "Do not have permission to execute the command";
                    break;
                case ECommandException.General:
                    _commandException = "General error";
                    break;
                case ECommandException.CRC:
                    _commandException = "Invalid CRC";
                    break;
                case ECommandException.FileAccess:
                    _commandException = "Cannot access the file";
                    break;
                case ECommandException.NotSupported:
                    _commandException = "Command not supported";
                    break;
                default:
                    // Reached by values without a case, for example a number cast to
                    // ECommandException, so adding an enum member needs a matching case here.
                    throw new System.ArgumentOutOfRangeException(nameof(commandException), commandException, null);
            }
        }
    }
}
