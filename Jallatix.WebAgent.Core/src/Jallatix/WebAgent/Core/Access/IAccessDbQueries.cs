/*
 * Contract for the asset store: list, add and remove assignment records by serial or application.
 */
namespace Jallatix.WebAgent.Core.Access
{
    internal interface IAccessDbQueries
    {
        Task<IEnumerable<AccessInfo>> All();
        Task<bool> Assign(params AccessInfo[] assets);
        Task<int> Release(AccessInfo device);
        Task<int> Release(string applicationName);
        Task ReleaseAll();
    }
}
