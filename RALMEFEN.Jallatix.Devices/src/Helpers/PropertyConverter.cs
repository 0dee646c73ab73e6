/*
 * Links configuration properties that carry the ExportableProperty attribute to device property
 * objects and to device commands. GetProperties and GetProperty read current values from the
 * configuration object by reflection. They cache one DeviceProperty per property name in a list
 * that the converter owns. GetProperty by name and SetProperty go a different way: they take the
 * attribute's command, and the command builder builds and runs a Get or Set request for it.
 */
using NLog;
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using System.Globalization;
using System.Reflection;

namespace RALMEFEN.Jallatix.Devices.Helpers;

/// <summary>
/// Provides a base implementation for converting data sources to properties and vice-versa.
/// </summary>
/// <typeparam name="TClass"></typeparam>
/// <typeparam name="TCommand"></typeparam>
public class PropertyConverter<TClass, TCommand> : IPropertyConverter where TCommand : Enum
{
    #region Protected Fields

    protected readonly ICommandBuilder _commandBuilder;
    /// <summary>
    /// Cache of property objects, keyed in practice by Name. GetProperty keeps at most one entry
    /// per name.
    /// </summary>
    protected readonly List<RALMEFEN.Devices.IProperty> _exportableProperties;
    protected readonly IMeasuringDevice _measuringSource;
    /// <summary>
    /// Read by reflection in GetProperty and cast to TClass in GetExportableProperty, so it must be
    /// a TClass instance or that cast throws InvalidCastException.
    /// </summary>
    protected IDataSourceConfiguration _configuration;

    #endregion Protected Fields

    #region Protected Methods

    /// <summary>
    /// Throws CommandException with NotSupported when the attribute names no command. Otherwise it
    /// casts the stored command to the TCommand enum.
    /// </summary>
    protected virtual TCommand GetCommand(ExportableProperty exportableProperty)
    {
        if (exportableProperty.Command == null)
        {
            throw new CommandException(ECommandException.NotSupported);
        }

        return (TCommand)exportableProperty.Command;
    }

    /// <summary>
    /// Looks up the ExportableProperty attribute on the named TClass property. The selector p =&gt;
    /// p returns the attribute itself rather than one of its members.
    /// </summary>
    protected internal ExportableProperty GetExportableProperty(string propertyName)
    {
        return AttributeHelper.GetConstPropertyAttributeValue<TClass,
            ExportableProperty, ExportableProperty>((TClass)_configuration, propertyName, p => p);
    }

    #endregion Protected Methods

    #region Public Methods

    public RALMEFEN.Devices.IProperty[] GetProperties<T>()
    {
        // Only public properties of T that carry the attribute are considered. Their values are
        // read from _configuration, so they must also belong to the configuration's type.
        var properties = typeof(T).GetProperties()
            .Where(prop => System.Attribute.IsDefined(prop, typeof(ExportableProperty)));

        var propertyList = new List<RALMEFEN.Devices.IProperty>();

        foreach (var property in properties)
        {
            try
            {
                Logger.Debug($"Command for {property.Name}");
                // Uses the cache without a forced pull, so a property read earlier keeps its
                // cached value here.
                var prop = GetProperty(property, throwIfNotSupported: false);
                if (prop != null)
                {
                    propertyList.Add(prop);
                }
            }
            catch (System.Exception ex)
            {
                // A failing property is logged at debug level and left out. The returned array can
                // therefore be shorter than the number of marked properties.
                Logger.Debug(ex, $"Error occured on GetProperties... {property?.Name}");
            }
        }

        return propertyList.ToArray();
    }

