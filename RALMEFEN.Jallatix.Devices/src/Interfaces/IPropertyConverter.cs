/*
 * Maps properties to device commands. It lists a type's properties, fetches one from reflection
 * metadata with pull and not-supported options, or gets and sets a value by name.
 */
using RALMEFEN.Devices;
using System.Reflection;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{

    /// <summary>
    /// Property to command conversion
    /// </summary>
    public interface IPropertyConverter
    {
        IProperty[] GetProperties<T>();

        IProperty GetProperty(PropertyInfo propertyName, bool forcePull, bool throwIfNotSupported);

        TResult GetProperty<TResult>(object optionalParam, string propertyName);

        void SetProperty(object optionalParam, object[] data, string propertyName);
    }
}
