/*
 * Drives a DF2 gauge over an ICommunication channel, with GetResponse as the single locked path
 * for command and reply exchanges: it flushes, writes, and for Get commands reads one line with
 * retries, returning null rather than throwing when anything fails. GetCurrentUnit turns the text
 * after '=' in the unit reply into a TypedUnits unit. Connect uses that unit to set GaugeBaseUnit,
 * BaseUnit and DataSourceDescriptorId. The unit-change hooks copy the device units into
 * AsciiGaugeResponse, which parses the readings. The constructor builds the Df2Measurement and
 * Df2Configuration that call back into this device.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using RALMEFEN.Jallatix.Devices.Df2;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using StandardUnits;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    /// <summary>
    /// Class to act as gauge for end user application. This class usually initiated by FactoryOperations and are exposed to users
    /// </summary>
    public class Df2Device : ExtendedMeasuringDeviceBase, ICommunicationInfo
    {
        internal const string PID = "6001";

        internal const string ACK = "A,0";
        internal const string NACK = "N,0";
        internal const string EOF = "EOF";


        /// <summary>
        /// Max retry count
        /// </summary>
        private const int RetryCount = 3;

        /// <inheritdoc />
        public override string Type => "DF2";

        /// <summary>
        /// Gets test system configuration
        /// </summary>
        public IDeviceConfiguration Configuration { get; private set; }

        /// <summary>
        /// Gets Communication instance
        /// </summary>
        public ICommunication Communication => _communication;



        #region Private Methods

        /// <summary>
        /// Changes the gauge unit.
        /// </summary>
        /// <param name="unit">The unit.</param>
        /// <exception cref="CommunicationException"></exception>
        private void ChangeUnit(Unit unit)
        {
            // Queries the unit, parses the text after '=', and sends ChangeUnitCommand until the
            // parsed unit equals the wanted one. The do/while with count++ < 10 runs the body at
            // most 11 times. An empty reply uses up an attempt without sending a change. Only a
            // CommunicationException is logged and rethrown.
            try
            {
                Unit gaugeUnit = null;
                var count = 0;
                do
                {
                    var response = GetResponse(Df2Commands.GetUnitCommand);

                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        var strings = response.Split('=');

                        if (strings.Count() > 1)
                        {
                            try
                            {
                                // A parse failure is logged and leaves gaugeUnit as it was: null
                                // on the first pass, otherwise the unit from an earlier reply.
                                gaugeUnit = Amount.DefualtOne(strings[1].Trim()).Unit;
                            }
                            catch (System.Exception e)
                            {
                                Logger.Debug(e, "Change Unit");
                            }
                        }

                        if (gaugeUnit == unit)
                        {
                            break;
                        }
                        else
                        {
                            GetResponse(Df2Commands.ChangeUnitCommand);
                        }
                    }
                } while (count++ < 10);
            }
            catch (CommunicationException ex)
            {
                Logger.Error(ex, "Exception while changing unit");
                throw;
            }
        }

        /// <summary>
        /// This method is triggered after <see cref="M:RALMEFEN.Jallatix.Devices.ExtendedMeasuringDeviceBase.OnGaugeBaseUnitChanged" />
        /// </summary>
        protected override void OnGaugeBaseUnitChanged()
        {
            // The base hook runs first, then the new gauge unit is copied so replies parsed by
            // AsciiGaugeResponse are read in the unit the gauge reports.
            base.OnGaugeBaseUnitChanged();
            AsciiGaugeResponse.Unit = GaugeBaseUnit;
        }

        /// <summary>
        /// This method is triggered after <see cref="P:RALMEFEN.Jallatix.Devices.ExtendedMeasuringDeviceBase.BaseUnit" /> is changed
        /// </summary>
        protected override void OnBaseUnitChanged()
        {
            // Keeps AsciiGaugeResponse.BaseUnit in step with the device base unit, which
            // GetPeakModes and reading conversion use.
            base.OnBaseUnitChanged();
            AsciiGaugeResponse.BaseUnit = BaseUnit;
        }

        /// <summary>
        /// Gets the current unit of the gauge
        /// </summary>
        internal Unit GetCurrentUnit()
        {
            // Returns null if no attempt yields a parseable unit or if any exception is thrown;
            // callers such as ExecutePreStartSequence check for null before using the result.
            Unit gaugeUnit = null;
            try
            {
                // Decremented before the test, so 3 gives exactly three queries.
                var retryCount = 3;
                do
                {
                    var response = GetResponse(Df2Commands.GetUnitCommand);
                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        var unitRespSplit = response.Split('=');

                        // Only a reply with exactly one '=' is used. "name=N\r\n" gives "N" after
                        // stripping tabs, CR and LF, while "a=b=c" splits into three parts and
                        // counts as no unit.
                        var units = unitRespSplit.Count() == 2
                            ? Regex.Replace(unitRespSplit[1], @"\t|\n|\r", "")
                            : string.Empty;

                        if (!string.IsNullOrEmpty(units))
                        {
                            gaugeUnit = Amount.Zero(units.Trim()).Unit;
                            break;
                        }
                        else
                        {
                            Logger.Debug("Current unit received for " + Name + " - " + units);
                        }
                    }
                    else
                    {
                        Logger.Debug("No unit received for " + Name);
                    }
                } while (--retryCount > 0);
            }
            catch (System.Exception e)
            {
                Logger.Error(e, "Error occured while retrieving unit for " + Name);
            }

            return gaugeUnit;
        }

        /// <summary>
        /// Guards GetResponse so one thread's write and reply read cannot interleave with another
        /// thread's exchange on the shared channel.
        /// </summary>
        private object _objectSync = new object();

        internal string GetResponse(Df2Command command)
        {
            lock (_objectSync)
            {
                int tries = 3;
                string response = null;
                try
                {
                    if (Connected)
                    {
                        // Flushing before the write keeps stale input from being read as this
                        // command's reply.
                        _communication.Flush();
                        Logger.Trace($"Writing the command {command.Data} to device {Name}");
                        Write(command);
                        Thread.Sleep(5);

                        // Commands that are not Get are only written; response stays null and is
                        // returned as such.
                        if (command.Access == EAccess.Get)
                        {
                            // Only a TimeoutException leads to another read, up to three reads in
                            // all. Any other exception falls to the outer catch.
                            do
                            {
                                try
                                {
                                    response = _communication.ReadLine();
                                    Logger.Trace($"Try - {tries + 1}: Data read for command {command.Data} - {response}");
                                    break;
                                }
                                catch (TimeoutException ex)
                                {
                                    Logger.Trace(
                                        $"Reading Timeout Exception {ex.Message} on command {command.Data}");
                                }
                            } while (--tries > 0);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Failures are logged at debug level and swallowed, so callers see null for a
                    // failed exchange, and also when the device is not connected.
                    Logger.Debug(e, $"GetResponse() failed for {Name} while performing the command {command.Data}");
                }

                return response;
            }
        }

        /// <summary>
        /// Sends SetDataCollectionCommand, the command used elsewhere both to enter and to leave
        /// DC-MODE. It then polls the operating status up to three times until the reply is one of
        /// the listed modes. Returns false, after logging, if no listed mode is seen or an
        /// exception occurs.
        /// </summary>
        private bool ResetMode()
        {
            var success = false;
            try
            {
                var modes = new[] { "N-MODE", "DC-MODE", "TP-MODE", "CP-MODE", "LA-MODE", "CCWPEAK-MODE", "CWPEAK-MODE", "CCWB-MODE", "CWB-MODE" };
                Logger.Debug("Sending DataCollection Mode to " + Name);
                GetResponse(Df2Commands.SetDataCollectionCommand);
                var tries = 3;
                var operatingMode = string.Empty;
                do
                {
                    operatingMode = GetResponse(Df2Commands.GetOperatingStatusCommand)?.Trim(' ', '\r', '\n');
                    // With tries counting down from 3, 4 - tries numbers the attempts 1, 2, 3.
                    Logger.Debug($"Try - {4 - tries}: Operating status received for {Name} is {operatingMode}");
                    if (!string.IsNullOrWhiteSpace(operatingMode) && modes.Contains(operatingMode))
                    {
                        success = true;
                        break;
                    }
                } while (--tries > 0);

                if (success)
                {
                    // A gauge still in DC-MODE gets the data-collection command again; any other
                    // recognised mode gets StartContinuousDataCommand.
                    GetResponse(operatingMode == "DC-MODE"
                        ? Df2Commands.SetDataCollectionCommand
                        : Df2Commands.StartContinuousDataCommand);
                }
                else
                {
                    Logger.Error(
                        "Couldn't Change the device to NORM mode due to either device is not Force gauge or it's running in Data Collection mode");
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e, "Error occured while changing the " + Name + " to NORM mode...");
            }
            return success;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Sets the device name to the actual gauge name retrieved from the gauge.
        /// </summary>
        /// <param name="name">The name to be set.</param>
        internal void SetDeviceName(string name)
        {
            Name = name;
        }

        #endregion


        #region IForceGauge

        #region Read Methods

        /// <summary>
        /// Reads Single command response from the device
        /// </summary>
        public override IResponse Read(ICommand command)
        {
            return _communication.Execute(command);
        }

        /// <summary>
        /// Reads the configuration, including hardware settings, from the device
        /// </summary>
        public override IDeviceConfiguration ReadConfiguration()
        {
            return Configuration;
        }

        /// <summary>
        /// Reads immediate data available from the device
        /// </summary>
        public override string Read()
        {
            return _communication.ReadLine();
        }
        /// <summary>
        /// Reads command response from th device as a single line
        /// </summary>
        public override IResponse ReadLine(ICommand command)
        {
            return _communication.Execute(command);
        }

        #endregion

        #region Write Methods

        /// <inheritdoc />
        public override void Write(ICommand command)
        {
            _communication.WriteToDevice(command);
        }

        /// <inheritdoc />
        public override void WriteLine(ICommand command)
        {
            _communication.WriteToDevice(command);
        }

        #endregion


        #region Connection

        /// <inheritdoc />
        public override void Connect()
        {
            base.Connect();
            if (Connected)
            {
                try
                {
                    // GaugeBaseUnit is set from the gauge first, because the next statement reads
                    // AsciiGaugeResponse.Unit, which OnGaugeBaseUnitChanged keeps equal to it.
                    // Newton is the fallback base unit when that unit is None or not named.
                    GaugeBaseUnit = GetCurrentUnit();

                    BaseUnit = AsciiGaugeResponse.Unit != Unit.None && AsciiGaugeResponse.Unit.IsNamed
                        ? BaseUnits.GetBaseUnit(AsciiGaugeResponse.Unit)
                        : ForceUnits.Newton;

                    // Readings are parsed without strict decimal-point checking.
                    AsciiGaugeResponse.StrictDecimalPointEnabled = false;

                    if (BaseUnit != null)
                    {
                        // The descriptor id is the numeric value of the quantity mapped from the
                        // base unit type, written as a string. GetCurrentReading uses it as the
                        // key for its reading lookup.
                        DataSourceDescriptorId = Convert.ToInt32(UnitTypeMapper.FromUnitType(BaseUnit.UnitType)).ToString();
                    }
                }
                catch (System.Exception e)
                {
                    // Any failure while reading the unit disconnects the device and is rethrown as
                    // a CommunicationException, so a half-set-up device does not stay connected.
                    Logger.Debug(e, $"Error occured while getting the basic information of the DF2 gauge connected to {Communication.Connection.Connection}");
                    if (Connected)
                    {
                        Disconnect();
                    }

                    throw new CommunicationException("Communication error while sending command to " + Communication.Connection.Connection, e);
                }


            }
        }

        #endregion Connection

        /// <inheritdoc />
        protected override bool GetVidPid(out string vid, out string pid)
        {
            // No VID or PID is reported; the false result tells the caller none is available.
            vid = pid = string.Empty;
            return false;
        }

        /// <inheritdoc />
        public override Amount MeasurementToAmount(float reading)
        {
            // Raw float readings are taken to be in BaseUnit.
            return new Amount(reading, BaseUnit);
        }

        #endregion

        /// <inheritdoc />
        public Df2Device(ICommunication communication)
            : this(communication.Connection.Connection, communication) { }

        /// <inheritdoc />
        public Df2Device(string name, ICommunication communication)
            : base(communication)
        {
            // The channel is stored before Df2Measurement and Df2Configuration are built, because
            // both receive this device and reach the channel through it. The one-argument
            // constructor names the device after its connection.
            _communication = communication;
            Id = "0";
            DataSourceType = EDataSource.Primary;
            IsEnabled = true;
            Measurement = new Df2Measurement(this);
            Configuration = new Df2Configuration(this);
            Name = name;
        }
    }
}
