/*
 * Talks to a TCM gauge over a communication link and, at construction, picks a command builder
 * from the link's protocol: a Modbus builder, which also creates the measurement, or an ASCII
 * builder. Construction then scans for an attached data source, using a loopback query on ASCII or
 * a Df3 scan otherwise. When a loopback device answers, this device takes that source's
 * measurement and its disconnect events as its own. The loopback flag in the configuration is
 * shared state that scans, connects and disconnects toggle, and EnableLoopback changes it only
 * after a loopback device was found. Zero, jog, stop and mode commands clear the configuration's
 * cached commands before running through the command builder.
 */
using Cyrivik.DfuUtility;
using NLog;
using RALMEFEN.Jallatix.Devices.Common;
using RALMEFEN.Jallatix.Devices.DF2;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Communication;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using StandardUnits;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using TypedUnits;
using ICommunication = RALMEFEN.Communication.ICommunication;

namespace RALMEFEN.Jallatix.Devices
{
    /// <summary>
    /// Provides the ability to access and manipulate the properties of the TCM Gauge.
    /// </summary>
    [DataContract]
    public class TCMDevice : ExtendedMeasuringDeviceBase, IExtensionOperation, ICommunicationInfo, IAddressable<int>, IDisposable
    {
        /// <summary>
        /// Product id reported together with VID by GetVidPid.
        /// </summary>
        internal const string PID = "4003";
        /// <summary>
        /// Number of state reads GetDeviceState makes before giving up.
        /// </summary>
        internal const int RetryCount = 3;
        /// <summary>
        /// Substring that Write looks for in the reply to treat a command as acknowledged.
        /// </summary>
        internal const string ACK = "A,0";
        internal const string NACK = "N,0";
        internal const string EOF = "EOF";
        internal const string EOL = "\r\n";
        /// <summary>
        /// Fixed identifier whose string form becomes Id in the constructor.
        /// </summary>
        internal const int UniqueId = 8;

        private readonly TCMDeviceConfiguration _configuration;
        private readonly ICommandBuilder _commandBuilder;
        /// <summary>
        /// Set by ScanThroughLoopback when the loopback query returns a non-empty line; it gates
        /// EnableLoopback and the constructor's measurement takeover.
        /// </summary>
        private bool _hasLoopbackedDevice;


        /// <summary>
        /// Exposed so TCMFactoryTest builds commands with the same Modbus or ASCII builder the
        /// device uses.
        /// </summary>
        internal ICommandBuilder CommandBuilder => _commandBuilder;

        public override string Type => "TCM";

        [IgnoreDataMember]
        public ICommunication Communication => _communication;

        public int Address => _configuration.Address;

        public Amount Speed
        {
            get => _configuration.Speed;
            set => _configuration.Speed = value;
        }

        #region Scan

        /// <summary>
        /// Switches the configuration into loopback, sends the display query and waits 100 ms
        /// before reading one line with CR and LF trimmed. A non-empty reply marks a loopback
        /// device as present. Loopback is turned off again afterwards even when the exchange
        /// throws, and null is returned in that case.
        /// </summary>
        private string ScanThroughLoopback()
        {
            string displayString = null;
            try
            {
                _configuration.Loopback = true;
                _communication.Write("DM!G");
                Thread.Sleep(100);
                displayString = _communication.ReadLine().Trim('\r', '\n');
                _hasLoopbackedDevice = !string.IsNullOrEmpty(displayString);
            }
            catch (System.Exception e)
            {
                Logger.Debug(e, "Error occured while scanning the device through loopback commands");
            }

            _configuration.Loopback = false;
            return displayString;
        }

        /// <summary>
        /// Chooses the scan by protocol: the loopback query for ASCII, otherwise a Df3 scan over
        /// the same link. Returns true only for a non-empty name, which becomes the attached data
        /// source's identifier.
        /// </summary>
        private bool ScanDataSourcesAndGaugeUnit(out string name)
        {
            Logger.Debug("Scanning the data source and device unit");
            if (IsAsciiProtocol())
            {
                name = ScanThroughLoopback();
            }
            else
            {
                var dfScanner = new Df3Scanner();
                name = dfScanner.Df3Connection(Communication);
            }

            Logger.Info(name + " found as the attached data source");
            return !string.IsNullOrEmpty(name);
        }

