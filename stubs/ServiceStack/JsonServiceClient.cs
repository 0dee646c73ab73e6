// Stand-in for the ServiceStack package (not served here): the JSON service clients, on HttpClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ServiceStack.Text;

namespace ServiceStack
{
    public class WebServiceException : Exception
    {
        public WebServiceException(string message) : base(message) { }
    }

    public class JsonServiceClient : IDisposable
    {
        private static readonly Regex Placeholder = new Regex(@"\{(\w+)\*?\}");
        private readonly HttpClient _http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public JsonServiceClient(string baseUrl) => BaseUri = baseUrl.TrimEnd('/');

        public string BaseUri { get; }
        public TimeSpan? Timeout { get; set; }

        public void AddHeader(string name, string value) => _headers[name] = value;

        public T Get<T>(IReturn<T> requestDto) => GetAsync(requestDto).GetAwaiter().GetResult();
        public T Get<T>(string relativeOrAbsoluteUrl) => GetAsync<T>(relativeOrAbsoluteUrl).GetAwaiter().GetResult();
        public T Post<T>(IReturn<T> requestDto) => PostAsync(requestDto).GetAwaiter().GetResult();
        public Task<T> GetAsync<T>(IReturn<T> requestDto) => SendAsync<T>("GET", requestDto);
        public Task<T> GetAsync<T>(string relativeOrAbsoluteUrl) => SendAsync<T>("GET", null, relativeOrAbsoluteUrl);
        public Task<T> PostAsync<T>(IReturn<T> requestDto) => SendAsync<T>("POST", requestDto);

        private string ToUrl(string verb, object dto, out bool queryUsed)
        {
            var type = dto.GetType();
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name, p => p.GetValue(dto), StringComparer.OrdinalIgnoreCase);
            var route = type.GetCustomAttributes<RouteAttribute>().Where(r => r.AllowsVerb(verb))
                .FirstOrDefault(r => Placeholder.Matches(r.Path).All(m => properties.TryGetValue(m.Groups[1].Value, out var v) && v != null));
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var path = route == null ? "/json/reply/" + type.Name : Placeholder.Replace(route.Path, m =>
            {
                used.Add(m.Groups[1].Value);
                return Uri.EscapeDataString(Format(properties[m.Groups[1].Value]));
            });
            queryUsed = verb == "GET" || verb == "DELETE";
            if (!queryUsed)
                return path;
            var query = properties.Where(p => p.Value != null && !used.Contains(p.Key))
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(Format(p.Value)));
            return path + (query.Any() ? "?" + string.Join("&", query) : "");
        }

        private static string Format(object value) => value as string ?? TypeSerializer.SerializeToString(value, value.GetType());

        private async Task<T> SendAsync<T>(string verb, object dto, string url = null)
        {
            var queryUsed = true;
            url ??= ToUrl(verb, dto, out queryUsed);
            var request = new HttpRequestMessage(new HttpMethod(verb), url.Contains("://") ? url : BaseUri + "/" + url.TrimStart('/'));
            request.Headers.Accept.ParseAdd("application/json");
            foreach (var header in _headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (!queryUsed)
                request.Content = new StringContent(JsonSerializer.SerializeToString(dto, dto.GetType()), Encoding.UTF8, "application/json");
            using var cts = new CancellationTokenSource(Timeout ?? TimeSpan.FromSeconds(100));
            using var response = await _http.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                ResponseStatus status = null;
                try { status = JsonSerializer.DeserializeFromString<ErrorResponse>(body)?.ResponseStatus; } catch (Exception) { }
                throw new WebServiceException(status?.Message ?? response.ReasonPhrase);
            }
            if (typeof(T) == typeof(byte[]))
                return (T)(object)await response.Content.ReadAsByteArrayAsync();
            var text = await response.Content.ReadAsStringAsync();
            if (typeof(T) == typeof(string))
                return (T)(object)text;
            return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.DeserializeFromString<T>(text);
        }

        public void Dispose() => _http.Dispose();
    }

    public class JsonApiClient : JsonServiceClient
    {
        public JsonApiClient(string baseUrl) : base(baseUrl) { }
    }
}
