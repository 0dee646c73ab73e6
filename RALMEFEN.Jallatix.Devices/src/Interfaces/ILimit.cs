using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Limit interface for threshold
    /// </summary>
    public interface ILimit<T> : IRange<T>
    {
        /// <summary>
        /// A disabled limit keeps its range but is not checked.
        /// </summary>
        bool IsEnabled { get; set; }
    }
}
