/*
 * Runs the Auth client's account steps in order and prints each result: sign-up, confirmation with
 * the code CognitoStandIn holds for that client and user, then a sign-in with the right password
 * and one with a wrong one.
 */
using System;
using Amazon.CognitoIdentityProvider;
using NLog;
using RALMEFEN.Auth;

// RALMEFEN.Auth reports the session's issue/expiry times and sign-in refusals in its log: show that log on the console.
LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(LogLevel.Debug)
    .WriteToConsole("  log: ${message}${onexception: (${exception:format=Message})}"));

const string clientId = "example-app-client", user = "ada@example.com", password = "Corr3ct-Horse!";
IAuth auth = new Auth(clientId, "us-west-1_ExamplePool", "us-west-1");

Console.WriteLine($"Sign up {user}: {await auth.Signup(user, password)}");
// Keyed by the same clientId and user that were passed to Auth and to Signup.
string code = CognitoStandIn.LastCode(clientId, user);
Console.WriteLine($"Confirm with code {code}: {await auth.ConfirmSignup(user, code)}");

IAuthUser signedIn = await auth.Signin(user, password);
Console.WriteLine($"Sign in: IsAuthenticated = {signedIn.IsAuthenticated}");

IAuthUser refused = await auth.Signin(user, "wrong-password");
Console.WriteLine($"Sign in with a wrong password: IsAuthenticated = {refused.IsAuthenticated}");
