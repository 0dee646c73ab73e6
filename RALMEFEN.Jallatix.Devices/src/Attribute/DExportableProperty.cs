/*
 * Attribute types that tag enum members or properties with device command metadata: get, set and
 * clear markers share one base class, and a separate attribute marks properties for export or
 * configuration.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using System;

namespace RALMEFEN.Jallatix.Devices.Attribute
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple=false, Inherited=true)]
    public abstract class CommandAttribute : System.Attribute
    {
        public int Length { get; set; } = 1;
        public EParameter Kind { get; set; }
        public bool IsFactoryCommand{get;set;}
        public bool HasAck { get;set;}
        public bool HasEOF { get;set;}
        public TypeCode OptionalParamType { get;set;}
        public TypeCode[] TypeCodes { get;set;}
        public object Command { get;set;}
        public bool Invert { get; set; }
    }
    
    public class GetCommandAttribute : CommandAttribute{}
    
    public class SetCommandAttribute : CommandAttribute{}
    public class ClearCommandAttribute  : CommandAttribute {
    }

    /// <summary>
    /// IsExportable and CanConfigure start true, so a bare ExportableProperty marks a property as
    /// both exportable and configurable.
    /// </summary>
    public class ExportableProperty : System.Attribute {
        public object Command { get; set; }

        public bool IsExportable { get; set; } = true;

        public bool CanConfigure { get; set; } = true;
        public bool IsConstant { get; set; }
    }
    
}
