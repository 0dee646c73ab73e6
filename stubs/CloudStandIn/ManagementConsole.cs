// Stand-in for the management console API (ManagementConsoleUrl): /Environment names the OpenID Connect authority,
// /Application the signed-in user's access to an application, from settings.json.
using ElreFen.ServiceModel.Applications;
using static CloudStandIn.ServiceStackJson;

namespace CloudStandIn;

public static class ManagementConsole
{
    public static void Map(WebApplication app, OidcProvider oidc)
    {
        app.MapGet("/Environment", (HttpRequest r) => Dto(new EnvironmentResponse { OidcAuthority = BaseUrl(r) }));
        app.MapPost("/Application", async (HttpRequest r) =>
        {
            var request = await Read<ApplicationRequest>(r);
            var user = oidc.UserOf(Bearer(r) ?? request?.JwtRequestToken);
            if (user == null)
                return Results.Unauthorized();
            var access = user.Applications.FirstOrDefault(a => string.Equals(a.Name, request?.ApplicationName, StringComparison.OrdinalIgnoreCase));
            return Dto(new ApplicationResponse { User = user.User, OrganizationName = user.OrganizationName, AccessLevel = access?.AccessLevel, AccessValidUntil = access?.AccessValidUntil });
        });
    }
}
