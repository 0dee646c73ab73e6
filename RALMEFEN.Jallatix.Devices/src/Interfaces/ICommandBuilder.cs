using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Custom built command interface for Jallatix communications
    /// </summary>
    public interface ICommandBuilder : ICommandExecute<ICommand>
    {
        /// <summary>
        /// Builds a command from an enum member and access kind; data fills the payload fields in
        /// order.
        /// </summary>
        ICommand Build(object command, EAccess access, object[] data = null, object optionalParam = null);
    }
}