        private void ScanAttachedDataSource()
        {
            // Remembers the state on entry so that a connection opened only for the scan is closed
            // again at the end.
            bool connected = Connected;
            // Connect(false) skips the loopback and attached-device steps of the full connect,
            // since no attached source exists yet.
            if (!Connected)
                Connect(false);
            try
            {
                string model = _configuration.Model;
                string serialNumber = _configuration.SerialNumber;
                Logger.Debug("Scanning attached datasources for " + model + "-" + serialNumber);
                if (ScanDataSourcesAndGaugeUnit(out string ident))
                {
                    // The data source is built with loopback on so it can reach the attached
                    // device, then loopback is switched back off.
                    EnableLoopback(true);
                    AttachedDataSources = new IAttachedDataSource[] { new TCMDataSource(ident, this) };
                    EnableLoopback(false);
                    Logger.Info("Attached datasource construction is completed...");
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged and swallowed, leaving AttachedDataSources unchanged, so
                // construction carries on.
                Logger.Debug(e, "Error occured while scanning the TCM attached datasources");
            }

            // Disconnects when the connected state now differs from the one captured on entry.
            if (!connected == Connected)
            {
                Disconnect();
            }
        }
        #endregion

        /// <summary>
        /// True only when the link is a TCMComCommunication set to ASCII; the constructor treats
        /// any other link type as Modbus.
        /// </summary>
        protected bool IsAsciiProtocol()
        {
            var communication = _communication as TCMComCommunication;
            return communication != null && communication.Protocol == Helpers.EFormat.Ascii;
        }

        protected override bool GetVidPid(out string vid, out string pid)
        {
            vid = VID;
            pid = PID;
            return true;
        }

        /// <summary>
        /// Queries the State property up to RetryCount times, sleeping 50 ms after each blank
        /// reply, then maps the device string to an ETCMState through its NameValue attribute.
        /// Returns null when every read is blank or when the string matches no member, because
        /// GetEnumValue then yields an empty name and Enum.Parse throws into the logged catch.
        /// </summary>
        internal ETCMState? GetDeviceState()
        {
            int i = RetryCount;
            ETCMState? etcmState = null;
            string state = null;
            do
            {
                state = _configuration.GetPropertyValue<string>(ETcmAsciiCommand.State);
                if (!string.IsNullOrWhiteSpace(state))
                {
                    break;
                }

                Thread.Sleep(50);
            } while (--i > 0);

            if (!string.IsNullOrEmpty(state))
            {
                try
                {
                    etcmState = (ETCMState)System.Enum.Parse(typeof(ETCMState), GetEnumValue<ETCMState>(state));
                }
                catch (System.Exception e)
                {
                    Logger.Debug(e, "Received invalid State: " + state);
                }
            }

            return etcmState;
        }

        #region ICommunicationInfo & IExtensionOperation

        /// <summary>
        /// With enableLoopback set, this switches loopback on (only if a loopback device was found)
        /// and connects the first attached TCM data source's device. When that device is a
        /// Df3Device, it also updates its time.
        /// </summary>
        public void Connect(bool enableLoopback)
        {
            base.Connect();
            _communication.Flush();
            if (enableLoopback)
            {
                EnableLoopback(true);
                var tcmAttachedDataSource = AttachedDataSources?.FirstOrDefault() as TCMDataSource;
                if (tcmAttachedDataSource != null)
                {
                    tcmAttachedDataSource.Device.Connect();
                    if (tcmAttachedDataSource.Device is Df3Device tcmDevice)
                    {
                        tcmDevice.UpdateTime();
                    }
                }
            }
        }

        /// <summary>
        /// The parameterless connect always includes the loopback and attached-device steps.
        /// </summary>
        public override void Connect() => Connect(true);

        public override void Disconnect()
        {
            // Loopback is cleared before the base disconnect, while the link is still open.
            EnableLoopback(false);
            base.Disconnect();
        }

        public override IDeviceConfiguration ReadConfiguration() => _configuration;

        public override string Read() => _communication.Read();

        internal string ReadLine() => _communication.ReadLine();

        /// <summary>
        /// Sends the command text and waits 50 ms. Without acknowledgement the result is true
        /// unless the write throws. With acknowledgement it blocks on one asynchronous read and
        /// succeeds only if that reply contains ACK. Any exception is logged and yields false.
        /// </summary>
        internal bool Write(ICommand command, bool hasAcknowledgement)
        {
            bool result = !hasAcknowledgement;
            try
            {
                _communication.Write(command.Command.ToString());
                Thread.Sleep(50);
                if (hasAcknowledgement)
                {
                    var task = _communication.ReadAsync();
                    task.Wait();
                    result = task.Result.Contains(ACK);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, $"Error while executing the command - {command.Command}");
                result = false;
            }

            return result;
        }

        internal void SetDeviceName(string name) => Name = name;

        #endregion


        #region IExtensionOperations

        /// <summary>
        /// All four command overloads go through the command builder, which handles the protocol's
        /// framing; the Write variants discard the response.
        /// </summary>
        public override IResponse ReadLine(ICommand command)
        {
            return _commandBuilder.Execute(command);
        }

        public override IResponse Read(ICommand command)
        {
            return _commandBuilder.Execute(command);
        }

        public override void Write(ICommand command)
        {
            _ = _commandBuilder.Execute(command);
        }

        public override void WriteLine(ICommand command)
        {
            _ = _commandBuilder.Execute(command);
        }

        #endregion

        /// <summary>
        /// Returns the name of the first member of T whose NameValue attribute equals the given
        /// string, or an empty string when none matches. GetDeviceState passes that name to
        /// Enum.Parse.
        /// </summary>
        public static string GetEnumValue<T>(string compareableValue)
        {
            string value = string.Empty;
            string[] enums = System.Enum.GetNames(typeof(T));
            foreach (string opt in enums)
            {
                if (AttributeHelper.GetConstFieldAttributeValue<T, string, NameValueAttribute>((string)opt, (NameValueAttribute x) => x.Value) == compareableValue)
                {
                    value = opt;
                    break;
                }
            }

            return value;
        }

        #region Tcm Specific commands

        /// <summary>
        /// Requires a command builder; without one a CommandException with Unknown is thrown and
        /// nothing is sent.
        /// </summary>
        public void SetZero()
        {
            if (_commandBuilder != null)
            {
                //To avoid data collection error
                _configuration.ClearCacheCommands();

                _commandBuilder.Execute(_commandBuilder.Build(ETcmAsciiCommand.Zero, EAccess.Set));
            }
            else
            {
                throw new CommandException(ECommandException.Unknown);
            }
        }

        public void ReturnToZero()
        {
            if (_commandBuilder != null)
            {
                //To avoid data collection error
                _configuration.ClearCacheCommands();

                Console.WriteLine(_commandBuilder.Execute(_commandBuilder.Build(ETcmAsciiCommand.ReturnToZero, EAccess.Set)).Data);
            }
            else
            {
                throw new CommandException(ECommandException.Unknown);
            }
        }

        public void Jog(EJog direction)
        {
            if (_commandBuilder != null)
            {
                //To avoid data collection error
                _configuration.ClearCacheCommands();

                _ = _commandBuilder.Execute(_commandBuilder.Build(((direction == EJog.Up) ? ETcmAsciiCommand.JogUp : ETcmAsciiCommand.JogDown), EAccess.Set));
            }
            else
            {
                throw new CommandException(ECommandException.Unknown);
            }
        }

        /// <summary>
        /// Converts the speed to millimetres per minute as a float and sends it as the Modbus
        /// SetSpeed command, then sends the Modbus jog in the requested direction. For example, 0.5
        /// mm/s becomes 30 mm/min.
        /// </summary>
        public void Jog(EJog direction, Amount speed)
        {
            if (_commandBuilder != null)
            {
                //To avoid data collection error
                _configuration.ClearCacheCommands();

                _commandBuilder.Execute(_commandBuilder.Build((ETcmModbusCommand.SetSpeed), EAccess.Set, new object[] { Convert.ToSingle(speed.ConvertedTo(SpeedUnits.MilliMeterPerMinute).Value) }));
                _ = _commandBuilder.Execute(_commandBuilder.Build(((direction == EJog.Up) ? ETcmModbusCommand.JogUp : ETcmModbusCommand.JogDown), EAccess.Set));
            }
        }

        public void StopJog()
        {
            if (_commandBuilder != null)
            {
                //To avoid data collection error
                _configuration.ClearCacheCommands();

                _ = _commandBuilder.Execute(_commandBuilder.Build(ETcmAsciiCommand.JogStop, EAccess.Set));
            }
            else
            {
                throw new CommandException(ECommandException.Unknown);
            }
        }

        /// <summary>
        /// Changes the configuration flag only once a loopback device was detected; otherwise the
        /// call has no effect.
        /// </summary>
        public void EnableLoopback(bool enable)
        {
            if (_hasLoopbackedDevice)
                _configuration.Loopback = enable;
        }

        /// <summary>
        /// Activation is refused while the measurement is a Df2Measurement; otherwise the device is
        /// marked active.
        /// </summary>
        public void Activate()
        {
            if (Measurement is Df2Measurement)
                throw new InvalidOperationException("Cannot activate TCM device for Df2 devices");

            IsActive = !(Measurement is Df2Measurement);
        }

        /// <summary>
        /// Only Tension and Compression map to mode strings; any other mode throws
        /// NotSupportedException before anything is sent.
        /// </summary>
        public void SetMode(ETCMMode mode)
        {
            string modeValue = string.Empty;
            if (mode == ETCMMode.Tension)
                modeValue = "TENS";
            else if (mode == ETCMMode.Compression)
                modeValue = "COMP";

            if (!string.IsNullOrEmpty(modeValue))
            {
                _configuration.ClearCacheCommands();

                _ = _commandBuilder.Execute(_commandBuilder.Build(ETcmAsciiCommand.Mode, EAccess.Set, new object[] { modeValue }));
                Logger.Debug($"Set the direction to {mode}");
            }
            else
            {
                throw new NotSupportedException("Tension/Compression cycle is not supported");
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new TCM device
        /// </summary>
        /// <param name="communication">A communication interface to be used to access the device</param>
        public TCMDevice(ICommunication communication) : this("TCM", communication)
        {
        }


        /// <summary>
        /// Initializes a new TCM device
        /// </summary>
        /// <param name="name">A friendly name to be assigned to the device</param>
        /// <param name="communication">A communication interface to be used to access the device</param>
        public TCMDevice(string name, ICommunication communication) : base(communication)
        {
            // Fixed identity values: Id comes from UniqueId, the descriptor id is "1", and
            // BaseUnit and GaugeBaseUnit are both the length base unit.
            Id = UniqueId.ToString();
            DataSourceType = EDataSource.Pid;
            DataSourceDescriptorId = 1.ToString();
            Name = name;
            BaseUnit = GaugeBaseUnit = BaseUnits.GetBaseUnit(EQuantity.Length);

            // The protocol check runs on the link given to the base constructor. A Modbus link
            // gets a Modbus builder and a TCMMeasurement here, while the ASCII path leaves
            // Measurement unset until a loopback device supplies one.
            if (!IsAsciiProtocol())
            {
                Logger.Debug("Modbus...");
                _commandBuilder = new ModbusCommandBuilder<ETcmModbusCommand>(this);
                Measurement = new TCMMeasurement(this, _commandBuilder);
            }
            else
            {
                Logger.Debug("ASCII...");
                _commandBuilder = new AsciiCommandBuilder<ETcmAsciiCommand>(this);
            }
            // The configuration must exist before the scan, which reads model, serial number and
            // the loopback flag from it.
            _configuration = new TCMDeviceConfiguration(this, _commandBuilder);
            ScanAttachedDataSource();

            // With a loopback device, the attached source's measurement replaces any Modbus one,
            // and its disconnects are raised as this device's. The device then starts inactive.
            if (_hasLoopbackedDevice)
            {
                Measurement = null;
                if (AttachedDataSources.FirstOrDefault() is TCMDataSource tcmDataSource)
                {
                    Measurement = tcmDataSource.Measurement;
                    tcmDataSource.Disconnected += (_, _) => OnDisconnected();
                }
                IsActive = false;
            }

            OnAttachedDataSourcesUpdated();
            Logger.Info("Creation of measurement module is completed...");
        }
    }
}
