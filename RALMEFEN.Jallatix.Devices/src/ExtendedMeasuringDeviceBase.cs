/*
 * Common base for measuring devices that deliver readings through an IMeasurement. It keeps
 * identity, enablement and unit data, converts raw float readings from the gauge unit to the base
 * unit, and handles connecting with retries and USB removal events. Setting GaugeBaseUnit
 * recomputes QuantityType. Setting IsEnabled refreshes the measurement's attached data sources
 * and, for an enabled device with a defined quantity, copies both units into AsciiGaugeResponse.
 * Data-source lookups go through the MeasurementBase behind Measurement, so AllDataSources and
 * EnableMeasuringDevice need Measurement to be a MeasurementBase.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;
using System.Threading;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using StandardUnits;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    /// <summary>
    /// Represents a devices from which device can read measurements from.
    /// </summary>
    [DataContract]
    public abstract class ExtendedMeasuringDeviceBase : DeviceBase, IExtendedMeasuringDevice, IUsbWatcher
    {
        internal const string VID = "1FA2";

        /// <inheritdoc />
        public string Id { get; protected set; }

        /// <inheritdoc />
        public EDataSource DataSourceType { get; protected set; }

        /// <inheritdoc />
        public IMeasurement Measurement { get; set; }

        private bool _isEnabled;

        public bool IsActive { get; protected set; } = true;

        /// <inheritdoc />
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // An inactive device can never be enabled. Every assignment, even of the same
                // value, reruns the data-source update.
                _isEnabled = IsActive & value;
                OnAttachedDataSourcesUpdated();
            }
        }


        /// <inheritdoc />
        public bool IsSimulatedDevice { get; protected set; }

        /// <inheritdoc />
        public string DataSourceDescriptorId { get; protected set; }

        private Unit _gaugeBaseUnit;
        /// <inheritdoc />
        public Unit GaugeBaseUnit 
        { 
            get => _gaugeBaseUnit; 
            protected internal set 
            {
                _gaugeBaseUnit = value;
                OnGaugeBaseUnitChanged();
            }
        }

        /// <inheritdoc />
        public EQuantity QuantityType { get; private set; }

        private Unit _baseUnit;
        /// <inheritdoc />
        public Unit BaseUnit { get =>
                _baseUnit;
            protected set
            {
                _baseUnit = value;
                OnBaseUnitChanged();
            }
        }

        protected static new NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        protected ExtendedMeasuringDeviceBase(ICommunication communication) : base(communication)
        {
  
        }

        protected virtual void OnGaugeBaseUnitChanged()
        {
            // A null gauge unit maps to Unknown; otherwise the quantity follows from the unit
            // type.
            QuantityType = GaugeBaseUnit == null ? EQuantity.Unknown : UnitTypeMapper.FromUnitType(GaugeBaseUnit.UnitType);
        }

        protected virtual void OnBaseUnitChanged()
        {
        }

        protected abstract bool GetVidPid(out string vid, out string pid);

        public event EventHandler Disconnected;

        protected internal void OnDisconnected()
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        protected void OnAttachedDataSourcesUpdated()
        {
            if (Measurement is MeasurementBase measurementBase)
            {
                measurementBase.UpdateAttachedDataSources();
            }

            // Units are pushed to AsciiGaugeResponse only for an enabled device whose quantity is
            // not NotDefined.
            if(IsEnabled && QuantityType != EQuantity.NotDefined)
            {
                AsciiGaugeResponse.Unit = GaugeBaseUnit;
                AsciiGaugeResponse.BaseUnit = BaseUnit;
            }
        }

        /// <inheritdoc />
        public bool HasAttachedDataSource()
        {
            return AttachedDataSources != null && AttachedDataSources.Any();
        }

        /// <inheritdoc />
        public virtual Amount MeasurementToAmount(float reading)
        {
            // Going through decimal keeps the float's printed digits: 0.1f widened directly gives
            // 0.10000000149011612, but via decimal it gives 0.1. The value is then converted from
            // the gauge unit to the base unit.
            return new Amount(Convert.ToDouble(Convert.ToDecimal(reading)), GaugeBaseUnit).ConvertedTo(BaseUnit);
        }

        /// <inheritdoc />
        public void EnableMeasuringDevice(params string[] dataSourceIds)
        {
            var dataSourceItems = AllDataSources();
            // With ids, each data source is enabled exactly when its Id is listed; with null or no
            // ids, all of them are disabled.
            if (dataSourceIds != null && dataSourceIds.Any())
            {
                foreach (var dataSource in dataSourceItems)
                {
                    dataSource.IsEnabled = dataSourceIds.Contains(dataSource.Id);
                }
            }
            else
            {
                Array.ForEach(dataSourceItems, p => p.IsEnabled = false);
            }
        }

        /// <inheritdoc />
        public IExtendedMeasuringDevice[] AllDataSources()
        {
            // The cast throws if Measurement is not a MeasurementBase.
            return ((MeasurementBase)Measurement).MeasuringDevices.ToArray();
        }

        internal bool WaitAndConnect(int waitTimeInMillisecond, int tryCount = 3)
        {
            // Returns at once when already connected. Otherwise it sleeps before each attempt, for
            // at most tryCount attempts; for example, 500 ms and 3 tries wait up to about 1.5 s
            // plus connect time. A tryCount of zero or less never reaches zero after the
            // decrement, so the loop then runs until connected.
            while (!Connected)
            {
                Thread.Sleep(waitTimeInMillisecond);
                TryConnect();

                if (--tryCount == 0)
                {
                    break;
                }
            }

            return Connected;
        }

        internal void TryConnect()
        {
            try
            {
                // Connection failures are logged and swallowed, so callers check Connected
                // instead.
                Connect();
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, $"Error occured while TryConnecting the {Name}");
            }
            
        }

        internal string GetDataSourceDescriptorId(Unit unit)
        {
            string dataSourceDescriptorId = string.Empty;
            // A unit type equal to the gauge's own wins. Otherwise the last attached source whose
            // gauge unit type matches supplies the id, and string.Empty is returned when none
            // match.
            if (unit.UnitType == GaugeBaseUnit.UnitType)
            {
                dataSourceDescriptorId = DataSourceDescriptorId;
            }
            else if (AttachedDataSources != null)
            {
                foreach (var dataSource in AttachedDataSources)
                {
                    if (dataSource is IExtendedMeasuringDevice measuringDevice)
                    {
                        if (unit.UnitType == measuringDevice.GaugeBaseUnit?.UnitType)
                        {
                            dataSourceDescriptorId = measuringDevice.DataSourceDescriptorId;
                        }
                    }
                }    
            }

            return dataSourceDescriptorId;
        }

        public void OnEventArrived(EventArrivedEventArgs args, bool pluggedIn)
        {
            // Only removal events count, and only while not connected. The device id must contain
            // "VID_x&PID_y".
            if (!pluggedIn)
            {
                if (!Connected)
                {
                    var usbDeviceId = string.Empty;
                    if (args.NewEvent.GetPropertyValue("TargetInstance") is ManagementBaseObject managementBaseObject)
                    {
                        usbDeviceId = managementBaseObject.GetPropertyValue("DeviceID")?.ToString();

                        if (!string.IsNullOrEmpty(usbDeviceId))
                        {
                            // No event is raised when GetVidPid returns false. A match is a plain
                            // substring test on the WMI DeviceID.
                            if (GetVidPid(out var vid, out var pid))
                            {
                                var vidPid = $"VID_{vid}&PID_{pid}";

                                if (usbDeviceId.Contains(vidPid))
                                {
                                    OnDisconnected();
                                }
                            }
                        }
                        Logger.Debug($"<-----Device {usbDeviceId} is {(pluggedIn ? "plugged-in" : "plugged-out")}----->");
                    }
                }
            }
        }

        internal static T SafeGet<T>(Func<T> getFunc, T defaultValue) 
        {
            try
            {
                // Any exception is logged at Debug level and replaced by defaultValue.
                return getFunc.Invoke();
            }
            catch(System.Exception ex)
            {
                Logger.Debug(ex);
            }

            return defaultValue;
        }
    }
}