    /// <summary>
    /// Returns the cached entry unless none exists or forcePull is set. On the first call for a
    /// name, a new DeviceProperty is added. Later calls return that same object. A call with
    /// forcePull=true reads the current value again, builds a fresh DeviceProperty, and replaces
    /// the old entry.
    /// </summary>
    public virtual RALMEFEN.Devices.IProperty GetProperty(PropertyInfo property, bool forcePull = false, bool throwIfNotSupported = false)
    {
        var exportableProperty = GetExportableProperty(property.Name);

        if (exportableProperty != null && exportableProperty.IsExportable)
        {
            var exportableValueObject = _exportableProperties.FirstOrDefault(p => p.Name == property.Name);
            if (exportableValueObject == null || forcePull)
            {
                var value = property.GetValue(_configuration, null);
                var processExportableValueObject = exportableValueObject != null;
                var previousValueObject = exportableValueObject;

                exportableValueObject = new DeviceProperty
                {
                    Name = property.Name,
                    CanConfigure = exportableProperty.CanConfigure,
                    IsConstant = exportableProperty.IsConstant,
                    Value = value
                };
                // Removing the previous entry keeps a single entry per name, so lookups by
                // FirstOrDefault stay unambiguous.
                if (processExportableValueObject)
                {
                    _exportableProperties.Remove(previousValueObject);
                }

                _exportableProperties.Add(exportableValueObject);
            }

            return exportableValueObject;
        }

        // A property with no attribute, or one marked as not exportable, yields null unless the
        // caller asks for an exception.
        if (throwIfNotSupported)
        {
            throw new NotSupportedException($"{property?.Name} not supported");
        }

        return null;
    }

    public TResult GetProperty<TResult>(object optionalParam, string propertyName)
    {
        var command = GetCommand(GetExportableProperty(propertyName));
        return GetPropertyValue<TResult>(command: command, optionalParam: optionalParam);
    }

    public void SetProperty(object optionalParam, object[] data, string propertyName)
    {
        var command = GetCommand(GetExportableProperty(propertyName));
        SetPropertyValue(command: command, optionalParam: optionalParam, data: data);
    }

    public virtual TResult GetPropertyValue<TResult>(TCommand command, object optionalParam = null, params object[] data)
    {
        var response = _commandBuilder.Execute(_commandBuilder.Build(command, EAccess.Get, data, optionalParam));
        // Empty or null response data gives default(TResult). Otherwise the data is converted with
        // the invariant culture, so a response of "1.5" becomes 1.5 as a double under any locale.
        // An empty response becomes 0 when TResult is int.
        return (TResult)Convert.ChangeType(string.IsNullOrEmpty(response.Data?.ToString()) ? (object)default(TResult) : response.Data, typeof(TResult),
            CultureInfo.InvariantCulture);
    }

    public virtual bool SetPropertyValue(TCommand command, object optionalParam, params object[] data)
    {
        // The response must be a ModbusCommandResponse of TCommand, or the cast throws. The result
        // is true only when the response reports no error.
        var response = (ModbusCommandResponse<TCommand>)_commandBuilder.Execute(_commandBuilder.Build(command,
                EAccess.Set, data, optionalParam));
        return !response.HasError;
    }

    #endregion Public Methods

    #region Public Constructors

    /// <summary>
    /// Initializes a new instance of the PropertyConverter class with the specified configuration, measuring source, and command builder.
    /// </summary>
    /// <param name="configuration">The configuration object.</param>
    /// <param name="measuringSource">The measuring device.</param>
    /// <param name="commandBuilder">The command builder.</param>
    public PropertyConverter(IDataSourceConfiguration configuration, IMeasuringDevice measuringSource,
        ICommandBuilder commandBuilder)
    {
        _configuration = configuration;
        _measuringSource = measuringSource;
        _commandBuilder = commandBuilder;
        _exportableProperties = new List<RALMEFEN.Devices.IProperty>();
    }

    #endregion Public Constructors

    /// <summary>
    /// Being a static field of a generic class, each closed TClass and TCommand combination holds
    /// its own logger field.
    /// </summary>
    protected static Logger Logger = LogManager.GetCurrentClassLogger();
}
