/*
 * Looks up a public instance property of the instance's runtime type by case-insensitive name,
 * takes its first attribute of type TAttribute and returns valueSelector applied to it, or
 * default(TOut) when either is missing.
 */
using System;
using System.Linq;
using System.Reflection;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public class AttributeHelper
    {
        public static TOut GetConstFieldAttributeValue<T, TOut, TAttribute>(T instance, string fieldName, Func<TAttribute, TOut> valueSelector) where TAttribute : Attribute
        {
            var property = instance.GetType().GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (property == null)
                return default(TOut);

            if (property.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() is TAttribute attribute)
            {
                return valueSelector(attribute);
            }

            return default(TOut);
        }
    }
}
