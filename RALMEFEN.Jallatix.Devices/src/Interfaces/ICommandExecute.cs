using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Command interface for device communications
    /// </summary>
    public interface ICommandExecute<in T>
    {
        IResponse Execute(T param);

        /// <summary>
        /// When flush is set, pending input is presumably cleared before sending.
        /// </summary>
        IResponse Execute(T param, bool flush);
    }
}
