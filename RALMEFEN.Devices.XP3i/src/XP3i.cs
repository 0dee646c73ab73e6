/*
 * Wraps one XP3i device behind a line-based command channel: the constructor reads every setting
 * through CommandHandler into cached properties, which GetConfig, ReadConfiguration and
 * FilterProperties then expose. Each public operation wraps its device traffic in an
 * OpenConnection scope. The writing paths (WriteNewConfiguration, Configure and the factory
 * setters) read the details again afterwards, so the cached properties follow the device.
 * Factory-level commands run inside a FactoryKeyManager obtained by hashing the cached serial
 * number and model, so they depend on an earlier successful read. Log listing, download and
 * deletion go through DataLogger, and a firmware update switches the device to its boot loader
 * before handing the file to UpdateDeviceWithDfu.
 */
using Cyrivik.DfuUtility;
using static Cyrivik.DfuUtility.DeviceIdentifiers;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RALMEFEN.Communication;
using RALMEFEN.Devices.Factory;
using RALMEFEN.Devices.XP2i;
using RALMEFEN.Devices.XP3i.Commands;
using RALMEFEN.Devices.XP3i.Models;
using ServiceStack;
using static RALMEFEN.Devices.XP2i.XP2iConfiguration;
using static RALMEFEN.Devices.XP3i.Commands.CommandHandler;
using System.Threading;
using Newtonsoft.Json;

namespace RALMEFEN.Devices.XP3i
{
    public class XP3i : DeviceBase, IFirmwareUpdate
    {
        /// <summary>
        /// Scopes one session on the shared CommonDeviceCommunication: the constructor opens it and
        /// Dispose closes it. If Open throws, no object exists, so nothing is closed. Because
        /// _disposed is set after the first close, a second Dispose does nothing.
        /// </summary>
        public class OpenConnection : IDisposable
        {
            private CommonDeviceCommunication _communication;
            private bool _disposed = false;
            public OpenConnection(CommonDeviceCommunication communication)
            {
                _communication = communication;
                _communication.Open();
            }
            /// <summary>
            /// Any OpenConnection closes the shared channel on disposal, even when an outer session
            /// was opened earlier, so nesting two of them leaves the channel closed after the inner
            /// one ends.
            /// </summary>
            public void Dispose()
            {
                if (!_disposed)
                {
                    _communication.Close();
                }
                _disposed = true;

            }
        }
        private readonly CommandHandler _commandHandler;
        private readonly DataLogger _dataLoggerHandler;
        /// <summary>
        /// Used as the line terminator for every command and reply. It is set on the channel in the
        /// constructor, in Validate, and again at the start of the read and write sessions.
        /// </summary>
        private const string NewLine = "\r\n";
        /// <summary>
        /// Same enum values that UpdateFirmware passes literally when it builds
        /// UpdateDeviceWithDfu.
        /// </summary>
        public const VID Vid = VID.Cyrivik;
        public const PID BootPid = PID.TestInstrument;

        private readonly CommonDeviceCommunication _deviceCommunication;
        /// <summary>
        /// Order matters: the terminator is set first, both handlers get the same communication
        /// pair, and only then does ReadDeviceDetails query the device. Construction therefore
        /// performs device I/O and throws IOException if any query fails.
        /// </summary>
        public XP3i(ICommunication communication) : base(communication)
        {
            communication.NewLine = NewLine;
            _deviceCommunication = new CommonDeviceCommunication(communication);
            _commandHandler = new CommandHandler(communication, _deviceCommunication);
            _dataLoggerHandler = new DataLogger(communication, _deviceCommunication);
            // The default argument makes this the only call that also loads log metadata. Every
            // later read passes false, so Logs keeps the list read here.
            ReadDeviceDetails();

        }
        /// <summary>
        /// SendCommand and SendRequest open no connection themselves, so callers can hold this
        /// scope around them.
        /// </summary>
        public XP3i.OpenConnection GetOpenConnection() => new(_deviceCommunication);

