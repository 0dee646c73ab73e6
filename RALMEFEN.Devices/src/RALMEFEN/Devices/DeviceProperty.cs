/*
 * A plain name and value setting. The parameterless constructor leaves CanConfigure and IsConstant
 * false; the other sets IsConstant only.
 */
namespace RALMEFEN.Devices;

public class DeviceProperty : IProperty
{
    public string Name { get; set; }

    public object Value { get; set; }

    public bool CanConfigure { get; set; }

    public bool IsConstant { get; set; }

    public DeviceProperty()
    {
    }

    public DeviceProperty(string name, object value, bool isConstant = false)
    {
        Name = name;
        Value = value;
        IsConstant = isConstant;
    }
}
