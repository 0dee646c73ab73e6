namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// A request of the device agent carrying its subject, e.g. the device it is about.
    /// </summary>
    public class DeviceAgentRequest<T>
    {
        public T Request { get; set; }
    }
}
