/*
 * Serves as the shared base for device configurations, exposing every member that Mapper reports
 * as an IProperty and routing sets by name. Reads go through Properties, which rebuilds the list
 * from current values on each access. Sets go through SetProperty, which checks the member's
 * ConfigureAttribute, assigns the value and then has the subclass rewrite the active configuration
 * or user calibration file. Subclasses fill values from XML with XElementToObject and supply the
 * read and write methods.
 */
using System;
using System.Linq;
using System.Configuration;
using System.Xml.Linq;
using NLog;
using RALMEFEN.Devices;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public abstract class DeviceConfiguration : IDeviceConfiguration, IDeviceDescription
    {
        protected static Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<EXmlConfiguration> ConfigurationChanged;

        internal const string DeviceFile = @"GarvoNia\Device.xml";
        internal const string ActiveConfigurationFile = @"GarvoNia/Settings/ActiveConfiguration.xml";
        internal const string UserCalibrationFile = @"GarvoNia/User Calibration/UserCalibration.xml";
        
        public abstract void ReadActiveConfiguration();
        public abstract void WriteConfiguration();
        public abstract void WriteConfigurationFromXml(string newConfigXml);
        public abstract void ReadUserCalibration();
        public abstract void WriteUserCalibration();
                
        protected void XElementToObject(XElement element, EXmlConfiguration configurationType)
        {
            // Only leaf children are taken, so nested sections are left to subclasses. DistinctBy
            // keeps the first of any repeated name, so ToDictionary cannot throw on duplicates:
            // two AutoOffTimeout elements holding 30 then 60 give AutoOffTimeout = "30".
            var settings = element.Elements().Where(p => !p.HasElements).DistinctBy(p => p.Name.LocalName)
                                  .ToDictionary(p => p.Name.LocalName, p => p.Value);

            Mapper.DictionaryToObject(this, settings, configurationType);
        }

        /// <summary>
        /// Set to true after any successful SetProperty, including members whose type triggers no
        /// file write.
        /// </summary>
        internal bool IsModified { get; set; }


        /// <summary>
        /// Gettable but not settable, so setting it through the indexer throws
        /// SettingsPropertyIsReadOnlyException.
        /// </summary>
        [Configure(true)]
        public string FirmwareVersion { get; internal set; }

        [Configure(true)]
        public string Model { get; internal set; }

        [Configure(true)]
        public string SerialNumber { get; internal set; }

        [Configure(true)]
        public string Unit { get; internal set; }

        public IProperty[] Properties => GetConfigurableProperties();

        /// <summary>
        /// Get or set values of properties of this configuration
        /// </summary>
        /// <param name="name">Name of the property to get or set</param>
        public IProperty this[string name]
        {
            get => GetProperty(name);
            // The member that gets written is chosen by value.Name; the indexer key is not used
            // for setting.
            set => SetProperty(value);
        }

        protected virtual IProperty[] GetConfigurableProperties()
        {
            // Members without a ConfigureAttribute come back with CanConfigure and IsConstant both
            // false, because the helper then returns default(bool).
            return Mapper.ObjectToDictionary(this)
                         .Select(keyValue => new DeviceProperty()
                         {
                             CanConfigure = AttributeHelper.GetConstFieldAttributeValue<DeviceConfiguration, bool, ConfigureAttribute>(this, keyValue.Key, (p) => p.IsSettable),
                             IsConstant = AttributeHelper.GetConstFieldAttributeValue<DeviceConfiguration, bool, ConfigureAttribute>(this, keyValue.Key, (p) => p.IsConstant),
                             Name = keyValue.Key,
                             Value = keyValue.Value
                         }).Cast<IProperty>().ToArray();
        }
                
        protected virtual void SetProperty(IProperty value)
        {
            var propertyAttribute = AttributeHelper.GetConstFieldAttributeValue<DeviceConfiguration, ConfigureAttribute, ConfigureAttribute>(this, value.Name, (p) => p);

            if (propertyAttribute != null)
            {
                if (propertyAttribute.IsSettable)
                {
                    // The value is assigned before the write, so the rebuilt file, which is
                    // serialized from current member values, includes it.
                    Mapper.SetObjectPropertyValue(this, value.Name, value.Value);

                    if (propertyAttribute.XmlConfigurationType == EXmlConfiguration.ActiveConfiguration)
                    {
                        this.WriteConfiguration();
                    }
                    else if (propertyAttribute.XmlConfigurationType == EXmlConfiguration.UserCalibration)
                    {
                        this.WriteUserCalibration();
                    }
                    
                    IsModified = true;
                }
                else
                {
                    throw new SettingsPropertyIsReadOnlyException($"Cannot set {value?.Name}");
                }
            }
            else
            {
                throw new NotSupportedException("Device doesn't support setting of " + value.Name + " property");
            }
        }

        protected virtual IProperty GetProperty(string name)
        {
            // Names are compared with ==, so the match is case-sensitive and yields null when
            // nothing matches, whereas SetProperty's lookup ignores case.
            return Properties.FirstOrDefault(p => p.Name == name);
        }

        public virtual void Save()
        {

        }
    }
}
