using System;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    /// <summary>
    /// Jallatix DF2 configuration class. It provides configuration options specific to DF2 device
    /// </summary>
    public class Df2Configuration : IDeviceConfiguration, IDeviceDescription, IForceGaugeConfiguration
    {

        /// <summary>
        /// Gets or sets the Gauge measuring mode.
        /// </summary>
        public EMode Mode
        {
            // Parses the gauge's reported mode back into EMode, so an unrecognised status string
            // makes this getter throw.
            get => (EMode)Enum.Parse(typeof(EMode), ((IForceMeasurement)Device.Measurement).GetCurrentMode());
            set => ((IForceMeasurement)Device.Measurement).SetMode(value.ToString());
        }

        /// <summary>
        /// Gets model of the gauge device
        /// </summary>
        public string Model
        {
            get
            {
                // The gauge name reply arrives with line endings and padding, which are stripped
                // here; a null reply stays null.
                var name = Device.GetResponse(Df2Commands.GaugeNameCommand);
                return name?.Trim('\r', '\n', ' ');
            }
        }

        /// <summary>
        /// Gets serial number of the device
        /// </summary>
        public string SerialNumber
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets or sets unit of the gauge reading.
        /// </summary>
        public string Unit
        {
            get
            {
                var unit = Device.GetCurrentUnit();
                // Only a real unit is copied into GaugeBaseUnit, so a failed or None reading
                // leaves the last known unit in place.
                if (unit != null && unit != TypedUnits.Unit.None)
                {
                    Device.GaugeBaseUnit = unit;
                }

                return unit?.Symbol;
            }
            set { SetUnit(value); }
        }

        /// <summary>
        /// Gets Device type.
        /// </summary>
        public string GaugeName => Device.GetResponse(Df2Commands.GaugeNameCommand);

        /// <summary>
        /// Resets the gauge.
        /// </summary>
        public void Reset()
        {
            Device.Measurement.Reset();
        }

        /// <summary>
        /// Sets zero as gauge reading
        /// </summary>
        public void SetZero()
        {
            Device.Measurement.ResetReading();
        }

        /// <summary>
        /// Sets the unit.
        /// </summary>
        /// <param name="unit">The unit.</param>
        public void SetUnit(string unit)
        {
            // A null or empty unit throws rather than cycling the gauge with nothing to match.
            if (!string.IsNullOrEmpty(unit))
            {
                var count = 0;

                var unitValue = Device.GetCurrentUnit();
                // The gauge has no direct set-unit command, so each ChangeUnitCommand steps to its
                // next unit until the symbol matches. This throws if GetCurrentUnit returns null.
                while (unitValue.Symbol != unit)
                {
                    Device.GetResponse(Df2Commands.ChangeUnitCommand);
                    unitValue = Device.GetCurrentUnit();
                    // Caps the cycling at about twelve steps so an unreachable unit cannot loop
                    // forever; the gauge is then left on whatever unit it reached.
                    if (count++ > 10) break;
                }

                // The unit actually reached is recorded even when it is not the one requested.
                if (!string.IsNullOrEmpty(unitValue?.Symbol))
                {
                    Device.GaugeBaseUnit = unitValue;
                }
            }
            else
            {
                throw new ArgumentNullException($"{nameof(Unit)} cannot be null or empty");
            }
        }



        /// <summary>
        /// User can save the configuration to hardware memory, if available.
        /// </summary>
        public void Save()
        {
        }

        /// <summary>
        /// Gets the Df2Device.
        /// </summary>
        public Df2Device Device { get; }


        /// <summary>
        /// Initializes a new instance of the <see cref="Df2Configuration"/> class.
        /// </summary>
        /// <param name="device">The <see cref="Df2Device"/>.</param>
        public Df2Configuration(Df2Device device)
        {
            // Measurement and configuration both go through this device for all gauge traffic.
            Device = device;
        }

        /// <summary>
        /// Gets or sets <see cref="IProperty"/> that corresponds to the given property
        /// </summary>
        /// <param name="name">The Property name.</param>
        /// <returns>Corresponds to the Property returned by the Port.</returns>
        public IProperty this[string name]
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Gets firmware version of the device.
        /// </summary>
        public string FirmwareVersion
            => throw new NotSupportedException();

        /// <summary>
        /// Gets collection of <see cref="IProperty"/>.
        /// </summary>
        public IProperty[] Properties
            => throw new NotSupportedException();
    }
}
