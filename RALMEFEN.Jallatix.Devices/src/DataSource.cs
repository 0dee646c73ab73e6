/*
 * Represents one attached measuring source. The constructor asks the device for its
 * identification, splits it into model, serial number and unit, and derives the gauge and base
 * units from that unit. It then builds the measurement and operations objects on top. Enabling the
 * source copies its units into the static AsciiGaugeResponse settings, which every gauge response
 * shares. Configuration is only handed out while IsConnected is true.
 */
using NLog;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using StandardUnits;
using System;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class DataSource : IDf3AttachedDataSource
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ICommandBuilder _commandBuilder;
        private IDataSourceConfiguration _configuration; 
        private readonly IExtendedMeasuringDevice _primaryDevice;
        private bool _isEnabled = false;

        public string Name { get; private set; } = string.Empty;

        public string Model { get; private set; } = string.Empty;

        public string SerialNumber { get; private set; } = string.Empty;

        public string Unit { get; private set; } = string.Empty;

        internal DataSource(IExtendedMeasuringDevice primaryDevice, ICommandBuilder commandBuilder, int id, bool connected, string dsIdentification)
        {
            _commandBuilder = commandBuilder;
            _primaryDevice = primaryDevice;
            Id = id.ToString();
            IsConnected = connected;
            DataSourceType = EDataSource.AxM;
            _configuration = new DataSourceConfiguration(_commandBuilder, this, primaryDevice);            
            // Must run before the next line, which reads the BaseUnit this call sets.
            UpdateDataSource(dsIdentification);
            // The id is 24 plus the quantity enum value: a quantity whose value is 2 gives "26".
            DataSourceDescriptorId = Convert.ToInt32(24 + UnitTypeMapper.FromUnitType(BaseUnit.UnitType)).ToString();
            Measurement = new DataSourceMeasurement(this, _commandBuilder, (primaryDevice.Measurement as MeasurementBase)?.GaugeReader);
            Operations = new Operations(_commandBuilder, this, _configuration as Configuration);
        }

        internal IOperations Operations { get; private set; }            
        public EQuantity QuantityType { get; private set; }
        public string Type
        {
            get => "AxM";
        } 

        public IAttachedDataSource[] AttachedDataSources { get; }

        public IDevice Device { get => _primaryDevice as IDevice; }

        public bool IsConnected { get; internal set; }

        public string Id { get; }

        public EDataSource DataSourceType { get; }

        public Unit BaseUnit { get; private set; }

        public bool IsActive => true;

        public bool IsEnabled 
        {
            get => _isEnabled;
            set
            {
                var oldValue = _isEnabled;
                // IsActive is always true here, so the requested value is stored as given;
                // OnEnabled runs on every set, even when the value does not change.
                _isEnabled = IsActive && value;
                OnEnabled(oldValue, value);
            }
        }

        public string DataSourceDescriptorId { get;  private set;}
        public Unit GaugeBaseUnit { get; private set; }

        /// <summary>
        /// Takes a raw float in the gauge's own unit and converts it to BaseUnit.
        /// </summary>
        public Amount MeasurementToAmount(float reading) => new Amount(reading, GaugeBaseUnit).ConvertedTo(BaseUnit);

        public IMeasurement Measurement { get; }

        public IDataSourceConfiguration Configuration
        {
            // Null while disconnected; ReadConfiguration follows the same rule.
            get => IsConnected ? _configuration : null;
            internal set => _configuration = value;
        }

        protected virtual void OnEnabled(bool oldValue, bool value)
        {
            (Measurement as DataSourceMeasurement)?.UpdateAttachedDataSources();

            // Only enabling pushes units; disabling leaves the static AsciiGaugeResponse units as
            // they were, so the last source enabled decides them for all responses.
            if (IsEnabled)
            {
                AsciiGaugeResponse.Unit = GaugeBaseUnit;
                AsciiGaugeResponse.BaseUnit = BaseUnit;
            }
        }

        public event EventHandler Disconnected;
        protected virtual void OnDisconnected() => Disconnected?.Invoke(this, EventArgs.Empty);

        #region IMeasuringDevice


        public IDeviceConfiguration ReadConfiguration() => IsConnected ? _configuration : null;

        #endregion

        #region Private Methods

        private void UpdateDataSource(string dsIdentification)
        {
            var response = _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.DEVICEIDENTIFICATION, EAccess.Get, null, Convert.ToByte(Id)));
            // The device reply wins unless it is null or blank once every "NA" is removed: "NA"
            // alone, or " NA ", falls back to the passed identification.
            if (!string.IsNullOrEmpty(response.Data?.ToString()?.Replace("NA", "").Trim()))
            {
                dsIdentification = response.Data.ToString();
            }

            if (dsIdentification != null)
            {
                try
                {
                    Name = dsIdentification.ToString();
                    // Expects "model serial unit" or "model unit"; an empty or one-word reply throws
                    // and the unit falls back to lbf.
                    var status = Name.Split(" ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    Model = status[0];
                    // "M100 12345 lbf" gives serial 12345 and unit lbf; "M100 N" gives an empty
                    // serial and unit N; words after the third are ignored.
                    if (status.Length > 2)
                    {
                        SerialNumber = status[1];
                        Unit = status[2];
                    }
                    else
                    {
                        SerialNumber = string.Empty;
                        Unit = status[1];
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Debug(ex, "Error occured while retrieving the DataSource information");
                    Unit = "lbf";
                }
                finally
                {
                    // Runs after the lbf fallback too, so the units always come from Unit; with a
                    // null identification this whole block is skipped and the units stay unset.
                    GaugeBaseUnit = Amount.DefualtOne(Unit).Unit;
                    BaseUnit = BaseUnits.GetBaseUnit(GaugeBaseUnit);
                    QuantityType = GaugeBaseUnit != null ? UnitTypeMapper.FromUnitType(GaugeBaseUnit.UnitType) : EQuantity.Undefined;
                }
                Logger.Debug($"Attached DataSource Found {Name}");
            }
        }

        #endregion
    }
}
