using System;
using StandardUnits;
using TypedUnits;

namespace RALMEFEN.Test.Common
{
    /// <summary>
    /// Names a data source of a test by where it sits and what it measures. Two descriptors of the
    /// same source and quantity are equal, so they serve as dictionary keys.
    /// </summary>
    [Serializable]
    public class DataSourceDescriptor
    {
        public static DataSourceDescriptor PrimaryLoad => new DataSourceDescriptor(EDataSource.Primary, EQuantity.Force);
        public static DataSourceDescriptor PrimaryExtension => new DataSourceDescriptor(EDataSource.Primary, EQuantity.Extension);

        public DataSourceDescriptor(EDataSource type, EQuantity quantityType)
            : this(((int)type + (int)quantityType).ToString(), type, quantityType) { }

        public DataSourceDescriptor(string name, EDataSource type, EQuantity quantityType)
        {
            Name = name;
            Type = type;
            QuantityType = quantityType;
        }

        /// <summary>The reading id of the source unless a name was given.</summary>
        public string Name { get; }
        public EDataSource Type { get; }
        public EQuantity QuantityType { get; }
        public Unit Unit => BaseUnits.GetBaseUnit(QuantityType);

        public bool IsPrimaryDataSource => Type == EDataSource.Primary && (QuantityType == EQuantity.Force || QuantityType == EQuantity.Load);
        public bool IsPrimaryExtension => Type == EDataSource.Primary && QuantityType == EQuantity.Extension;
        public bool IsAux => Type == EDataSource.AxM || Type == EDataSource.AuxLoad;
        public bool IsDAQ => Type == EDataSource.DAQ;

        public override bool Equals(object obj) => obj is DataSourceDescriptor d && d.Type == Type && d.QuantityType == QuantityType;

        public override int GetHashCode() => HashCode.Combine(Type, QuantityType);

        public static bool operator ==(DataSourceDescriptor a, DataSourceDescriptor b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DataSourceDescriptor a, DataSourceDescriptor b) => !(a == b);

        public override string ToString() => $"{Type} {QuantityType}";
    }
}
