// Stand-in for the ServiceStack services of the cloud: requests and responses in ServiceStack.Text's JSON, as the agent's client reads them.
using ServiceStack.Text;

namespace CloudStandIn;

public static class ServiceStackJson
{
    public static IResult Dto(object response) => Results.Text(JsonSerializer.SerializeToString(response, response.GetType()), "application/json");

    public static async Task<T> Read<T>(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        return JsonSerializer.DeserializeFromString<T>(await reader.ReadToEndAsync());
    }

    public static string Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    public static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}