        /// <summary>
        /// Fills every cached property in one session, one CommandHandler query per value, and then
        /// sets the device clock. Any exception is logged and rethrown as IOException with the
        /// original text appended. When readLogMetaData is false, Logs is left as it was.
        /// </summary>
        private void ReadDeviceDetails(bool readLogMetaData = true)
        {
            try
            {
                Logger.Info("Reading XP3i details");
                using (new OpenConnection(_deviceCommunication))
                {
                    // The terminator is applied again on _communication for this session before
                    // any query is sent.
                    _communication.NewLine = NewLine;
                    UserSpan = _commandHandler.UserSpan();
                    CustomUnit = _commandHandler.UserDefinedUnits();
                    SerialNumber = _commandHandler.SerialNumber();
                    Model = _commandHandler.ModelNumber();
                    var userDefinedName = _commandHandler.GetUserDefinedName();
                    // An empty user-defined name falls back to model and serial joined by a dash.
                    // For example, model "AB" and serial "123" give "AB-123".
                    Name = !userDefinedName.IsNullOrEmpty() ? userDefinedName : Model + '-' + SerialNumber;
                    FirmwareVersion = _commandHandler.FirmWareVersion();
                    HardwareVersion = _commandHandler.HardwareVersion();
                    CalibrationDate = _commandHandler.GetCalibrationDate();
                    CalibrationDue = _commandHandler.GetCalibrationDueDate();
                    CalibrationWarningDays = _commandHandler.GetCalibrationWarningPeriod();
                    CalibrationWarningType = _commandHandler.GetCalibrationWarningType();
                    AverageEnabled = _commandHandler.GetAverageEnabled();
                    ReadingsToAverage = _commandHandler.GetAverageWindowSize();
                    EnablePeakDisplay = _commandHandler.GetPeaksEnabled();
                    PsvEnabled = _commandHandler.GetPsvEnabled();

                    // Dual-display settings are queried only when the model string contains "DD".
                    // A null Model throws here, and the catch turns that into the IOException.
                    if (Model.Contains("DD"))
                    {
                        SendDualDisplayCommands();
                    }
                    // Sends an empty line and waits 100 ms before the next group of queries. The
                    // same step repeats before the over-pressure count group.
                    _communication.WriteLine(string.Empty);
                    Thread.Sleep(100);
                    MessageStore = _commandHandler.GetMessageStore();
                    AutomaticShutoff = _commandHandler.GetAutomaticShutOff();
                    RecordingInterval = _commandHandler.GetLoggingInterval();
                    Resolution = _commandHandler.Resolution();
                    ZeroLimit = _commandHandler.ZeroLimit();
                    _communication.WriteLine(string.Empty);
                    Thread.Sleep(100);
                    OverpressureCount = _commandHandler.OverPressureCount();
                    Units = _commandHandler.EnabledUnits();
                    AvailableUnits = _commandHandler.AvailableUnits();
                    PasswordEnabled = _commandHandler.IsUserConfigLocked();
                    KeypadUserSpan = _commandHandler.IsKeypadUserSpanEnabled();
                    DataLoggerEnabled = _commandHandler.IsDataLoggerEnabled();
                    // Also reads logging type and run tags. Log metadata is read only when
                    // readLogMetaData is true.
                    SendDataLoggerCommands(readLogMetaData);

                    // Flushes the channel after all queries and before the clock is set.
                    _deviceCommunication.Flush();

                    // Runs at the end of every details read, so GetConfig, Configure,
                    // WriteNewConfiguration and the factory methods that call GetConfig all set
                    // the device date and time again.
                    _commandHandler.SetRtcDate();
                    _commandHandler.SetRtcTime();
                }

                // Flushes once more after the session's Dispose has closed the channel.
                _deviceCommunication.Flush();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw new IOException($"Unable to read XP3i Details |{ex}");
            }
        }
        /// <summary>
        /// RateEnabled and ReadingsToAverageRate are assigned only here, so for models without "DD"
        /// they stay null and FilterProperties leaves them out.
        /// </summary>
        private void SendDualDisplayCommands()
        {
            Logger.Info("Sending DD commands");
            RateEnabled = _commandHandler.GetRateEnabled();
            ReadingsToAverageRate = _commandHandler.GetAverageWindowSizeRate();
        }
        /// <summary>
        /// Logging type and run tags are refreshed on every read. Log metadata for the cached
        /// serial number is refreshed only when readMetaData is true.
        /// </summary>
        private void SendDataLoggerCommands(bool readMetaData)
        {
            Logger.Info("Sending DL commands");
            LoggingType = _commandHandler.LoggingType();
            RunTags = _commandHandler.RunTags();

            if (readMetaData)
            {
                Logs = _dataLoggerHandler.LogMetaData(_communication, SerialNumber);
            }
        }

        /// <summary>
        /// Reads the device again without log metadata, then serializes a snapshot of the cached
        /// properties with ServiceStack's ToJson. Logs and DataLoggerEnabled are not part of the
        /// result. Callers such as RevertModel use it only for its refresh and discard the JSON.
        /// </summary>
        public string GetConfig()
        {
            ReadDeviceDetails(false);
            // Builds the XP2i Config type, so the JSON has the same shape as the XP2i
            // configuration, including the Type override value.
            return new XP2iConfiguration.Config()
            {
                Model = Model,
                Name = Name,
                FirmwareVersion = FirmwareVersion,
                HardwareVersion = HardwareVersion,
                AutomaticShutoff = AutomaticShutoff,
                RecordingInterval = RecordingInterval,
                CalibrationDate = CalibrationDate,
                CalibrationDue = CalibrationDue,
                CalibrationWarningDays = CalibrationWarningDays,
                CalibrationWarningType = CalibrationWarningType,
                MessageStore = MessageStore,
                RunTags = RunTags,
                PasswordEnabled = PasswordEnabled,
                KeypadUserSpan = KeypadUserSpan,
                AverageEnabled = AverageEnabled,
                ReadingsToAverage = ReadingsToAverage,
                EnablePeakDisplay = EnablePeakDisplay,
                PsvEnabled = PsvEnabled,
                RateEnabled = RateEnabled,
                ReadingsToAverageRate = ReadingsToAverageRate,
                CustomUnit = CustomUnit,
                Units = Units,
                AvailableUnits = AvailableUnits,
                Resolution = Resolution,
                LoggingType = LoggingType,
                OverpressureCount = OverpressureCount,
                UserSpan = UserSpan,
                ZeroLimit = ZeroLimit,
                Type = Type,
                SerialNumber = SerialNumber
            }.ToJson();
        }

