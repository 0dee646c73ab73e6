/*
 * Abstract base for sign-in providers. It holds a static slot for the active provider and a static
 * AuthChanged event that subclasses raise through InvokeAuthChanged, passing themselves as sender.
 */
using ElreFen.ServiceModel.Applications;

namespace Jallatix.WebAgent.Core.Authentication;

public abstract class IAuthentication
{
    /// <summary>
    /// Reads through _currentAuthManager, so that must be set before first use.
    /// </summary>
    public static bool Authenticated => _currentAuthManager.IsAuthenticated;
    public static IAuthentication? _currentAuthManager { get; set; }
    
    public abstract Task<string> GetToken();
    
    
    public abstract bool IsAuthenticated { get; }
    public abstract string User { get; }
    public static event EventHandler? AuthChanged;

    protected void InvokeAuthChanged(IAuthentication invoker)
    {
        AuthChanged?.Invoke(invoker, EventArgs.Empty);
    }
    public abstract Task<bool> LoadSavedUser();

    public abstract Task<string> SignOut();

    public abstract Task EnvironmentChanged();

    public abstract Task<ApplicationResponse> GetUserApplicationData(string applicationName);

    public abstract void AlertChange();
}
