/*
 * Signs a user in through OpenID Connect and keeps the resulting tokens for calls to the
 * management console. Construction reads the environment from the Connections config section and
 * builds the OidcClient, whose authority is fetched from that console. StartSignIn must run before
 * SignIn, since SignIn needs the stored AuthorizeState. Tokens live in TokenStorage, and only the
 * refresh token is written to disk so that LoadSavedUser can restore the session later.
 * AuthChanged is raised after sign-in, sign-out and environment switches.
 */
using System.Security.Cryptography;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Newtonsoft.Json;
using NLog;
using ServiceStack;
using RALMEFEN.DeviceAgent.Common;
using ElreFen.ServiceModel.Applications;

namespace Jallatix.WebAgent.Core.Authentication;

public class OAuthAuthentication : IAuthentication
{
    private readonly string _appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), System.Configuration.ConfigurationManager.AppSettings["DataFolder"], "Data");
    private readonly string _authFileName = "Auth.lic";
    private readonly TokenStorage _tokenStorage;

    /// <summary>
    /// Guards the token fields and the auth file. Monitor locks are reentrant, so CleanUpUser can
    /// take this lock again while SignIn already holds it.
    /// </summary>
    private object accesslock = new();
    private Connections _envConfigs;
    private EnvironmentConfiguration _connectionConfig;
    private AuthorizeState? _authState = null;
    private OidcClient? _oidcClient = null;
    /// <summary>
    /// PrepareOIDC is started without being awaited, so _oidcClient may still be null right after
    /// construction; StartSignIn prepares it again in that case.
    /// </summary>
    public OAuthAuthentication()
    {
        _tokenStorage = new TokenStorage();
        _envConfigs = System.Configuration.ConfigurationManager.GetSection("Connections") as Connections;
        _connectionConfig = _envConfigs.Environments[ApiController.TargetEnvironment];
        PrepareOIDC();
    }

    /// <summary>
    /// Returns the authorize URL for the browser and keeps its state for the SignIn call that
    /// handles the redirect.
    /// </summary>
    public async Task<string> StartSignIn()
    {
        if (_oidcClient == null)
            await PrepareOIDC();
        AuthorizeState state = await _oidcClient.PrepareLoginAsync();
        _authState = state;
        return _authState.StartUrl;
    }

    /// <summary>
    /// rawUrl is the redirect the browser lands on. The previous user, including the saved file, is
    /// cleared before new tokens are stored, so a failed login leaves nobody signed in; AuthChanged
    /// fires either way.
    /// </summary>
    public async Task<bool> SignIn(string rawUrl)
    {
        if (_authState == null || _oidcClient == null)
            return false;

        LoginResult loginResult = await _oidcClient.ProcessResponseAsync(rawUrl, _authState);
        lock (accesslock)
        {
            CleanUpUser();

            if (loginResult.IsError == false)
            {
                _tokenStorage.AccessExpires = loginResult.AccessTokenExpiration;
                _tokenStorage.AccessToken = loginResult.AccessToken;
                _tokenStorage.RefreshToken = loginResult.RefreshToken;
                _tokenStorage.IdentityToken = loginResult.IdentityToken;
            }

            InvokeAuthChanged(this);
        }

        // If login failed an empty token is written.
        await StoreRefreshToken();

        return IsAuthenticated;
    }

    private async Task StoreRefreshToken()
    {
        try
        {
            // Only the refresh token is persisted, encrypted twice: by DataEncryptor and then by
            // the file system.
            await File.WriteAllTextAsync(_authFile, DataEncryptor.Encrypt(_tokenStorage.RefreshToken));
            // File.Encrypt uses file system encryption and throws where that is unsupported; the
            // catch below keeps the in-memory session usable.
            File.Encrypt(_authFile);
        }
        catch (Exception e)
        {
            LogManager.GetCurrentClassLogger().Error(e, "Could not store refresh token for later use.");
        }
    }

    public void CleanUpUser()
    {
        lock (accesslock)
        {
            _tokenStorage.AccessToken = "";
            _tokenStorage.IdentityToken = "";
            _tokenStorage.RefreshToken = "";
            try
            {
                if (File.Exists(_authFile))
                    File.Delete(_authFile);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error(e, "Couldn't clean up log file");
            }
        }
    }

    /// <summary>
    /// Restores a session from the saved refresh token when no one is signed in. The file is
    /// decrypted only for the read and then encrypted again. Exceptions are logged as warnings, a
    /// rejected refresh clears the tokens, and both cases return false; AuthChanged fires only on
    /// success.
    /// </summary>
    public override async Task<bool> LoadSavedUser()
    {
        lock (accesslock)
        {
            if (IsAuthenticated)
                return true;
        }
        
        try
        {
            if (File.Exists(_authFile) == false)
                return false;

            File.Decrypt(_authFile);
            string data = await File.ReadAllTextAsync(_authFile);
            File.Encrypt(_authFile);

            _tokenStorage.RefreshToken = DataEncryptor.Decrypt(data);

            await RefreshToken();
        }
        catch (Exception e)
        {
            LogManager.GetCurrentClassLogger().Warn(e, "Restoring previous session failed. Will wait for login.");
        }

        if (IsAuthenticated)
            InvokeAuthChanged(this);

        return IsAuthenticated;
    }

    /// <summary>
    /// On error all tokens are cleared, which signs the user out. On success the old refresh token
    /// is kept unless the server sends a new one, and only a new one is written to disk.
    /// </summary>
    private async Task RefreshToken()
    {
        RefreshTokenResult refreshTokenResult = await _oidcClient.RefreshTokenAsync(_tokenStorage.RefreshToken);
        if (refreshTokenResult.IsError)
        {
            _tokenStorage.AccessToken = "";
            _tokenStorage.RefreshToken = "";
            _tokenStorage.IdentityToken = "";
        }
        else
        {
            _tokenStorage.AccessToken = refreshTokenResult.AccessToken;
            _tokenStorage.AccessExpires = refreshTokenResult.AccessTokenExpiration;
            _tokenStorage.IdentityToken = refreshTokenResult.IdentityToken;
            if (!string.IsNullOrEmpty(refreshTokenResult.RefreshToken))
            {
                _tokenStorage.RefreshToken = refreshTokenResult.RefreshToken;
                await StoreRefreshToken();
            }
        }
    }

    /// <summary>
    /// Clears local tokens first, then returns the end-session URL with logout_uri, client_id and
    /// response_type appended for the caller to open. The state from the last StartSignIn is passed
    /// along when there is one.
    /// </summary>
    public override async Task<string> SignOut()
    {
        CleanUpUser();

        var logoutRequest = new LogoutRequest
        {
            BrowserDisplayMode = IdentityModel.OidcClient.Browser.DisplayMode.Visible,
            State = _authState?.State,
        };
        var endSessionStartInfo = await _oidcClient.PrepareLogoutAsync(logoutRequest);
        var endSessionUrl = endSessionStartInfo.AddQueryParam("logout_uri", _oidcClient.Options.PostLogoutRedirectUri).AddQueryParam("client_id", _oidcClient.Options.ClientId).AddQueryParam("response_type", "code");
        InvokeAuthChanged(this);

        return endSessionUrl;
    }

    /// <summary>
    /// Tokens from the old environment are dropped before the config switches and the OidcClient is
    /// rebuilt against the new authority.
    /// </summary>
    public override async Task EnvironmentChanged()
    {
        CleanUpUser();
        InvokeAuthChanged(this);
        _connectionConfig = _envConfigs.Environments[ApiController.TargetEnvironment];
        await PrepareOIDC();
    }
    
    /// <summary>
    /// Asks the management console for its OIDC authority; a null response or authority becomes an
    /// exception, which PrepareOIDC logs and rethrows.
    /// </summary>
    private async Task<string> GetAuthority()
    {
        JsonServiceClient client = new JsonServiceClient(_connectionConfig.ManagementConsoleUrl);
        EnvironmentResponse response = await client.GetAsync<EnvironmentResponse>(new EnvironmentRequest());
        if (response?.OidcAuthority == null)
            throw new Exception(
                $"Unable to get information on the authority for {ApiController.TargetEnvironment}. This can be caused by network outages.");
        return response.OidcAuthority;
    }
    
    /// <summary>
    /// Returns an empty ApplicationResponse when nobody is signed in or when GetToken yields an
    /// empty token, for example after a failed refresh.
    /// </summary>
    public override async Task<ApplicationResponse> GetUserApplicationData(string applicationName)
    {
        ApplicationResponse response = new ApplicationResponse();
        if (IsAuthenticated)
        {
            JsonServiceClient mgmtConsole = new JsonServiceClient(_connectionConfig.ManagementConsoleUrl);
            ApplicationRequest request;
            string token = await GetToken();
            if (token == "")
                return response;
            lock (accesslock)
            {
                mgmtConsole.AddHeader("Authorization", "bearer " + token);
                request = new ApplicationRequest()
                { ApplicationName = applicationName };
            }

            response = await mgmtConsole.PostAsync(request);
        }

        return response;
    }

    public override void AlertChange()
    {
        InvokeAuthChanged(this);
    }

    /// <summary>
    /// On any failure _oidcClient is reset to null before rethrowing; StartSignIn checks for that
    /// null.
    /// </summary>
    private async Task PrepareOIDC()
    {
        try
        {
            OidcClientOptions opt = new()
            {
                Authority = await GetAuthority(),
                ClientSecret = null,
                ClientId = _connectionConfig.ClientId,
                RedirectUri = "http://localhost:5870/OAuth",
                PostLogoutRedirectUri = "http://localhost:5870/SignOut",
                TokenClientCredentialStyle = ClientCredentialStyle.PostBody,
            };

            opt.Policy.Discovery.AdditionalEndpointBaseAddresses.Add("https://dev-auth.device-portal.example");
            opt.Policy.Discovery.AdditionalEndpointBaseAddresses.Add("https://auth.device-portal.example");

            _oidcClient = new OidcClient(opt);
        }
        catch (Exception ex)
        {
            // NLog: catch any exception and log it.
            LogManager.GetCurrentClassLogger().Error(ex, "Unable to set up oidc. This can be caused by network issues.");
            _oidcClient = null;
            throw;
        }
    }

    /// <summary>
    /// Refreshes when the access token expires within 500 ms: if it expires 300 ms from now, 300
    /// &lt; 500, so RefreshToken runs first. Before any login, AccessExpires holds its default
    /// minimum value, so the first call always attempts a refresh.
    /// </summary>
    public override async Task<string> GetToken()
    {
        if (_tokenStorage.AccessExpires < DateTimeOffset.Now + TimeSpan.FromMilliseconds(500))
            await RefreshToken();
        return _tokenStorage.AccessToken;
    }

    public override bool IsAuthenticated => !string.IsNullOrEmpty(_tokenStorage.AccessToken);
    public override string User { get; }

    private string _authFile => Path.Combine(_appDir, _authFileName);
}
