/*
 * Presents a TCM machine as a measuring data source. The constructor wraps the machine's
 * communication link in either a Df2Device or a Df3Device. Measurement, identity and configuration
 * members forward to that inner device, while ReturnToZero, Jog and Speed go to the TCM device
 * itself. The inner device's Disconnected event is passed on through this object's own event.
 */
using RALMEFEN.Devices;
using System;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.DF2;
using RALMEFEN.Jallatix.Devices;
using RALMEFEN.Test.Common;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class TCMDataSource : IExtendedMeasuringDevice, IAttachedDataSource, IExtensionOperation
    {
        private readonly ExtendedMeasuringDeviceBase _dfDevice;
        private readonly TCMDevice _tmcDevice;
        
        public event EventHandler Disconnected;

        /// <summary>
        /// Model, SerialNumber and Unit each call ReadConfiguration on every access, so each read
        /// goes through the inner device's configuration object.
        /// </summary>
        public string Model => ReadConfiguration().Model;
        public string SerialNumber => ReadConfiguration().SerialNumber;
        public string Unit => ReadConfiguration().Unit;
        public StandardUnits.EQuantity QuantityType => _dfDevice.QuantityType;
        public string Name => _dfDevice.Name;
        public string Type => _dfDevice.Type;

        public IDeviceConfiguration ReadConfiguration()
        {
            return _dfDevice.ReadConfiguration();
        }

        public string Id => _dfDevice.Id;

        public EDataSource DataSourceType => _dfDevice.DataSourceType;

        public Unit BaseUnit => _dfDevice.BaseUnit;

        /// <summary>
        /// Fixed at true, whatever state the inner device is in.
        /// </summary>
        public bool IsActive => true;

        public bool IsEnabled
        {
            get => _dfDevice.IsEnabled;
            set => _dfDevice.IsEnabled = value;
        }

        public string DataSourceDescriptorId => _dfDevice.DataSourceDescriptorId;

        public Unit GaugeBaseUnit => _dfDevice.GaugeBaseUnit;
        
        internal TCMDataSource(string name, TCMDevice tcmDevice)
        {
            _tmcDevice = tcmDevice;

            // This is a plain substring test anywhere in the name. For example, "DF2-100" gives a
            // Df2Device, and so would any other name containing "2-", such as "X12-5".
            if (IsDf2(name))
            {
                _dfDevice = new Df2Device(name, tcmDevice.Communication);
            }
            else
            {
                _dfDevice = new Df3Device(name, tcmDevice.Communication, tcmDevice);
            }

            // The original sender s is passed through, so subscribers see the inner device as the
            // sender rather than this wrapper.
            _dfDevice.Disconnected += (object s, EventArgs e) => { Disconnected?.Invoke(s, e); };
        }

        private bool IsDf2 (string name)
        {
            return name.Contains("2-");
        }
        
        public Amount MeasurementToAmount(float reading)
        {
            return _dfDevice.MeasurementToAmount(reading);
        }

       public IMeasurement Measurement => _dfDevice.Measurement;

        public void ReturnToZero()
        {
            _tmcDevice.ReturnToZero();
        }

        public void Jog(EJog direction)
        {
            _tmcDevice.Jog(direction);
        }

        public void Jog(EJog direction, Amount speed)
        {
            _tmcDevice.Jog(direction, speed);
        }

        public Amount Speed
        {
            get => _tmcDevice.Speed;
            set => _tmcDevice.Speed = value;
        }

        public ExtendedMeasuringDeviceBase Device => _dfDevice;

        public IAttachedDataSource[] AttachedDataSources => _dfDevice.AttachedDataSources;
    }
}
