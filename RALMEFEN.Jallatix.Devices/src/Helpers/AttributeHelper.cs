/*
 * Reflection helpers that read attribute data or property values by member name. The property,
 * field and value lookups return the default of the result type when the member or attribute is
 * not found, so callers get default rather than an exception.
 */
using System;
using System.Linq;
using System.Reflection;
using RALMEFEN.Jallatix.Devices.Attribute;

namespace RALMEFEN.Jallatix.Devices.Helpers;

public static class AttributeHelper
{
    public static TOut GetConstPropertyAttributeValue<T, TOut, TAttribute>(T instance, string fieldName, Func<TAttribute, TOut> valueSelector) where TAttribute : System.Attribute
    {
        // Searches public instance properties of the runtime type, ignoring case, so "model" finds
        // Model; attributes inherited from overridden members count too.
        PropertyInfo property = instance.GetType().GetProperty(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (property is null) return default;
        var attrib = property.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() as TAttribute;
        if (attrib is null) return default;
        return valueSelector(attrib);
    }

    /// <summary>
    /// Unlike the property variant, this reads a public static field declared on T, such as an enum
    /// member or a constant, so no instance is needed.
    /// </summary>
    public static TOut GetConstFieldAttributeValue<T, TOut, TAttribute>(string fieldName, Func<TAttribute, TOut> valueSelector) where TAttribute : System.Attribute
    {
        FieldInfo field = typeof(T).GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
        if (field is null) return default;
        var attrib = field.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() as TAttribute;
        if (attrib is null) return default;
        return valueSelector(attrib);
    }

    public static Tout GetPropValue<T, Tout>(T instance, string propName)
    {
        var prop = instance.GetType().GetProperty(propName);
        // The boxed value is cast straight to Tout, so a property of another type throws
        // InvalidCastException instead of returning default.
        return prop is null ? default(Tout) : (Tout)prop?.GetValue(instance, null);

    }

    /// <summary>
    /// Uses the instance's ToString text as a member name of its own type, which fits enum values:
    /// for an enum value Red it reads attributes on the Red field. Only the first match is
    /// returned, and inherited attributes are not searched.
    /// </summary>
    public static TY GetAttributeOfType<TX, TY>(this TX instance)
        where TY : System.Attribute
    {
        object[] attributes = instance.GetType()
            .GetMember(instance.ToString())[0]
            .GetCustomAttributes(typeof(TY), false);
        return attributes.Length == 0 ? default : (TY)attributes[0];
    }
}
