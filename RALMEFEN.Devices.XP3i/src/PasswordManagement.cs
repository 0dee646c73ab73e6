/*
 * Runs a log deletion on a password-protected device: it unlocks the config settings with the
 * supplied password, deletes one log or all of them through DataLogger, then locks the settings
 * again with the same password. If unlocking fails, the unlock response is returned and nothing is
 * deleted.
 */
using System.Security.Cryptography;
using NLog;
using RALMEFEN.Devices.XP3i.Commands;
using RALMEFEN.Devices.XP3i.Models;
using RALMEFEN.Communication;

namespace RALMEFEN.Devices.XP3i
{
    public class PasswordManagement
    {
        private readonly DataLogger _dataLoggerHandler;
        private readonly CommonDeviceCommunication _deviceCommunication;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The command handler uses a CommonDeviceCommunication created here over the same
        /// communication, while DataLogger uses the one passed in.
        /// </summary>
        public PasswordManagement(ICommunication communication,CommonDeviceCommunication commonDeviceCommunication)
        {
            _deviceCommunication = new CommonDeviceCommunication(communication);
            _dataLoggerHandler = new DataLogger(communication,commonDeviceCommunication);
        }

        public CommandResponse ValidateLogDeletion(PasswordLogDeletion info)
        {
            var commandHandler = new CommandHandler(info.Communication, _deviceCommunication);
            Logger.Info("Device is password protected, need to unlock to do deletion. Attempting to unlock...");
            // A null password is sent as an empty string, and the same value is used to lock
            // again.
            var unlockStatus= commandHandler.UnlockConfigSettings(info.UpdateProperties.Password ?? string.Empty);
            
            if (!unlockStatus.Success)
            {
                Logger.Error("Skipping log deletion");
                return unlockStatus;
            }
             
            bool wasSuccessful;
            string errorMessage;
            if (info.DeleteAll)
            {
                wasSuccessful= _dataLoggerHandler.DeleteAllLogFiles(info.Communication, info.SerialNumber,
                    out errorMessage);
            }
            else
            {
                wasSuccessful= _dataLoggerHandler.DeleteSingleLogFile(info.Communication, info.LogFile, info.SerialNumber,
                    out errorMessage); 
            }
            // Flush and re-lock run after either deletion path, whether or not it succeeded; the
            // returned response carries the deletion result, not the lock result.
            info.Communication.Flush();
            Logger.Info("Re-locking device...");
            commandHandler.LockConfigSettings(info.UpdateProperties.Password??string.Empty);

            return new CommandResponse{Success = wasSuccessful,ErrorMessage = errorMessage};
        }
    }
}
