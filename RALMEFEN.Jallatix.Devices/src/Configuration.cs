/*
 * Exposes a device's settings as typed properties whose accessors all go through one
 * PropertyConverter. Each getter or setter passes its own name, captured by CallerMemberName, so
 * the converter learns which property is being accessed. Most properties address the device by its
 * Id converted to a byte, while the calibration ones send no address. The indexer and Properties
 * reach the same settings by name or as a list. Subclasses supply boot mode and firmware update,
 * and report progress through FirmwareUpdating.
 */
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Common;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace RALMEFEN.Jallatix.Devices
{
    public abstract class Configuration : IDataSourceConfiguration
    {
        protected readonly ICommandBuilder _commandBuilder;
        protected readonly IExtendedMeasuringDevice _measuringSource;
        internal PropertyConverter<Configuration, EDf3Command> _propertyConverter;
        internal List<IProperty> _exportableProperties;
        
        /// <summary>
        /// Indexer to handle device properties
        /// </summary>
        /// <param name="name">Specidies the property to handle.</param>
        /// <returns></returns>
        public virtual IProperty this[string name]
        {
            get
            {                
                return GetProperty(name, false, true);
            }
            set
            {                
                // Only value.Value is sent, wrapped as the single data item, and the device Id
                // must convert to a byte (0 to 255) or Convert.ToByte throws.
                SetProperty(Convert.ToByte(_measuringSource.Id), new object[]{value.Value}, name);
            }
        }

        /// <summary>
        /// Gets the all properties supported.
        /// </summary>
        [Browsable(false)]
        public IProperty[] Properties
        {
            get => GetProperties();
        }

        [ExportableProperty(CanConfigure = false,
            Command = EDf3Command.FIRMWAREVERSION,
            IsConstant = true)]
        public string FirmwareVersion
        {
            get
            {
                // Get main firmware version
                var firmwareVersion = GetProperty<string>(BitConverter.ToUInt16(new byte[] { Convert.ToByte(_measuringSource.Id), 1 }), nameof(FirmwareVersion));
                // Get build version                
                var buildVersion = StringToBuildVersion(GetProperty<string>(BitConverter.ToUInt16(new byte[] { Convert.ToByte(_measuringSource.Id), 2 }), nameof(FirmwareVersion)));
                // The two reads above use keys built from bytes {Id, 1} and {Id, 2}: for Id 3 that
                // is 259 and 515 on a little-endian machine. With firmware "2.1" and a build reply
                // containing "(345)" the result is "2.1.345"; without parentheses the build is
                // empty and the firmware is returned alone.
                if (!string.IsNullOrEmpty(buildVersion))
                    return firmwareVersion + '.' + buildVersion;

                return firmwareVersion;
            }
        }

        [ExportableProperty(CanConfigure = true,
            Command = EDf3Command.MODEL,
            IsConstant = false)]
        public string Model
        {
            get => GetProperty<string>(Convert.ToByte(_measuringSource.Id));
            set=> SetProperty(Convert.ToByte(_measuringSource.Id), value);
        }

        [ExportableProperty(CanConfigure = true,
            Command = EDf3Command.SERIALNUMBER,
            IsConstant = false)]
        public string SerialNumber
        {
            get => GetProperty<string>(Convert.ToByte(_measuringSource.Id));
            set => SetProperty(Convert.ToByte(_measuringSource.Id), value);
        }

        [ExportableProperty(Command = EDf3Command.UNIT)]
        public string Unit
        {
            get => GetProperty<string>(Convert.ToByte(_measuringSource.Id));
            set => SetProperty(Convert.ToByte(_measuringSource.Id), value);
        }

        [ExportableProperty(CanConfigure = false,
            Command = EDf3Command.AVAILABLEUNITS,
            IsConstant = true)]
        public string[] AvailableUnits
        {
            get => StringToStringArray(GetProperty<string>(Convert.ToByte(_measuringSource.Id)));
            set => SetProperty(Convert.ToByte(_measuringSource.Id), value);
        }

        [ExportableProperty(CanConfigure = false,
            Command = EDf3Command.HARDWAREVERSION,
            IsConstant = true)]
        public string HardwareVersion
        {
            get => GetProperty<string>(Convert.ToByte(_measuringSource.Id));
        }

        /// <summary>
        /// Represents the resolution of the reading value
        /// </summary>
        [ExportableProperty(Command = EDf3Command.RESOLUTION)]
        public int Resolution
        {
            get => GetProperty<int>(Convert.ToByte(_measuringSource.Id));
            set => SetProperty(Convert.ToByte(_measuringSource.Id), value);
        }

        [ExportableProperty(IsExportable = true,
            Command = EDf3Command.LASTCALIBRATIONDATE)]
        public DateTime LastCalibrationDate
        {
            // Calibration dates travel as Unix seconds with no device address: 86400 reads as one
            // day after the epoch, and the setter converts back against the same epoch, rounded to
            // whole seconds; a date before the epoch makes Convert.ToUInt32 throw.
            get => UIntToDateTime(GetProperty<uint>());
            set => SetProperty(null, DateTimeToUInt(value));
        }

        [ExportableProperty(IsExportable = true,
            Command = EDf3Command.CALIBRATIONDUEDATE)]
        public DateTime CalibrationDueDate
        {
            get => UIntToDateTime(GetProperty<uint>());
            set => SetProperty(null, DateTimeToUInt(value));
        }

        [ExportableProperty(IsExportable = false,
            Command = EDf3Command.CALIBRATIONWARNINGDAYS)]
        public int DueDaysForCalibrationWarning
        {
            get => GetProperty<int>();
            set => SetProperty(null, value);
        }

        public void Refresh()
        {
        }

        public void Save()
        {
            // Sends SAVECONFIGURATION with no address and null data.
            SetPropertyValue(EDf3Command.SAVECONFIGURATION, null, null);
        }

        public string GetOverloadHistory(int recordNumber)
        {
            return string.Empty;
        }

        public void UseDefaultResolution()
        {
            // Clear access on RESOLUTION; unlike the getters, Id is passed as is rather than
            // converted to a byte.
            _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.RESOLUTION, EAccess.Clear, null, _measuringSource.Id));
        }

        #region Private Methods

        private string StringToBuildVersion(string versionNumber)
        {
            // The lazy pattern takes the first parenthesised text: "1.4 (207) (x)" gives "207"; no
            // match gives an empty string, and a null input makes Regex.Match throw.
            return Regex.Match(versionNumber, @"\((.+?)\)").Value?.Trim(new char[] { '(', ')' });
        } 

        protected string[] StringToStringArray(string responseData)
        {
            using (StringReader reader = new StringReader(responseData))
            {
                // Only the first line is used and both spaces and commas separate items, so "lbf,
                // N kgf" gives ["lbf", "N", "kgf"]; an empty reply yields null, and a null reply
                // makes the StringReader throw.
                return reader.ReadLine()?.Split(new string[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        #endregion

        #region Abstract Methods

        public abstract void SetBootMode();

        public abstract FirmwareUpdateResult UpdateFirmware(string firmwareFile, bool eraseAll = false);

        #endregion

        #region Protected Methods

        internal Configuration(ICommandBuilder commandBuilder, IMeasuringDevice measuringSource)
        {
            _commandBuilder = commandBuilder;
            // A device that is not an IExtendedMeasuringDevice leaves this null, and every
            // accessor that reads Id then throws.
            _measuringSource = measuringSource as IExtendedMeasuringDevice;
            _exportableProperties = new List<IProperty>();
            // The converter receives this instance, the device and the builder, so those fields
            // are set first.
            _propertyConverter = new PropertyConverter<Configuration, EDf3Command>(this, _measuringSource, _commandBuilder);
        }
        protected virtual IProperty[] GetProperties()
        {
            return _propertyConverter.GetProperties<Configuration>();
        }

        protected internal IProperty GetProperty(string propertyName, bool forcePull = false, bool throwIfNotSupported = false)
        {
            // Looks the name up on the runtime type, so subclass properties resolve too; an
            // unknown name passes null to the converter.
            return _propertyConverter.GetProperty(GetType().GetProperty(propertyName), forcePull, throwIfNotSupported);
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so call this
        /// directly from the accessor; a call from a helper method would pass the helper's name
        /// instead.
        /// </summary>
        protected internal TResult GetProperty<TResult>(object optionalParam = null, [CallerMemberName] string propertyName = "")
        {
            return _propertyConverter.GetProperty<TResult>(optionalParam,propertyName);
        }

        protected internal void SetProperty(object optionalParam, object data, [CallerMemberName] string propertyName = "")
        {
            // Wraps a single value as a one-item data array.
            SetProperty(optionalParam, new object[] { data }, propertyName);
        }

        protected internal void SetProperty(object optionalParam, object[] data, [CallerMemberName] string propertyName = "")
        {
            _propertyConverter.SetProperty(optionalParam, data, propertyName);
        }

        internal void SetPropertyValue(EDf3Command command, object optionalParam, params object[] data)
        {
            _propertyConverter.SetPropertyValue(command, optionalParam, data);
        }

        public event EventHandler<ProgressEventArgs> FirmwareUpdating;
        protected void OnFirmwareUpdating(ProgressEventArgs args)
        {
            // Null-conditional raise, so firing with no subscribers does nothing.
            FirmwareUpdating?.Invoke(this, args);
        }


        /// <summary>
        /// Converter  int to datetime 
        /// </summary>
        /// <param name="seconds"></param>
        /// <returns></returns>
        public static DateTime UIntToDateTime(uint seconds)
            => DateTimeOffset.FromUnixTimeSeconds(seconds).DateTime;

        /// <summary>
        /// Converter datetime to int
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static uint DateTimeToUInt(DateTime dateTime)
            => Convert.ToUInt32(dateTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
        #endregion
        #region Logger

        protected static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion
    }
}
