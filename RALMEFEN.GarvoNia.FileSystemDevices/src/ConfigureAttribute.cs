/*
 * Marks a member with the XML configuration it belongs to and whether it can be read, set or is
 * constant. DeviceConfiguration reads these flags to build its property list and to decide whether
 * a set is allowed and which file it rewrites.
 */
using System;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    [AttributeUsage(AttributeTargets.All)]
    class ConfigureAttribute : Attribute
    {
        public EXmlConfiguration XmlConfigurationType { get; set; }

        public string Name { get; set; }

        public bool IsSettable { get; set; }

        public bool IsGettable { get; set; }

        public bool IsConstant { get; set; }

        /// <summary>
        /// Without an explicit type, the member belongs to EXmlConfiguration.Device.
        /// </summary>
        public ConfigureAttribute(bool isGettable, bool isSettable = false, bool isConstant = false, string name = "") : this(EXmlConfiguration.Device, isGettable, isSettable, isConstant, name)
        {
        }

        public ConfigureAttribute(EXmlConfiguration type, bool isGettable, bool isSettable = false, bool isConstant = false, string name = "")
        {
            this.XmlConfigurationType = type;
            this.Name = name;
            this.IsGettable = isGettable;
            this.IsSettable = isSettable;
            this.IsConstant = isConstant;
        }
    }
}
