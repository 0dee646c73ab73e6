/*
 * Converts between objects and string dictionaries by reflection over public instance properties.
 * Most methods only look at properties that carry at least one custom attribute. The overloads
 * that take an EXmlConfiguration read each property's ConfigureAttribute through AttributeHelper.
 * They use its Name as the key, fall back to the property name when Name is empty, and keep only
 * properties whose XmlConfigurationType matches. Key lookups when writing back are
 * case-insensitive. A string that fails to convert is logged and replaced by the target type's
 * default instead of aborting the whole mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NLog;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public static class Mapper
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Includes a property only when IsSettable is true and its configuration type matches.
		/// IFormattable values are formatted with the invariant culture, so a double 1.5 becomes
		/// "1.5" even under a comma-decimal culture. A null value is stored as null, and two
		/// properties resolving to the same key make Add throw.
		/// </summary>
		internal static Dictionary<string, string> ObjectToDictionary<T>(T instance, EXmlConfiguration configurationType)
		{
			var properties = instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => { return p.CustomAttributes.Any(); });
			var dictionary = new Dictionary<string, string>();
			foreach (var prop in properties)
			{
				var configureAttribute = AttributeHelper.GetConstFieldAttributeValue<T,
				   ConfigureAttribute, ConfigureAttribute>(instance, prop.Name, x => x);
				if (configureAttribute.IsSettable && configureAttribute.XmlConfigurationType == configurationType)
					dictionary.Add(string.IsNullOrEmpty(configureAttribute.Name) ? prop.Name : configureAttribute.Name, (prop.GetValue(instance, null) as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? prop.GetValue(instance, null)?.ToString());
			}

			return dictionary;
		}

		/// <summary>
		/// Matches an attributed property case-insensitively and silently does nothing when no name
		/// matches. Conversion uses Convert.ChangeType without a culture argument and without the
		/// fallback used in DictionaryToObject, so a failed conversion reaches the caller.
		/// </summary>
		public static void SetObjectPropertyValue<T>(T instance, string propertyName, object propertyValue)
		{
			var properties = instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => { return p.CustomAttributes.Any(); });

			var property = properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase));
			if (property != default)
			{
				property.SetValue(instance, Convert.ChangeType(propertyValue, property.PropertyType));
			}
		}
		/// <summary>
		/// Keys are raw property names, ConfigureAttribute is ignored, and values use plain
		/// ToString in the current culture.
		/// </summary>
		public static Dictionary<string, string> ObjectToDictionary<T>(T instance)
		{
			var properties = instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => { return p.CustomAttributes.Any(); });
			return properties.ToDictionary(prop => prop.Name, prop => prop.GetValue(instance, null)?.ToString());
		}
		/// <summary>
		/// Inverse of the filtered ObjectToDictionary, but it does not check IsSettable, so
		/// read-only-configured properties are still written when a matching key is present.
		/// </summary>
		internal static void DictionaryToObject<T>(T instance, IDictionary<string, string> dictionaryValues, EXmlConfiguration configurationType)
		{
			var properties = instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => { return p.CustomAttributes.Any(); });
			var propertyArray = properties.ToArray();
			foreach (var property in propertyArray)
			{
				var configureAttribute = AttributeHelper.GetConstFieldAttributeValue<T,
				   ConfigureAttribute, ConfigureAttribute>(instance, property.Name, x => x);
				var searchName = string.IsNullOrWhiteSpace(configureAttribute.Name) ? property.Name : configureAttribute.Name;
				// A dictionary key "offset" fills a property whose search name is "Offset". If
				// several keys differ only in case, First takes whichever the dictionary
				// enumerates first.
				if (dictionaryValues.Any(x => x.Key.Equals(searchName, StringComparison.InvariantCultureIgnoreCase)) && configureAttribute.XmlConfigurationType == configurationType)
				{
					var entry = dictionaryValues.First(x => x.Key.Equals(searchName, StringComparison.InvariantCultureIgnoreCase));
					var propertyType = instance.GetType().GetProperty(property.Name).PropertyType;
					// Convert.ChangeType is given the underlying type, so for an int? property
					// "42" converts to int 42, which SetValue then stores into the nullable
					// property.
					var safeType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
					object safeValue;
					try
					{
						safeValue = Convert.ChangeType(entry.Value, safeType, CultureInfo.InvariantCulture);
					}
					catch (Exception e)
					{
						// For example, "abc" for a double property raises FormatException here; it
						// is logged and the property becomes 0.0.
						Logger.Error(e, "Failed to map an XML value. Property: " + searchName + 
						                " Type: " + safeType +
						                " Value: " + entry.Value + ".");
						safeValue = Activator.CreateInstance(safeType); // getting a default value, some values that came in 'text' format were crashing the application.
					}

					instance.GetType().GetProperty(property.Name).SetValue(instance, safeValue, null);
				}
			}
		}
		/// <summary>
		/// Unlike the other methods, this considers every public property, attributed or not, and
		/// matches keys against property names only.
		/// </summary>
		public static void DictionaryToObject<T>(T instance, IDictionary<string, string> dictionaryValues)
		{
			var properties = instance.GetType().GetProperties();
			foreach (var property in properties)
			{
				if (dictionaryValues.Any(x => x.Key.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase)))
				{
					var entry = dictionaryValues.First(x => x.Key.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase));
					var propertyType = instance.GetType().GetProperty(property.Name).PropertyType;
					var safeType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
					object safeValue;
					try
					{
						safeValue = Convert.ChangeType(entry.Value, safeType, CultureInfo.InvariantCulture);
					}
					catch (Exception e)
					{
						Logger.Error(e, "Failed to map an XML value. Property: " + property.Name + 
						                " Type: " + safeType +
						                " Value: " + entry.Value + ".");
						safeValue = Activator.CreateInstance(safeType); // getting a default value, some values that came in 'text' format were crashing the application.
					}
					

					instance.GetType().GetProperty(property.Name).SetValue(instance, safeValue, null);
				}
			}
		}
	}
}
