using System.Threading.Tasks;

namespace RALMEFEN.Auth
{
    /// <summary>
    /// A signed-in user; IsAuthenticated reflects whether the current tokens are still valid.
    /// </summary>
    public interface IAuthUser
    {
        bool IsAuthenticated { get; }
        string Id { get; }
        string Username { get; }

        Task ChangePassword(string oldPassword, string newPassword);

        void SignOut();
    }
}
