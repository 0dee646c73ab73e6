/*
 * Exercises IAuth's sign-up, confirmation, sign-in, password reset and token refresh through the
 * Auth class. Codes are fetched with CognitoStandIn.LastCode, keyed by this instance's client id
 * and the user. The refresh tests shorten TokenLifetimeSeconds and poll the user's access token
 * every 100 ms for up to 10 s.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider;
using RALMEFEN.Auth;
using Xunit;

namespace Jallatix.Tests.Auth
{
    public class AuthTests
    {
        private const string User = "ada@example.com", Password = "Corr3ct-Horse!";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random client id.
        /// </summary>
        private readonly string _clientId = Guid.NewGuid().ToString("N");
        private readonly IAuth _auth;

        public AuthTests() => _auth = new RALMEFEN.Auth.Auth(_clientId, "us-west-1_TestPool", "us-west-1");

        /// <summary>
        /// Signs up, then confirms with the last code issued for this client and user; both steps
        /// must succeed.
        /// </summary>
        private async Task SignUpConfirmed()
        {
            Assert.True(await _auth.Signup(User, Password));
            Assert.True(await _auth.ConfirmSignup(User, CognitoStandIn.LastCode(_clientId, User)));
        }

        [Fact]
        public async Task SignInStartsTimerThatRefreshesTheToken()
        {
            CognitoStandIn.TokenLifetimeSeconds = 61; // the timer fires one minute before expiry: after 1 s
            await SignUpConfirmed();
            IAuthUser user = await _auth.Signin(User, Password);
            Assert.True(user.IsAuthenticated);
            string first = ((IToken)user).AccessToken;
            var clock = Stopwatch.StartNew();
            // Waits until the token changes, giving up after 10 s so that a missing refresh fails
            // the assertion below instead of hanging.
            while (((IToken)user).AccessToken == first && clock.Elapsed < TimeSpan.FromSeconds(10))
                await Task.Delay(100);
            Assert.NotEqual(first, ((IToken)user).AccessToken);
            Assert.True(user.IsAuthenticated);
        }

        [Fact]
        public async Task WrongOrBlankPasswordIsRefused()
        {
            await SignUpConfirmed();
            Assert.False((await _auth.Signin(User, "wrong-password")).IsAuthenticated);
            // A blank password is refused just like a wrong one.
            Assert.False((await _auth.Signin(User, " ")).IsAuthenticated);
        }

        [Fact]
        public async Task SignInNeedsConfirmationWithTheIssuedCode()
        {
            Assert.True(await _auth.Signup(User, Password));
            // An unconfirmed user cannot sign in, and a wrong code is refused before the issued
            // code confirms the user.
            Assert.False((await _auth.Signin(User, Password)).IsAuthenticated);
            Assert.False(await _auth.ConfirmSignup(User, "not-the-code"));
            Assert.True(await _auth.ConfirmSignup(User, CognitoStandIn.LastCode(_clientId, User)));
            Assert.True((await _auth.Signin(User, Password)).IsAuthenticated);
        }

        [Fact]
        public async Task ResetPasswordReplacesThePassword()
        {
            await SignUpConfirmed();
            await _auth.ResetPassword(User);
            // A wrong reset code throws rather than returning false.
            await Assert.ThrowsAnyAsync<Exception>(() => _auth.ConfirmResetPassword(User, "not-the-code", "N3w-Secret!"));
            await _auth.ConfirmResetPassword(User, CognitoStandIn.LastCode(_clientId, User), "N3w-Secret!");
            // After the reset only the new password signs in.
            Assert.False((await _auth.Signin(User, Password)).IsAuthenticated);
            Assert.True((await _auth.Signin(User, "N3w-Secret!")).IsAuthenticated);
        }

        [Fact]
        public async Task RenewedTokenIsRefreshedAgainAMinuteBeforeItExpires()
        {
            // Each refresh is due one minute before expiry: after 1 s.
            CognitoStandIn.TokenLifetimeSeconds = 61;
            await SignUpConfirmed();
            IAuthUser user = await _auth.Signin(User, Password);
            // A set of distinct access tokens, so repeated reads of the same token count once.
            var tokens = new System.Collections.Generic.HashSet<string> { ((IToken)user).AccessToken };
            var clock = Stopwatch.StartNew();
            while (tokens.Count < 3 && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                await Task.Delay(100);
                tokens.Add(((IToken)user).AccessToken);
            }
            // The sign-in token and two refreshes.
            Assert.Equal(3, tokens.Count);
            Assert.True(user.IsAuthenticated);
        }
    }
}
