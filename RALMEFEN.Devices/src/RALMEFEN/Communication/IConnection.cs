namespace RALMEFEN.Communication;

public interface IConnection
{
    /// <summary>The address of the device, e.g. a port name.</summary>
    string Connection { get; set; }
}
