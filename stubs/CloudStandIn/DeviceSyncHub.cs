// Stand-in for the crystal server's SignalR hub /deviceSyncHub: accepts a connection with an access token of the
// sign-in stand-in, keeps every hub method the agent invokes (GET /hub/reports) and sends a hub method with
// JSON arguments to every connected agent (POST /hub/{method}, body a JSON array).
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using static CloudStandIn.ServiceStackJson;

namespace CloudStandIn;

public record HubReport(string Method, object[] Args);

public class DeviceSyncHub : Hub
{
    private static readonly List<HubReport> Reports = new();

    public static void Map(WebApplication app, OidcProvider oidc)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/deviceSyncHub") && oidc.UserOf(Bearer(context.Request) ?? context.Request.Query["access_token"]) == null)
                context.Response.StatusCode = 401;
            else
                await next();
        });
        app.MapHub<DeviceSyncHub>("/deviceSyncHub");
        app.MapGet("/hub/reports", () => { lock (Reports) return Results.Json(Reports.ToList()); });
        app.MapPost("/hub/{method}", async (string method, JsonElement[] args, IHubContext<DeviceSyncHub> hub) =>
        {
            await hub.Clients.All.SendCoreAsync(method, args.Cast<object>().ToArray());
            return Results.Ok();
        });
    }

    private static void Keep(string method, params object[] args)
    {
        lock (Reports)
            Reports.Add(new HubReport(method, args));
    }

    // The methods the agent's sync clients invoke (HPC50WebSync, XP3iWebSync), with their argument counts.
    public void DeclareConnectionType(object type) => Keep(nameof(DeclareConnectionType), type);
    public void DeviceConnectedXml(object xml, object logs, object version) => Keep(nameof(DeviceConnectedXml), xml, logs, version);
    public void DeviceConnectedInfo(object json, object logs, object version, object model, object properties) => Keep(nameof(DeviceConnectedInfo), json, logs, version, model, properties);
    public void DeviceDisconnected(object serial) => Keep(nameof(DeviceDisconnected), serial);
    public void ReportAllConnected(object devices, object version) => Keep(nameof(ReportAllConnected), devices, version);
    public void NewDeviceLogs(object serial, object logs) => Keep(nameof(NewDeviceLogs), serial, logs);
    public void ReportConfigUpdateComplete(object serial, object ok, object error) => Keep(nameof(ReportConfigUpdateComplete), serial, ok, error);
    public void ReportLogUploaded(object serial, object log, object ok) => Keep(nameof(ReportLogUploaded), serial, log, ok);
    public void ReportLogDeleted(object serial, object logId, object ok) => Keep(nameof(ReportLogDeleted), serial, logId, ok);
    public void ReportFirmwareUpgradeComplete(object serial, object gauge, object ok, object error) => Keep(nameof(ReportFirmwareUpgradeComplete), serial, gauge, ok, error);
    public void ReportEnableDataLogging(object ok, object serial, object message) => Keep(nameof(ReportEnableDataLogging), ok, serial, message);
    public void ReportDisableDataLogging(object ok, object serial, object message) => Keep(nameof(ReportDisableDataLogging), ok, serial, message);
    public void ReportConfiguration(object serial, object model, object configuration) => Keep(nameof(ReportConfiguration), serial, model, configuration);
    public void ReportUserPassword(object ok, object serial, object hasPassword, object error) => Keep(nameof(ReportUserPassword), ok, serial, hasPassword, error);
    public void userPasswordCheck(object serial, object nonce, object ok, object locked) => Keep(nameof(userPasswordCheck), serial, nonce, ok, locked);
}
