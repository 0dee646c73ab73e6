/*
 * Supplies fixed, read-only configuration for a simulated device. The constructor fixes Model and
 * the available unit symbols from the quantity of the owning device's base unit, while Unit
 * follows that base unit on each read. Properties carrying ExportableProperty are turned into
 * constant, non-configurable IProperty entries by reflecting over this class. Calibration,
 * hardware and firmware-update members throw NotSupportedException, and Save and Refresh do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using StandardUnits;
using TypedUnits;
using RALMEFEN.Test.Common;

namespace RALMEFEN.Jallatix.Devices.Simulation;

internal class SimulatedConfiguration : IDataSourceConfiguration
{
    readonly ExtendedMeasuringDeviceBase _deviceBase;

    [ExportableProperty(IsExportable = true)]
    public string Model { get; }
    
    [ExportableProperty(IsExportable = true)] public int Resolution { get; set; } = 2;

    [ExportableProperty(IsExportable = true)]
    public string SerialNumber => "10101";

    /// <summary>
    /// Computed on each read from the device's current BaseUnit rather than stored.
    /// </summary>
    [ExportableProperty(IsExportable = true)]
    public string Unit => _deviceBase.BaseUnit.ToString();

    [ExportableProperty(IsExportable = true)]
    public string FirmwareVersion => "0.0.0";

    public IProperty[] Properties => GetProperties();

    public IProperty this[string name]
    {
        get => GetProperty(name);
        // The indexer is read-only; assigning through it always throws.
        set => throw new NotSupportedException();
    }

    [ExportableProperty(IsExportable = false)]
    [Browsable(false)]
    public DateTime LastCalibrationDate => throw new NotSupportedException();

    [ExportableProperty(IsExportable = false)]
    [Browsable(false)]
    public DateTime CalibrationDueDate => throw new NotSupportedException();

    [ExportableProperty(IsExportable = false)]
    [Browsable(false)]
    public int DueDaysForCalibrationWarning => throw new NotSupportedException();

    [ExportableProperty(IsExportable = false)]
    [Browsable(false)]
    public string HardwareVersion => throw new NotSupportedException();
    
    [ExportableProperty(IsExportable = true)]
    public string[] AvailableUnits { get; }
    
    public virtual void Refresh() { }

        /// <summary>
        /// Called without an argument, CallerMemberName supplies the calling member's name. An
        /// unknown or case-mismatched name still yields a property with a null Value, since
        /// GetPropValue returns default when no property matches.
        /// </summary>
        IProperty GetProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            var value = AttributeHelper.GetPropValue<SimulatedConfiguration, string>(this, propertyName);

            return new DeviceProperty()
            {
                CanConfigure = false,
                IsConstant = true,
                Name = propertyName,
                Value = value
            };
        }

        public IProperty[] GetProperties()
        {
            var list = new List<IProperty>();
            // Selection needs only the ExportableProperty attribute, whatever its IsExportable
            // value. Entries then drop out through the catch: getters that throw (the calibration
            // and hardware members) and values that are not strings, because GetPropValue casts to
            // string. So Resolution and AvailableUnits are skipped, and Model, SerialNumber, Unit
            // and FirmwareVersion remain.
            foreach (var prop in typeof(SimulatedConfiguration).GetProperties().Where(prop =>
                                 System.Attribute.IsDefined(prop, typeof(ExportableProperty))))
            {
                try
                {
                    var result = GetProperty(prop.Name);
                    if (result is not null)
                        list.Add(result);
                }
                catch { }
            }
            return list.ToArray();
        }

        public void Save() { }

        internal SimulatedConfiguration(ExtendedMeasuringDeviceBase deviceBase)
        {
            _deviceBase = deviceBase;
            // The base unit's type decides the model text. Only force, length and torque are
            // accepted; anything else throws NotSupportedException, so no configuration can be
            // built for other quantities.
            var unit = UnitTypeMapper.FromUnitType(_deviceBase.BaseUnit.UnitType);
            Model = unit switch
            {
                EQuantity.Force => "DFS3-075",
                EQuantity.Length => "TCM-125S",
                EQuantity.Torque => "DFS3-RND-075",
                _ => throw new NotSupportedException()
            };

            // Symbols of every unit UnitManager lists for the base unit's type, fixed at
            // construction.
            AvailableUnits = UnitManager.GetUnits(_deviceBase.BaseUnit.UnitType).Select(p=>p.Symbol).ToArray();
        }

        public void SetBootMode()
        {
            throw new NotSupportedException();
        }

        public FirmwareUpdateResult UpdateFirmware(string firmwareFile, bool eraseAll = false)
        {
            throw new NotSupportedException();
        }

        public event EventHandler<ProgressEventArgs> FirmwareUpdating;

        protected virtual void OnFirmwareUpdating(ProgressEventArgs e)
        {
            FirmwareUpdating?.Invoke(this, e);
        }
    }
