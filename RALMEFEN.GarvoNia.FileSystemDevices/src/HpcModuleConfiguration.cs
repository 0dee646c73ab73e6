/*
 * Holds one module's settings as properties tagged with Configure, grouped into the
 * ActiveConfiguration and UserCalibration sets. The internal methods move these sets between the
 * object and XML elements supplied by a caller, using XElementToObject to read and
 * Mapper.ObjectToDictionary to write. The parameterless overrides throw NotSupportedException, so
 * this configuration is only read and written as part of a larger document.
 */
using RALMEFEN.Devices;
using System;
using System.Linq;
using System.Xml.Linq;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public class HpcModuleConfiguration : DeviceConfiguration
    {
        #region Static Configuration Parameters
        [Configure(isGettable: true)]
        public string Type { get; internal set; }
        [Configure(isGettable: true)]
        public int UnitPrecision { get; internal set; }
        [Configure(isGettable: true)]
        public int OverPressureCount { get; internal set; }
        [Configure(EXmlConfiguration.ActiveConfiguration,isGettable: true)]
        public string AvailableUnits { get; set; }
        #endregion
        [Configure(EXmlConfiguration.UserCalibration, true, true, false, "Offset")]
        public double CalibrationOffset { get; set; }
        [Configure(EXmlConfiguration.UserCalibration, true, true, false, "Span")]
        public double CalibrationUserSpan { get; set; }
        [Configure(EXmlConfiguration.ActiveConfiguration, true, true, false, "FilterTimeValue")]
        public double FilterTime { get; set; }
        [Configure(EXmlConfiguration.ActiveConfiguration, true, true, false, "MaxReadingDigits")]
        public int MaximumDisplayResolution { get; set; }
        [Configure(EXmlConfiguration.ActiveConfiguration, true)]
        public UserDefinedUnit UserDefinedUnit { get; set; }
        [Configure(EXmlConfiguration.ActiveConfiguration, true, true)]
        public double ZeroLimit { get; set; }

        /// <summary>
        /// Maps the element against the ActiveConfiguration set only; calibration values are read
        /// separately through ReadUserCalibration.
        /// </summary>
        internal void ReadConfiguration(XElement element)
        {
            XElementToObject(element, EXmlConfiguration.ActiveConfiguration);
        }

        internal void ReadUserCalibration(XElement element)
        {
            XElementToObject(element, EXmlConfiguration.UserCalibration);
        }

        internal void WriteConfiguration(XElement rootElement)
        {
            // The filter drops any entry whose key equals this module's Type value, not the Type
            // property name; each remaining pair becomes a child element named by its key.
            var xmlElements = Mapper.ObjectToDictionary(this, EXmlConfiguration.ActiveConfiguration)
                .Where(element => element.Key != Type)
                .Select(element => new XElement(element.Key, element.Value))
                .ToArray();
            // The children are wrapped in an element named after the module type, so each call
            // adds one element to rootElement.
            var configurationElement = new XElement(Type ?? "", xmlElements);
            rootElement.Add(configurationElement);
        }

        internal void WriteUserCalibration(XElement rootElement)
        {
            var xmlElements = Mapper.ObjectToDictionary(this, EXmlConfiguration.UserCalibration)
                .Where(element => element.Key != Type)
                .Select(element => new XElement(element.Key, element.Value))
                .ToArray();

            // Calibration uses a different layout from WriteConfiguration: a Module element that
            // carries the type as a Type child, followed by the calibration values.
            var moduleElement = new XElement("Module",
                new XElement("Type", Type),
                xmlElements);
            rootElement.Add(moduleElement);
        }

        #region Not Supported
        public override void ReadActiveConfiguration()
        { throw new NotSupportedException(); }
        public override void WriteConfiguration()
        { throw new NotSupportedException(); }
        public override void WriteConfigurationFromXml(string newConfigXml)
        { throw new NotSupportedException(); }
        public override void ReadUserCalibration()
        { throw new NotSupportedException(); }
        public override void WriteUserCalibration()
        { throw new NotSupportedException(); }
        #endregion
    }
}