        /// <summary>
        /// Reflects over every public instance property of the device, Type included, and wraps
        /// each non-null value as a configurable DeviceProperty.
        /// </summary>
        private IProperty[] FilterProperties(XP3i device)
        {
            try
            {
                var properties = new List<IProperty>();
                foreach (var prop in device.GetType().GetProperties())
                {
                    var name = prop.Name;
                    var value = prop.GetValue(device, null);
                    // Value-type properties are never null, so an int of 0 or a false bool is
                    // still listed. Only null references and null nullables are skipped.
                    if (value != null)
                    {
                        properties.Add(new DeviceProperty()
                        {
                            Name = name,
                            Value = value,
                            IsConstant = false,
                            CanConfigure = true
                        });
                    }

                }
                return properties.ToArray();
            }
            catch (Exception)
            {
                // If any getter throws, the properties gathered so far are discarded and an empty
                // array is returned.
                return System.Array.Empty<IProperty>();
            }
        }

        /// <summary>
        /// Static probe that needs no instance: it opens the channel, sends "?MOD" and tests the
        /// first reply line. Any exception, including a null reply, yields false, and the channel
        /// is always closed.
        /// </summary>
        public static bool Validate(ICommunication communication)
        {
            bool valid = true;
            try
            {
                communication.NewLine = NewLine;
                communication.Open();
                communication.WriteLine("?MOD");
                string model = communication.ReadLine();
                // The first test ignores case, while the second is an exact prefix match. For
                // example, a reply "Model xp3i-DD" upper-cases to contain "XP3I" and passes.
                valid = model.ToUpper().Contains("XP3I") || model.StartsWith("343");

            }
            catch (Exception)
            {
                valid = false;
            }
            finally
            {
                // The null-conditional call covers a null communication, where the first
                // assignment already threw into the catch.
                communication?.Close();
            }
            return valid;

        }

