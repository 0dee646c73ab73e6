using RALMEFEN.Jallatix.Devices.Enums;
using System;

namespace RALMEFEN.Jallatix.Devices.Common
{
    /// <summary>
    /// Defines name to value relationship.
    /// </summary>
    [AttributeUsage( AttributeTargets.All )]
    public class NameValueAttribute : System.Attribute
    {
        /// <summary>
        /// Definition's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Definition's value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Initializes a new instance of the <seealso cref="NameValueAttribute"/> class.
        /// </summary>
        /// <param name="name">The name of definition.</param>
        /// <param name="value">The value of definition.</param>
        public NameValueAttribute( string name, string value )
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// Exportable property that also carries the ASCII form of its command.
    /// </summary>
    public class TCMExportableProperty : Jallatix.Devices.Attribute.ExportableProperty
    {
        public object AsciiCommand { get; set; }
    }
}
