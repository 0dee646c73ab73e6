// Stand-in for the device agent's cloud side (not reachable here), one program on loopback: the management console,
// the OpenID Connect provider, the crystal server API (/S3Access, hub /deviceSyncHub), the update service and S3.
// Start: dotnet CloudStandIn.dll --port 5880 --data <folder>   (settings.json, packages/ and s3/ live in the folder)
using CloudStandIn;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("port", 5880);
var data = Path.GetFullPath(builder.Configuration["data"] ?? "cloud-data");
builder.WebHost.UseUrls($"http://localhost:{port}");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSignalR();

var settings = Settings.Load(data);
var oidc = new OidcProvider(settings);
var app = builder.Build();
oidc.Map(app);
ManagementConsole.Map(app, oidc);
S3StandIn.Map(app, oidc, settings, Path.Combine(data, "s3"));
UpdateService.Map(app, Path.Combine(data, "packages"));
DeviceSyncHub.Map(app, oidc);
app.Logger.LogInformation("Cloud stand-in data folder: {Data}", data);
app.Run();
