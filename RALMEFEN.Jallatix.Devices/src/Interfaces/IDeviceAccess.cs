/*
 * Security operations, each taking the user name and password as plain strings on every call.
 */
namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Interface for device access
    /// </summary>
    public interface IDeviceAccess
    {
        void EnableSecurity(bool enable, string user, string password);

        void ChangePassword(string user, string oldPwd, string newPwd);

        void Reset(string user, string password);
    }
}