        /// <summary>
        /// Applies only the fields present in the JSON and collects one CommandResponse per
        /// command, so a failed command does not stop the ones after it. The device must first
        /// accept the password through ResetPassword. Afterwards the details are read again, even
        /// when the password was rejected.
        /// </summary>
        public List<CommandResponse> WriteNewConfiguration(string configJson, DeviceUpdateProperties properties)
        {

            var responses = new List<CommandResponse>();
            try
            {
                // ResetPassword opens and closes its own session before the update session below
                // is opened.
                if (ResetPassword(properties).Success)
                {
                    using (new OpenConnection(_deviceCommunication))
                    {
                        _communication.NewLine = NewLine;
                        Logger.Info("Updating XP3i device configuration.");
                        // Input without a Config object makes newConfiguration null, and the
                        // resulting exception is caught and rethrown below.
                        var newConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<EditableConfiguration>(configJson).Config;
                        if (newConfiguration.AutomaticShutoff.HasValue)
                        {
                            responses.Add(_commandHandler.SetAutomaticShutoff(newConfiguration.AutomaticShutoff));
                        }
                        if (!newConfiguration.MessageStore.IsNullOrEmpty())
                        {
                            responses.Add(_commandHandler.SetMessageStore(newConfiguration.MessageStore));
                        }
                        if (newConfiguration.CalibrationWarningType.HasValue)
                        {
                            responses.Add(_commandHandler.SetCalibrationWarningType(newConfiguration.CalibrationWarningType));
                        }
                        if (newConfiguration.CalibrationDate.HasValue)
                        {
                            responses.Add(_commandHandler.SetCalibrationDate((DateTime)newConfiguration.CalibrationDate));
                        }
                        if (newConfiguration.CalibrationDue.HasValue)
                        {
                            responses.Add(_commandHandler.SetCalibrationDueDate((DateTime)newConfiguration.CalibrationDue));
                        }
                        if (newConfiguration.CalibrationWarningDays.HasValue)
                        {
                            responses.Add(_commandHandler.SetCalibrationWarningDate(newConfiguration.CalibrationWarningDays));
                        }
                        if (newConfiguration.EnablePeakDisplay.HasValue)
                        {
                            responses.Add(_commandHandler.SetPeaks(newConfiguration.EnablePeakDisplay));
                        }

                        if (newConfiguration.AverageEnabled.HasValue)
                        {
                            responses.Add(_commandHandler.SetAverageEnabled(newConfiguration.AverageEnabled));
                            // Equals(true) on a nullable bool holds only for a value of true. The
                            // window size is sent only when averaging is switched on in this same
                            // update, and ReadingsToAverage is passed as given, null included.
                            if (newConfiguration.AverageEnabled.Equals(true))
                            {
                                responses.Add(_commandHandler.SetAverageWindowSize(newConfiguration.ReadingsToAverage));
                            }
                        }

                        // The model is queried from the device here rather than taken from the
                        // cached Model, so rate settings are applied only to dual-display models.
                        if (newConfiguration.RateEnabled.HasValue && _commandHandler.ModelNumber().Contains("DD"))
                        {
                            responses.Add(_commandHandler.SetRateEnabled(newConfiguration.RateEnabled));
                            if (newConfiguration.RateEnabled.Equals(true))
                            {
                                responses.Add(_commandHandler.SetAverageRateWindowSize(newConfiguration.ReadingsToAverageRate));
                            }
                        }

                        if (newConfiguration.Resolution.HasValue)
                        {
                            responses.Add(_commandHandler.SetResolution(newConfiguration.Resolution));
                        }
                        // Whether the data logger is on is also queried live. When it is off, the
                        // interval, run tags and logging type in the JSON are ignored without any
                        // response entry.
                        if (_commandHandler.IsDataLoggerEnabled())
                        {
                            if (newConfiguration.RecordingInterval.HasValue)
                            {
                                responses.Add(_commandHandler.SetLoggingInterval(newConfiguration.RecordingInterval));
                            }
                            if (!newConfiguration.RunTags.IsNullOrEmpty())
                            {
                                // A list made only of blank tags, such as ["", " "], is skipped. A
                                // list with at least one real tag, such as ["A", ""], is sent
                                // whole, blanks included.
                                if (newConfiguration.RunTags.Any(t => !t.Trim().IsNullOrEmpty()))
                                {
                                    responses.Add(_commandHandler.SetRunTags(newConfiguration.RunTags));
                                }
                            }
                            if (!newConfiguration.LoggingType.IsNullOrEmpty())
                            {
                                responses.Add(_commandHandler.SetLoggingType(newConfiguration.LoggingType));
                            }
                        }

                        if (newConfiguration.ZeroLimit.HasValue)
                        {
                            responses.Add(_commandHandler.SetZeroLimit((double)newConfiguration.ZeroLimit));
                        }
                        if (newConfiguration.UserSpan.HasValue)
                        {
                            responses.Add(_commandHandler.SetUserSpan(newConfiguration.UserSpan));
                        }
                        if (newConfiguration.Units != null)
                        {
                            responses.Add(_commandHandler.SetEnabledUnit(newConfiguration.Units));
                        }
                        if (newConfiguration.CustomUnit != null)
                        {
                            responses.Add(_commandHandler.SetUserDefinedUnit(newConfiguration.CustomUnit));
                        }
                        if (!newConfiguration.Name.IsNullOrEmpty())
                        {
                            responses.Add(_commandHandler.SetUserDefineName(newConfiguration.Name));
                        }
                        if (newConfiguration.PsvEnabled.HasValue)
                        {
                            responses.Add(_commandHandler.SetPsv(newConfiguration.PsvEnabled));
                        }
                        if (newConfiguration.KeypadUserSpan.HasValue)
                        {
                            responses.Add(_commandHandler.SetKeypadUserSpan(newConfiguration.KeypadUserSpan));
                        }
                        // A non-empty password locks the settings again with that password once
                        // all updates are sent. With an empty or null password, the device stays
                        // unlocked.
                        if (!properties.Password.IsNullOrEmpty())
                        {
                            Logger.Info("Config updates finished.Re-locking device given the password");
                            responses.Add(_commandHandler.LockConfigSettings(properties.Password));
                        }
                        _deviceCommunication.Flush();


                    }

                }
                else
                {
                    Logger.Error("Could not update config.");
                    // The only response in the list when the password check fails, so callers
                    // testing All(Success) see false.
                    responses.Add(new CommandResponse()
                    {
                        ErrorMessage = "Could not update configuration.Password is incorrect",
                        Success = false
                    });
                }

            }
            catch (Exception ex)
            {
                Logger.Error($"Could not update configuration |{ex}");
                // Every failure, including bad JSON, is rethrown as a plain Exception carrying the
                // original text. In that case the reread below does not run.
                throw new Exception($"Failed updating configuration | {ex}");
            }

            Logger.Info("Finished changing configuration. Now reading up newest configuration.");
            // Reads without log metadata, so Logs is not refreshed by an update.
            ReadDeviceDetails(false);

            return responses;
        }


        /// <summary>
        /// Converts a failed CommandResponse into a DeviceException that names the command, the
        /// device reply and the error message.
        /// </summary>
        private void ThrowIfNotSuccessful(CommandResponse response)
        {
            if (response.Success)
            {
                return;
            }

            throw new Device.Net.Exceptions.DeviceException(
                $"Unable to run command {response.Command} - {response.Response} | {response.ErrorMessage}");


        }
        /// <summary>
        /// Hides the base Configure, so a call through a DeviceBase reference does not reach this
        /// code. Unlike WriteNewConfiguration, it stops at the first failed command, performs no
        /// password step, does not gate rate settings on the model, and sends run tags without
        /// filtering blanks.
        /// </summary>
        public new void Configure(Config newConfiguration)
        {
            try
            {
                using (new OpenConnection(_deviceCommunication))
                {
                    if (newConfiguration.AutomaticShutoff.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetAutomaticShutoff(newConfiguration.AutomaticShutoff));
                    }
                    if (!newConfiguration.MessageStore.IsNullOrEmpty())
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetMessageStore(newConfiguration.MessageStore));
                    }


