/*
 * Wraps a DF3 force gauge as an extended measuring device. The constructor picks an ASCII or
 * non-ASCII measurement module from the communication's protocol and takes that module's command
 * builder. It shares the builder with the configuration and operations objects it creates. It then
 * scans the gauge once, connecting only if needed, to read the gauge unit and the attached data
 * sources, and it disconnects again if it was not connected before. Command reads go through the
 * communication's Execute and writes through its Write. Connect also sets the gauge clock when the
 * operations ask for it.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization;
using StandardUnits;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    [DataContract]
    public class Df3Device : ExtendedMeasuringDeviceBase, ICommunicationInfo, IDisposable, IAddressable<int>
    {
        /// <summary>
        /// Returned together with the inherited VID by GetVidPid, and used by Df3Scanner to pick
        /// which serial ports to probe.
        /// </summary>
        internal const string PID = "4004";
        internal const string DeviceType = "DF3";
        private readonly ICommandBuilder _commandBuilder;
        public static bool SimulateAxM { get; set; }
        internal IDf3Configuration Configuration { get; }

        public override string Type => DeviceType;

        [IgnoreDataMember]
        public ICommunication Communication { get; }

        public IOperations DeviceOperations { get; }

        /// <summary>
        /// Falls back to the default Df3Configuration.DeviceAddress only when Configuration is
        /// null.
        /// </summary>
        public int Address => ((IAddressable<int>)Configuration)?.Address ?? Df3Configuration.DeviceAddress;

        internal ICommandBuilder CommandBuilder => _commandBuilder;

        /// <summary>
        /// Any communication other than a TCMComCommunication in ASCII mode gives false.
        /// </summary>
        internal bool IsAsciiEnabled => (Communication as TCMComCommunication)?.IsAsciiProtocol == true;

        public Df3Device(string name, ICommunication communication, ExtendedMeasuringDeviceBase deviceBase = null) : base(communication)
        {
            Id = "0";
            Name = name;
            DataSourceType = EDataSource.None;
            Communication = communication;
            IsEnabled = true;
            BaseUnit = BaseUnits.GetBaseUnit(EQuantity.Force);
            DataSourceDescriptorId = Convert.ToInt32(EQuantity.Force).ToString();

            Logger.Debug("Creating the measurement module...");
            // The order matters here: the module must exist before the next line reads its
            // CommandBuilder, and that cast assumes both module types derive from MeasurementBase.
            Measurement = (communication as TCMComCommunication)?.IsAsciiProtocol == true ? new Df3AsciiMeasurement(deviceBase, this) : (IMeasurement)new Measurement(this);
            _commandBuilder = ((MeasurementBase)Measurement).CommandBuilder;
            // Configuration is built before the operations because Operations receives it, as null
            // if it is not a Configuration.
            Configuration = new Df3Configuration(_commandBuilder, this);
            DeviceOperations = new Operations(_commandBuilder, this, Configuration as Configuration);
            // Runs last because the scan uses DeviceOperations and the shared command builder.
            ScanDataSourcesAndGaugeUnit();
        }

        protected override bool GetVidPid(out string vid, out string pid)
        {
            vid = VID;
            pid = PID;
            return true;
        }

        public override void Connect()
        {
            // UpdateTime returns early when not Connected, so it must follow base.Connect.
            base.Connect();
            UpdateTime();
        }

        public override IResponse Read(ICommand command)
        {
            return Execute(command);
        }

        /// <summary>
        /// Only command-based reads are supported on this device.
        /// </summary>
        public override string Read()
        {
            throw new NotSupportedException();
        }

        public override void Write(ICommand command)
        {
            _communication.Write(command);
        }

        public override IResponse ReadLine(ICommand command)
        {
            return Execute(command);
        }

        public override IDeviceConfiguration ReadConfiguration()
        {
            return Configuration;
        }

        public override void WriteLine(ICommand command)
        {
            Write(command);
        }

        /// <summary>
        /// Returns this device's own module when both the data source type and the unit match.
        /// Otherwise it returns the first attached source whose base unit is compatible, without
        /// checking dataSource. It returns null if neither matches.
        /// </summary>
        public IMeasurement GetMeasurementModule(EDataSource dataSource, EQuantity quantity)
        {
            IMeasurement module = null;
            var baseUnit = BaseUnits.GetBaseUnit(quantity);
            if (DataSourceType == dataSource && BaseUnit.IsCompatibleTo(baseUnit))
            {
                module = Measurement;
            }
            else
            {
                if (AttachedDataSources.FirstOrDefault(p => ((IExtendedMeasuringDevice)p).BaseUnit.IsCompatibleTo(baseUnit)) is IExtendedMeasuringDevice attachedSource)
                {
                    module = attachedSource.Measurement;
                }
            }
            return module;
        }

        internal IResponse Execute(ICommand command) => _communication.Execute(command);

        internal void SetDeviceName(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Skipped when disconnected or when SyncSystemTimeOnConnect is off. A failed clock update
        /// is only logged, so Connect still succeeds.
        /// </summary>
        internal void UpdateTime()
        {
            if (!Connected)
                return;

            var deviceOps = DeviceOperations;
            if (deviceOps is { SyncSystemTimeOnConnect: true })
            {
                try
                {
                    DeviceOperations.SetTime(DateTime.Now);
                }
                catch (System.Exception e)
                {
                    Logger.Debug(e, "Could not update the gauge timer");
                }
            }
        }

        private System.Collections.Generic.IEnumerable<object> GetConnectedDataSources()
        {
            var response = ((ICommandExecute<ICommand>)_commandBuilder).Execute(_commandBuilder.Build(EDf3Command.CONNECTEDSOURCES, EAccess.Get, null, null));

            // A missing response or missing data yields null, which the scan treats as no attached
            // sources.
            if (response?.Data == null) return null;

            if (Measurement is Df3AsciiMeasurement)
            {
                // The ASCII reply is one comma-separated string, for example "3,1,0" becomes the
                // three elements "3", "1" and "0". Other protocols are expected to return an
                // object array, and any other type gives null.
                return response.Data.ToString()?.Split(",", StringSplitOptions.RemoveEmptyEntries).Cast<object>();
            }
            
            return response.Data as object[];
        }

        private void ScanDataSourcesAndGaugeUnit()
        {
            Logger.Debug("Scanning the data source and device unit");
            var previousState = Connected;
            if (!Connected)
            {
                Connect();
            }

            // Defaults to the force base unit so GaugeBaseUnit is set even if the unit query
            // fails.
            GaugeBaseUnit = BaseUnit;
            var dataSources = new System.Collections.Generic.List<DataSource>();

            try
            {
                var unit = ((Operations)DeviceOperations).Unit;
                if (!string.IsNullOrEmpty(unit))
                {
                    // The unit string is trimmed of NUL padding before it is parsed.
                    GaugeBaseUnit = Amount.DefualtOne(unit.Trim('\0')).Unit;
                    Logger.Info($"{GaugeBaseUnit} is the DF3 base unit");
                }

                var sources = GetConnectedDataSources()?.ToArray();
                if (sources != null)
                {
                    // Element 0 is skipped. In ASCII mode the source id is the element's value,
                    // otherwise it is the index. For example, ASCII ["x","2","0","5"] adds ids 2
                    // and 5, while non-ASCII [a,1,0,1] adds ids 1 and 3. Zero values are never
                    // added.
                    for (var i = 1; i < sources.Count(); i++)
                    {
                        var sourceId = IsAsciiEnabled ? Convert.ToInt32(sources.ElementAt(i)) : i;
                        var isEnabled = Convert.ToInt32(sources.ElementAt(i)) > 0;

                        if (isEnabled)
                        {
                            dataSources.Add(new DataSource(this, _commandBuilder, sourceId, isEnabled, string.Empty));
                        }
                    }
                }

                if (Measurement is Df3AsciiMeasurement) 
                {
                    AsciiGaugeResponse.Unit = GaugeBaseUnit;
                    AsciiGaugeResponse.BaseUnit = BaseUnit;
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged and swallowed, so sources collected before the failure are
                // still assigned below.
                Logger.Error(e, "Error occured while retrieving the gauge base unit / attached datasources");
            }

            // Replaced even when empty, so any previously attached sources are cleared.
            AttachedDataSources = dataSources.ToArray();

            if (!previousState)
            {
                Disconnect();
            }

            // Raised after the connection state has been restored.
            OnAttachedDataSourcesUpdated();
        }
    }
}
