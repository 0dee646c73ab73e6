using System.Threading.Tasks;

namespace RALMEFEN.Auth
{
    /// <summary>
    /// Entry point for registration, sign-in and password reset against a user pool.
    /// </summary>
    public interface IAuth
    {
        Task<bool> Signup(string username, string password);

        Task<bool> ConfirmSignup(string username, string code);

        Task<IAuthUser> Signin(string username, string password);

        Task ResetPassword(string username);

        Task ConfirmResetPassword(string username, string code, string newPassword);
    }
}