                    if (newConfiguration.EnablePeakDisplay.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetPeaks(newConfiguration.EnablePeakDisplay));
                    }
                    if (newConfiguration.AverageEnabled.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetAverageEnabled(newConfiguration.AverageEnabled));
                        if (newConfiguration.AverageEnabled.Equals(true))
                        {
                            ThrowIfNotSuccessful(_commandHandler.SetAverageWindowSize(newConfiguration.ReadingsToAverage));
                        }
                    }

                    if (newConfiguration.RateEnabled.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetRateEnabled(newConfiguration.RateEnabled));
                        if (newConfiguration.RateEnabled.Equals(true))
                        {
                            ThrowIfNotSuccessful(_commandHandler.SetAverageRateWindowSize(newConfiguration.ReadingsToAverageRate));
                        }
                    }

                    if (newConfiguration.CalibrationDate.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetCalibrationDate((DateTime)newConfiguration.CalibrationDate));
                    }

                    if (newConfiguration.CalibrationDue.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetCalibrationDueDate((DateTime)newConfiguration.CalibrationDue));

                    }
                    if (newConfiguration.CalibrationWarningType.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetCalibrationWarningType(newConfiguration.CalibrationWarningType));
                    }
                    if (newConfiguration.CalibrationWarningDays.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetCalibrationWarningDate(newConfiguration.CalibrationWarningDays));
                    }
                    // Logging settings are applied only when the device reports its data logger as
                    // enabled.
                    if (_commandHandler.IsDataLoggerEnabled())
                    {
                        if (newConfiguration.RecordingInterval.HasValue)
                        {
                            ThrowIfNotSuccessful(_commandHandler.SetLoggingInterval(newConfiguration.RecordingInterval));
                        }
                        if (!newConfiguration.LoggingType.IsNullOrEmpty())
                        {
                            ThrowIfNotSuccessful(_commandHandler.SetLoggingType(newConfiguration.LoggingType));
                        }
                        if (!newConfiguration.RunTags.IsNullOrEmpty())
                        {
                            ThrowIfNotSuccessful(_commandHandler.SetRunTags(newConfiguration.RunTags));
                        }
                    }
                    if (newConfiguration.Resolution.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetResolution(newConfiguration.Resolution));
                    }

                    if (newConfiguration.ZeroLimit.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetZeroLimit((double)newConfiguration.ZeroLimit));
                    }

                    if (newConfiguration.KeypadUserSpan.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetKeypadUserSpan(newConfiguration.KeypadUserSpan));
                    }

                    if (newConfiguration.UserSpan.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetUserSpan(newConfiguration.UserSpan));
                    }

                    if (newConfiguration.Units != null)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetEnabledUnit(newConfiguration.Units));
                    }

                    if (newConfiguration.CustomUnit != null)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetUserDefinedUnit(newConfiguration.CustomUnit));
                    }
                    if (!newConfiguration.Name.IsNullOrEmpty())
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetUserDefineName(newConfiguration.Name));
                    }
                    if (newConfiguration.PsvEnabled.HasValue)
                    {
                        ThrowIfNotSuccessful(_commandHandler.SetPsv(newConfiguration.PsvEnabled));
                    }
                    // Flushes before the session closes.
                    _communication.Flush();
                }

            }
            finally
            {
                // Runs even when a command threw, so the cached properties are read back from the
                // device after a partial update. If this read fails, its IOException is the one
                // that leaves the method.
                ReadDeviceDetails(false);
            }

        }

        /// <summary>
        /// Sets a password only on an unlocked device. A device that is already locked gets a
        /// failed response and no command. A null password is sent as an empty string.
        /// </summary>
        public CommandResponse SetPassword(DeviceUpdateProperties updateProperties)
        {
            // The session is opened outside the try, so a failure to open the channel propagates
            // instead of becoming a failed response.
            using (new OpenConnection(_deviceCommunication))
            {
                try
                {
                    if (_commandHandler.IsUserConfigLocked())
                    {
                        var response = "Cannot set a new password, XP3i already has a password set.";
                        Logger.Info(response);
                        return new CommandResponse() { Success = false, ErrorMessage = response };
                    }
                    Logger.Info("Setting a password for XP3i");
                    return _commandHandler.LockConfigSettings(updateProperties.Password ?? String.Empty);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return new CommandResponse() { Success = false, ErrorMessage = ex.ToString() };
                }
            }
        }
        /// <summary>
        /// Sends an unlock with the given password, or an empty string, and returns the device's
        /// response. Here a failure to open the channel is caught and returned as a failed
        /// response.
        /// </summary>
        public CommandResponse ResetPassword(DeviceUpdateProperties updateProperties)
        {
            try
            {
                Logger.Info("Resetting XP3i password");
                using (new OpenConnection(_deviceCommunication))
                {
                    return _commandHandler.UnlockConfigSettings(updateProperties.Password ?? String.Empty);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return new CommandResponse() { Success = false, ErrorMessage = ex.ToString() };
            }
        }

        /// <summary>
        /// On a locked device it proves the password by unlocking and then locking again with the
        /// same password. ValidPassword then reflects whether the re-lock succeeded, and
        /// GaugeLocked comes from a fresh query. An unlocked device falls through to a valid,
        /// unlocked result.
        /// </summary>
        public PasswordCheck ValidatePassword(DeviceUpdateProperties updateProperties)
        {
            try
            {
                Logger.Info("Validating password...");
                using (new OpenConnection(_deviceCommunication))
                {
                    if (_commandHandler.IsUserConfigLocked())
                    {
                        // A rejected unlock leaves the device state unchanged, and the lock state
                        // is queried again for the result.
                        if (_commandHandler.UnlockConfigSettings(updateProperties.Password ??
                                                                 String.Empty).Success)
                        {
                            Logger.Info("Password is valid. Re-locking gauge.");
                            return new PasswordCheck()
                            {
                                ValidPassword = _commandHandler
                                    .LockConfigSettings(updateProperties.Password ??
                                                        String.Empty).Success,
                                GaugeLocked = _commandHandler.IsUserConfigLocked()
                            };
                        }
                        
                        Logger.Error("Could not reset password/unlock config settings.Password is invalid.");
                        return new PasswordCheck()
                        {
                            ValidPassword = false,
                            GaugeLocked = _commandHandler.IsUserConfigLocked()
                        };
                        
                    }

                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // On any exception the result reports an invalid password and assumes the device
                // is still locked.
                return new PasswordCheck() { ValidPassword = false, GaugeLocked = true };
            }
            Logger.Info("XP3i is not password protected.");
            return new PasswordCheck() { ValidPassword = true, GaugeLocked = false };
        }

        /// <summary>
        /// The session is opened first and the factory scope inside it, so the FactoryKeyManager is
        /// disposed before the channel closes. The same nesting is used by every factory-level
        /// setter below.
        /// </summary>
        public void setDefaultUnit(string unit)
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.SetDefaultUnit(unit);
                }
            }
        }

        /// <summary>
        /// Sends "?OPT" with the given value as a generic command under factory unlock, then calls
        /// GetConfig so the cached properties are read again.
        /// </summary>
        public void GetOverloadLimit(double limit)
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.SendGenericCommand("?OPT", limit);
                }
            }
            GetConfig();
        }

        /// <summary>
        /// Streams one log to the given file through DataLogger inside its own session. Any
        /// exception is logged and returned as false.
        /// </summary>
        public bool DownloadLog(string serialNumber, string logfile)
        {
            try
            {
                bool downloaded;
                using (new OpenConnection(_deviceCommunication))
                {
                    downloaded = _dataLoggerHandler.WriteLogDataToFile(_communication, serialNumber, logfile);
                }
                Logger.Info($"Downloaded log?{downloaded}");
                return downloaded;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// The log names come from the Logs cached at construction, not from a fresh device query.
        /// A null Logs throws into the catch, which reports -1.
        /// </summary>
        public bool DownloadAllLogs(out int totalDownloaded, out List<LogDownloaded> logsDownloaded)
        {
            try
            {
                var logList = (from l in Logs
                               select l.Name).ToList();

                // With no logs, the method reports 0 downloaded, an empty list and false without
                // opening the channel.
                if(logList.Count == 0)
                {
                    Logger.Warn("Could not download all logs because there are no logs on device.");
                    totalDownloaded = 0;
                    logsDownloaded = new();
                    return false;
                }
                using (new OpenConnection(_deviceCommunication))
                {
                    (totalDownloaded, logsDownloaded) = _dataLoggerHandler.WriteLogDataToAllFiles(SerialNumber, logList);
                }
                // Success means every listed log was written. For example, 2 of 3 gives false,
                // while totalDownloaded still reports 2.
                var allDownloaded = totalDownloaded == logList.Count;
                Logger.Info($"Finished downloading all logs. Succesfully downloaded {totalDownloaded}/{logList.Count}");
                return allDownloaded;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // -1 separates a failed run from an empty log list, which reports 0.
                totalDownloaded = -1;
                logsDownloaded = new();
                return false;
            }
        }

        /// <summary>
        /// On a locked device the deletion goes through PasswordManagement, which receives the
        /// password in updateProperties. On an unlocked device DataLogger deletes directly and its
        /// error text becomes ErrorMessage. Exceptions become a failed response, but a failure to
        /// open the channel does not.
        /// </summary>
        public CommandResponse DeleteLog(string logFile, string serialNumber, DeviceUpdateProperties updateProperties)
        {
            CommandResponse response;
            using (new OpenConnection(_deviceCommunication))
            {
                try
                {
                    Logger.Info($"Deleting single log:{logFile} for SN:{serialNumber}");
                    if (_commandHandler.IsUserConfigLocked())
                    {
                        var deletion = new PasswordManagement(_communication, _deviceCommunication);
                        response = deletion.ValidateLogDeletion(new PasswordLogDeletion()
                        {
                            Communication = _communication,
                            DeleteAll = false,
                            LogFile = logFile,
                            SerialNumber = serialNumber,
                            UpdateProperties = updateProperties
                        });
                        
                    }
                    else
                    {
                        response = new CommandResponse()
                        {
                            Success =
                                _dataLoggerHandler.DeleteSingleLogFile(_communication, logFile, serialNumber,
                                    out string error), ErrorMessage = error
                        };
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    response = new CommandResponse() { Success = false, ErrorMessage = ex.ToString() };
                }
            }
            return response;
        }

        /// <summary>
        /// Same path as DeleteLog with DeleteAll set and no file name. The channel is flushed in
        /// finally before the session closes.
        /// </summary>
        public CommandResponse DeleteAllLogs(string serialNumber, DeviceUpdateProperties updateProperties)
        {
            CommandResponse response;
            using (new OpenConnection(_deviceCommunication))
            {
                try
                {
                    Logger.Info($"Deleting ALL logs for SN:{serialNumber}");
                    if (_commandHandler.IsUserConfigLocked())
                    {
                        var deletion = new PasswordManagement(_communication, _deviceCommunication);
                        response = deletion.ValidateLogDeletion(new PasswordLogDeletion()
                        {
                            Communication = _communication,
                            DeleteAll = true,
                            SerialNumber = serialNumber,
                            UpdateProperties = updateProperties
                        });
                        
                    }
                    else
                    {
                        response = new CommandResponse()
                        {
                            Success = _dataLoggerHandler.DeleteAllLogFiles(_communication, serialNumber, out string error),
                            ErrorMessage = error
                        };
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    response = new CommandResponse() { Success = false, ErrorMessage = ex.ToString() };
                }
                finally
                {
                    _communication.Flush();
                }
            }
            return response;
        }

        /// <summary>
        /// Derives the factory key from the cached SerialNumber followed by Model, as the SHA-1
        /// hash of its UTF-8 bytes written as 40 lowercase hex characters. A device whose details
        /// were never read gives a key built from null values, which concatenate as empty strings.
        /// </summary>
        private FactoryKeyManager FactoryUnlock()
        {
            // For example, serial "123" and model "AB" give the input "123AB".
            string XP3iKey = SerialNumber + Model;
            using var sha1 = SHA1.Create();
            var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(XP3iKey));
            var shaKey = ToHexString(hash);
            return _commandHandler.FactoryUnlock(shaKey);
        }
        /// <summary>
        /// BitConverter yields pairs joined by dashes; lowering the case and removing the dashes
        /// gives plain hex. For example, bytes 0xAB and 0x01 give "AB-01", then "ab-01", then
        /// "ab01".
        /// </summary>
        private string ToHexString(byte[] bytes)
        {
            var hexString = new StringBuilder(BitConverter.ToString(bytes).ToLower());
            return hexString.Replace("-", string.Empty).ToString();
        }

        public void SetDataAccuracy(string accuracy)
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.SetDataAccuracy(accuracy);
                }
            }
        }

        public void SetDataConnection(string position)
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.SetDataConnection(position);
                }
            }
        }

        public void SetModelBaseName(string baseName)
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.SetBaseModelName(baseName);
                }
            }
        }

        public void SetAdapterType(string type)
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.SetAdapterType(type);
                }
            }
        }

        /// <summary>
        /// Runs the model revert under factory unlock, then calls GetConfig so Model and the other
        /// cached values reflect the change. The next FactoryUnlock hashes the refreshed model.
        /// </summary>
        public void RevertModel()
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.RevertModel();
                }
            }
            GetConfig();
        }

        /// <summary>
        /// Same pattern as RevertModel: the command runs under factory unlock and the details are
        /// read again afterwards.
        /// </summary>
        public void UpdateModelName()
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.UpdateModelName();

                }
            }
            GetConfig();
        }


        /// <summary>
        /// Sends "~~OPT" with the limit under factory unlock and then reads the details again
        /// through GetConfig.
        /// </summary>
        public void UpdateOverloadLimit(double limit)
        {
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.SendGenericCommand("~~OPT", limit);

                }
            }
            GetConfig();
        }

        /// <summary>
        /// Unlike the other members, these four pass through to CommandHandler without opening a
        /// session, so the channel must already be open, for example through GetOpenConnection.
        /// </summary>
        public void SendCommand(string command)
        {
            _commandHandler.SendGenericCommand(command);
        }

        public void SendCommand(string command, object param)
        {
            _commandHandler.SendGenericCommand(command, param);
        }

        public string SendRequest(string request) => _commandHandler.GetGenericResponse(request);

        public string SendRequest(string request, object param) => _commandHandler.GetGenericResponse(request, param);

        /// <summary>
        /// Appends "USER" to the caller's list before sending it, so the caller's list is changed,
        /// and a second call with the same list sends "USER" twice.
        /// </summary>
        public void SetAvailableUnits(List<string> availableUnits)
        {
            availableUnits.Add("USER");
            using (new OpenConnection(_deviceCommunication))
            {
                using (FactoryUnlock())
                {
                    _commandHandler.SetAvailableUnits(availableUnits);
                }
            }
        }

        [Obsolete("This function wipes the gauge. If this was actually intended, suppress cs0618. Note: The gauge will need time to recover before you can access it again.")]
        public void Reset()
        {
            Logger.Warn("Resetting gauge - all configuration will be lost.");
#pragma warning disable 612
            using (new OpenConnection(_deviceCommunication))
            {
                // CloseWhenDone is set to false on the key manager before the reset command is
                // sent.
                using (var response = FactoryUnlock())
                {
                    response.CloseWhenDone = false;
                    _commandHandler.resetGauge();

                }
            }

#pragma warning restore 612
        }
        /// <summary>
        /// Wraps DataLogger's success flag and error text in a CommandResponse. Exceptions become a
        /// failed response.
        /// </summary>
        public CommandResponse EnableDataLogging(string serialNumber, string modelName)
        {
            try
            {
                using (new OpenConnection(_deviceCommunication))
                {
                    return new CommandResponse()
                    {
                        Success = _dataLoggerHandler.EnableDataLogging(_communication, serialNumber, modelName,
                            out var error), ErrorMessage = error
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return new CommandResponse() { Success = false, ErrorMessage = ex.ToString() };
            }
        }
        /// <summary>
        /// Mirror of EnableDataLogging for switching the logger off, with the same error handling.
        /// </summary>
        public CommandResponse DisableDataLogging(string serialNumber, string modelName)
        {
            try
            {
                using (new OpenConnection(_deviceCommunication))
                {
                    return new CommandResponse()
                    {
                        Success = _dataLoggerHandler.DisableDataLogging(_communication, serialNumber, modelName,
                            out var error), ErrorMessage = error
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return new CommandResponse() { Success = false, ErrorMessage = ex.ToString() };
            }
        }
        public override string Type => "XP3i";

        /// <summary>
        /// Builds a snapshot from the cached properties, not from a new read. Its Write delegate
        /// applies JSON with an empty DeviceUpdateProperties, so the device is not locked again
        /// afterwards. It returns true only when every response succeeded, which includes the case
        /// of an empty list.
        /// </summary>
        public override IDeviceConfiguration ReadConfiguration() => new XP3iConfiguration()
        {
            Model = Model,
            SerialNumber = SerialNumber,
            FirmwareVersion = FirmwareVersion,
            Logs = Logs,
            PasswordEnabled = PasswordEnabled,
            Properties = FilterProperties(this),
            Write = json => WriteNewConfiguration(json, new DeviceUpdateProperties()).All(r => r.Success)
        };

        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public DateTime? CalibrationDate { get; set; }
        public DateTime? CalibrationDue { get; set; }
        public int CalibrationWarningDays { get; set; }
        public int CalibrationWarningType { get; set; }
        public bool AverageEnabled { get; set; }
        public bool PsvEnabled { get; set; }
        public int ReadingsToAverage { get; set; }
        public bool EnablePeakDisplay { get; set; }
        public List<string> Units { get; set; }
        public List<string> AvailableUnits { get; set; }
        public string MessageStore { get; set; }
        public int AutomaticShutoff { get; set; }
        public int RecordingInterval { get; set; }
        /// <summary>
        /// Keeps the log list out of Newtonsoft serialization of the device object.
        /// </summary>
        [JsonIgnore]
        public List<XP3iLog> Logs { get; set; }
        public bool DataLoggerEnabled { get; set; }
        public int Resolution { get; set; }
        public string LoggingType { get; set; }
        public List<string> RunTags { get; set; }
        public double ZeroLimit { get; set; }
        public double UserSpan { get; set; }
        public int OverpressureCount { get; set; }
        public PressureUserDefinedUnit CustomUnit { get; set; }
        /// <summary>
        /// These three are nullable, unlike the other settings, so they can remain unset.
        /// RateEnabled and ReadingsToAverageRate are set only for dual-display models.
        /// </summary>
        public bool? PasswordEnabled { get; set; }
        public bool? RateEnabled { get; set; }
        public int? ReadingsToAverageRate { get; set; }
        public bool KeypadUserSpan { get; set; }

        public override IResponse Read(ICommand command) => throw new NotImplementedException();

        public override IResponse ReadLine(ICommand command) => throw new NotImplementedException();

        public override void Write(ICommand command) => throw new NotImplementedException();

        public override void WriteLine(ICommand command) => throw new NotImplementedException();

        public override string Read() => throw new NotImplementedException();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised with this device as sender during UpdateFirmware. The DFU failure flag is
        /// inverted into the success argument of ProgressEventArgs.
        /// </summary>
        public event EventHandler<ProgressEventArgs> FirmwareUpdating;

        private void OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e) =>
            FirmwareUpdating?.Invoke(sender, new ProgressEventArgs(e.Percentage, e.Message, !e.IsFailed));

        /// <summary>
        /// Checks the firmware file with UpdateDeviceWithDfu before touching the device. Only a
        /// valid file leads to the boot command and the DFU transfer. An invalid file returns the
        /// validation error without changing the device. Hides the base UpdateFirmware.
        /// </summary>
        public new FirmwareUpdateResult UpdateFirmware(string firmwareFile, bool eraseAll = false)
        {
            var updateDevice = new UpdateDeviceWithDfu(VID.Cyrivik, PID.TestInstrument, firmwareFile);
            updateDevice.OnProgress += (sender, e) =>
                FirmwareUpdating?.Invoke(this, new ProgressEventArgs(e.Percentage, e.Message, !e.IsFailed));
            var (isValid, error) = updateDevice.Validate();
            if (isValid)
            {
                SetBootMode();
                return updateDevice.Update();
            }
            return new FirmwareUpdateResult { Error = error, Success = false };


        }

        /// <summary>
        /// Sends "!BOOT" in its own session. Any exception is only logged, so UpdateFirmware goes
        /// on to the DFU update even when this command failed.
        /// </summary>
        public void EnterBootLoader()
        {
            try
            {
                using (new OpenConnection(_deviceCommunication))
                {
                    _communication.WriteLine("!BOOT");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        /// <summary>
        /// For consistency - RALMEFEN.Device API follows a SetBootMode command to trigger Update Firmware.
        /// However, since DfuUtility already handles the mode set - just call the above driver function.
        /// </summary>
        public void SetBootMode()
        {
            EnterBootLoader();
        }
    }
}
