/*
 * Handles sign-in for the agent through the process-wide manager in
 * IAuthentication._currentAuthManager rather than any per-request state, so every request sees the
 * effects of earlier ones. Status reads report that manager's user and IsAuthenticated. POST on
 * Auth starts an OAuth sign-in and returns its link. The OAuth callback completes sign-in from the
 * raw request URL, notifies the "Auth" server-events channel and returns a page resource. DELETE
 * and SignOut end the session, and application data and the logo image are also served here.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Jallatix.WebAgent.Core.Authentication;
using Jallatix.WebAgent.Objects;
using Jallatix.WebAgent.Objects.Auth;
using Jallatix.WebAgent.Objects.Request;
using ServiceStack;
using ElreFen.ServiceModel.Applications;

 

namespace Jallatix.WebAgent.Core.Service
{
    public class AuthService : ServiceStack.Service
    {
        private readonly ApiController _apiController;

        /// <summary>
        /// Server-events hub, set by property injection; if it is null when the OAuth callback
        /// succeeds, the resulting exception is caught there and the error page is returned.
        /// </summary>
        public IServerEvents Events { get; set; }

        public AuthService(ApiController apiController)
        {
            ConfigurationManager.GetSection("Connections");
            _apiController = apiController;
        }

        private void UpdateConnectionStatus(AuthResponse response, bool authenticated)
        {
            if (!authenticated)
            {
                response.Error = "Invalid Username or Password.";
            }
        }

        public AuthResponse Get(Objects.Auth.Auth request)
        {
            var response = new AuthResponse
            {
                IsAuthenticated = Authentication.IAuthentication._currentAuthManager.IsAuthenticated,
                Username = Authentication.IAuthentication._currentAuthManager.User,
            };

            UpdateConnectionStatus(response, Authentication.IAuthentication._currentAuthManager.IsAuthenticated);
            return response;
        }

        /// <summary>
        /// Asks the controller to validate the stored credentials; this handler catches nothing, so
        /// exceptions reach ServiceStack.
        /// </summary>
        public async Task<UserAuthenticatedResponse> Get(UserAuthenticated request)
        {
            var result = new UserAuthenticatedResponse
            {
                IsAuthenticated = await _apiController.CheckForValidCredentials()
            };
            return result;
        }

        private async Task OpenBrowser(string url)
        {
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = url
            });
        }

        public async Task<AuthResponse> Post(Objects.Auth.Auth request)
        {
            // Only the OAuth manager supports this flow; with any other manager type control falls
            // through to NotImplementedException.
            if(Authentication.IAuthentication._currentAuthManager is OAuthAuthentication oAuthAuthentication)
            {
                var result = new AuthResponse
                {
                    Error = "Wrong Type of Login Flow",
                    IsAuthenticated = false,
                    Username = ""
                };

                // The link from StartSignIn is returned in Link; the user is not authenticated
                // until the callback handled by Get(OAuth) completes.
                result.Link = await oAuthAuthentication.StartSignIn();
                return result;
            }

            throw new NotImplementedException();
        }

        public async Task<ApplicationResponse> Patch(UserAppData request)
        {
            try
            {
                // AlertChange runs before the lookup, so the manager is notified even if
                // GetUserApplicationData then throws and an empty ApplicationResponse is returned.
                Authentication.IAuthentication._currentAuthManager.AlertChange();
                return await Authentication.IAuthentication._currentAuthManager.GetUserApplicationData(request.ApplicationName);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportError(ex);
            }

            return new ApplicationResponse {};
        }

        public async Task<ApplicationResponse> Post(UserAppData request)
        {
            var response = new ApplicationResponse();

            try
            {
                response = await Authentication.IAuthentication._currentAuthManager.GetUserApplicationData(request.ApplicationName);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportError(ex);
            }

            return response;
        }

        public async Task<AuthResponse> Delete(Objects.Auth.Auth request)
        {
            var response = new AuthResponse();

            try
            {
                response.Username = Authentication.IAuthentication._currentAuthManager.User;
                // Username is read before SignOut so the response names the user being signed out;
                // if SignOut throws, Error holds the message and IsAuthenticated keeps its default
                // of false.
                response.Link = await Authentication.IAuthentication._currentAuthManager.SignOut();
                response.IsAuthenticated = false;
            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
                ErrorReporter.ReportError(ex);
            }

            return response;
        }

        [AddHeader(ContentType = "image/png")]
        public async Task<object> Get(CyrivikLogo r)
        {
            var result = new MemoryStream();
            // Encodes the embedded bitmap as PNG into a new MemoryStream, which becomes the body
            // with the content type set by AddHeader.
            Properties.Resources.CyrivikRALMEFEN.Save(result, ImageFormat.Png);

            return result;
        }

        public async Task<object> Get(OAuth request)
        {
            try
            {
                if(Authentication.IAuthentication._currentAuthManager is OAuthAuthentication o)
                {
                    // RawUrl carries the callback query that the OAuth manager uses to finish
                    // sign-in; with other manager types this step is skipped and only the current
                    // state is reported.
                    await o.SignIn(Request.RawUrl);
                }
                
                if (Authentication.IAuthentication._currentAuthManager.IsAuthenticated)
                {
                    await Events.NotifyChannelAsync("Auth", new EventMessage() { Reason = "OAuth" }, default);
                    return Properties.Resources.SignIn;
                }
                else
                {
                    return Properties.Resources.SignOut;
                }
            }
            catch
            {
                return Properties.Resources.ErrorPage;
            }
        }

        public async Task<object> Get(SignOut request)
        {
            try
            {
                var auth = Authentication.IAuthentication._currentAuthManager as OAuthAuthentication;
                // Only the OAuth manager has user state to clear; with any other manager nothing
                // is cleared, yet the signed-out page is still returned.
                auth?.CleanUpUser();
                return Properties.Resources.SignOut; 
            }
            catch
            {                
                return Properties.Resources.ErrorPage;
            }
        }
    }
}
