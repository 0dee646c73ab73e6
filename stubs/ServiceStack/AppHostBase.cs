// Stand-in for the ServiceStack package (not served here): the app host that routes requests to Services on ASP.NET Core.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Funq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ServiceStack.Text;

namespace ServiceStack
{
    public class HostConfig
    {
        public bool DebugMode { get; set; }
        public bool WriteErrorsToResponse { get; set; } = true;
        public bool ReturnsInnerException { get; set; } = true;
    }

    public interface IPlugin
    {
        void Register(AppHostBase appHost);
    }

    public abstract class AppHostBase
    {
        private static readonly string[] Verbs = { "GET", "POST", "PUT", "DELETE", "PATCH", "ANY" };
        private Container _container;
        private List<IPlugin> _plugins;
        private HostConfig _config;
        private Dictionary<string, Func<HttpContext, Task>> _rawHandlers;
        private List<Func<HttpContext, bool>> _requestFilters;
        // set in Init, so that a host made without its constructor works too
        private Dictionary<Type, Operation> _operations;
        private List<(RouteAttribute Route, string[] Segments, Operation Op)> _routes;
        private IServiceProvider _appServices;

        protected AppHostBase(string serviceName, params Assembly[] assembliesWithServices)
        {
            ServiceName = serviceName;
            ServiceAssemblies = assembliesWithServices.ToList();
        }

        // Settable so that a host made without its constructor can still be given what it serves.
        public string ServiceName { get; set; }
        public List<Assembly> ServiceAssemblies { get; set; }
        public Container Container => _container ??= new Container();
        public List<IPlugin> Plugins => _plugins ??= new List<IPlugin>();
        public HostConfig Config => _config ??= new HostConfig();
        // Paths answered by plugins (e.g. the event stream) and filters run before routing (true = request answered).
        public Dictionary<string, Func<HttpContext, Task>> RawHttpHandlers => _rawHandlers ??= new Dictionary<string, Func<HttpContext, Task>>(StringComparer.OrdinalIgnoreCase);
        public List<Func<HttpContext, bool>> PreRequestFilters => _requestFilters ??= new List<Func<HttpContext, bool>>();

        public abstract void Configure(Container container);

        public virtual void SetConfig(HostConfig config) => _config = config;

        private class Operation
        {
            public Type RequestType;
            public Type ServiceType;
            public readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        }

        internal void Init(IApplicationBuilder app)
        {
            _appServices = app.ApplicationServices;
            _operations = new Dictionary<Type, Operation>();
            _routes = new List<(RouteAttribute, string[], Operation)>();
            Configure(Container);
            foreach (var plugin in Plugins.ToList())
                plugin.Register(this);
            var serviceTypes = ServiceAssemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(Service).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition);
            foreach (var serviceType in serviceTypes)
                foreach (var method in serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    var verb = method.Name.ToUpperInvariant();
                    var parameters = method.GetParameters();
                    if (!Verbs.Contains(verb) || parameters.Length != 1 || parameters[0].ParameterType.IsPrimitive || parameters[0].ParameterType == typeof(string))
                        continue;
                    var requestType = parameters[0].ParameterType;
                    if (!_operations.TryGetValue(requestType, out var op))
                        _operations[requestType] = op = new Operation { RequestType = requestType, ServiceType = serviceType };
                    op.Methods[verb] = method;
                }
            foreach (var op in _operations.Values)
                foreach (var route in op.RequestType.GetCustomAttributes<RouteAttribute>())
                    _routes.Add((route, Split(route.Path), op));
            // literal segments win over {placeholders}
            _routes.Sort((a, b) => b.Segments.Count(s => !s.StartsWith("{")).CompareTo(a.Segments.Count(s => !s.StartsWith("{"))));
        }

        private static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        internal async Task ProcessRequestAsync(HttpContext ctx, Func<Task> next)
        {
            foreach (var filter in PreRequestFilters)
                if (filter(ctx))
                    return;
            var path = ctx.Request.Path.Value ?? "/";
            if (RawHttpHandlers.TryGetValue(path.TrimEnd('/'), out var handler))
            {
                await handler(ctx);
                return;
            }
            var verb = ctx.Request.Method.ToUpperInvariant();
            var segments = Split(path);
            Operation found = null;
            var pathVars = new Dictionary<string, string>();
            // Only /json/reply/{Name} is served here, while ServiceStack also answers other
            // predefined routes such as /json/oneway and /xml/reply.
            if (segments.Length == 3 && segments[0].Equals("json", StringComparison.OrdinalIgnoreCase) && segments[1].Equals("reply", StringComparison.OrdinalIgnoreCase))
                found = _operations.Values.FirstOrDefault(o => o.RequestType.Name.Equals(segments[2], StringComparison.OrdinalIgnoreCase));
            else
                foreach (var (route, routeSegments, op) in _routes)
                    if (route.AllowsVerb(verb) && Match(routeSegments, segments, pathVars))
                    {
                        found = op;
                        break;
                    }
            if (found != null)
                await HandleAsync(ctx, found, verb, pathVars);
            else if (path.TrimEnd('/').Equals("/metadata", StringComparison.OrdinalIgnoreCase))
                await WriteMetadataAsync(ctx);
            else
                await next();
        }

        private static bool Match(string[] route, string[] path, Dictionary<string, string> vars)
        {
            vars.Clear();
            if (route.Length != path.Length)
                return false;
            for (var i = 0; i < route.Length; i++)
            {
                if (route[i].StartsWith("{") && route[i].EndsWith("}"))
                    vars[route[i].Trim('{', '}', '*')] = Uri.UnescapeDataString(path[i]);
                else if (!route[i].Equals(path[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        private async Task HandleAsync(HttpContext ctx, Operation op, string verb, Dictionary<string, string> pathVars)
        {
            MethodInfo method = null;
            try
            {
                if (!op.Methods.TryGetValue(verb, out method) && !op.Methods.TryGetValue("ANY", out method))
                    throw new NotImplementedException($"Could not find method named {verb}({op.RequestType.Name}) or Any({op.RequestType.Name}) on Service {op.ServiceType.Name}");
                var dto = await CreateRequestAsync(ctx, op.RequestType, pathVars);
                var service = CreateService(ctx, op.ServiceType);
                object result = method.Invoke(service, new[] { dto });
                if (result is Task task)
                {
                    await task;
                    var resultProperty = task.GetType().GetProperty("Result");
                    result = resultProperty == null || resultProperty.PropertyType.Name == "VoidTaskResult" ? null : resultProperty.GetValue(task);
                }
                (service as IDisposable)?.Dispose();
                await WriteResultAsync(ctx, method, result);
            }
            catch (Exception ex)
            {
                await WriteErrorAsync(ctx, ex);
            }
        }

        private async Task<object> CreateRequestAsync(HttpContext ctx, Type type, Dictionary<string, string> pathVars)
        {
            object dto = null;
            var values = new List<KeyValuePair<string, string>>();
            if (ctx.Request.HasFormContentType)
                values.AddRange((await ctx.Request.ReadFormAsync()).Select(f => new KeyValuePair<string, string>(f.Key, f.Value.ToString())));
            else
            {
                using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                if (!string.IsNullOrWhiteSpace(body))
                    dto = JsonSerializer.DeserializeFromString(body, type);
            }
            dto ??= Activator.CreateInstance(type);
            values.AddRange(pathVars);
            values.AddRange(ctx.Request.Query.Select(q => new KeyValuePair<string, string>(q.Key, q.Value.ToString())));
            foreach (var pair in values)
            {
                var property = type.GetProperty(pair.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.CanWrite)
                    property.SetValue(dto, property.PropertyType == typeof(string) ? pair.Value : TypeSerializer.DeserializeFromString(pair.Value, property.PropertyType));
            }
            return dto;
        }

        private object Resolve(HttpContext ctx, Type type) => Container.TryResolve(type) ?? ctx.RequestServices?.GetService(type) ?? _appServices?.GetService(type);

        private object CreateService(HttpContext ctx, Type serviceType)
        {
            var ctor = serviceType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var service = (Service)ctor.Invoke(ctor.GetParameters().Select(p => Resolve(ctx, p.ParameterType)).ToArray());
            foreach (var property in serviceType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.CanWrite && property.DeclaringType != typeof(Service) && property.GetValue(service) == null
                    && !property.PropertyType.IsValueType && property.PropertyType != typeof(string) && Container.TryResolve(property.PropertyType) is object value)
                    property.SetValue(service, value);
            service.Request = new NetCoreRequest(ctx.Request);
            return service;
        }

        private static async Task WriteResultAsync(HttpContext ctx, MethodInfo method, object result)
        {
            string contentType = null;
            foreach (var header in method.GetCustomAttributes<AddHeaderAttribute>().Concat(method.DeclaringType.GetCustomAttributes<AddHeaderAttribute>()))
                contentType ??= header.ContentType;
            if (result == null)
            {
                ctx.Response.StatusCode = (int)HttpStatusCode.NoContent;
                return;
            }
            var response = ctx.Response;
            switch (result)
            {
                case string text:
                    var accept = ctx.Request.Headers.Accept.ToString();
                    response.ContentType = contentType ?? (accept.Contains("text/html") && !ctx.Request.Path.StartsWithSegments("/json") ? "text/html" : "application/json") + "; charset=utf-8";
                    await response.WriteAsync(text);
                    break;
                case byte[] bytes:
                    response.ContentType = contentType ?? "application/octet-stream";
                    await response.Body.WriteAsync(bytes);
                    break;
                case MemoryStream memory:
                    response.ContentType = contentType ?? "application/octet-stream";
                    await using (memory)
                        await memory.WriteToAsync(response.Body, default);
                    break;
                case Stream stream:
                    response.ContentType = contentType ?? "application/octet-stream";
                    await using (stream)
                        await stream.CopyToAsync(response.Body);
                    break;
                default:
                    response.ContentType = contentType ?? "application/json; charset=utf-8";
                    await response.WriteAsync(JsonSerializer.SerializeToString(result, result.GetType()));
                    break;
            }
        }

        private async Task WriteErrorAsync(HttpContext ctx, Exception ex)
        {
            if (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            if (Config.ReturnsInnerException && ex.InnerException != null)
                ex = ex.InnerException;
            if (ctx.Response.HasStarted)
                return;
            ctx.Response.StatusCode = ex switch
            {
                ArgumentException or System.Runtime.Serialization.SerializationException => 400,
                UnauthorizedAccessException => 401,
                NotImplementedException or NotSupportedException => 405,
                FileNotFoundException or KeyNotFoundException => 404,
                _ => 500,
            };
            if (!Config.WriteErrorsToResponse)
                return;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            var status = new ResponseStatus { ErrorCode = ex.GetType().Name, Message = ex.Message, StackTrace = Config.DebugMode ? ex.ToString() : null };
            await ctx.Response.WriteAsync(JsonSerializer.SerializeToString(new ErrorResponse { ResponseStatus = status }));
        }

        private async Task WriteMetadataAsync(HttpContext ctx)
        {
            ctx.Response.ContentType = "text/html; charset=utf-8";
            var items = _operations.Values.OrderBy(o => o.RequestType.Name).Select(o =>
                $"<li>{WebUtility.HtmlEncode(o.RequestType.Name)} ({string.Join(", ", o.Methods.Keys)}): /json/reply/{o.RequestType.Name} "
                + string.Join(" ", o.RequestType.GetCustomAttributes<RouteAttribute>().Select(r => WebUtility.HtmlEncode(r.Path)))+ "</li>");
            await ctx.Response.WriteAsync($"<html><body><h1>{WebUtility.HtmlEncode(ServiceName)}</h1><ul>{string.Concat(items)}</ul></body></html>");
        }
    }

    public static class AppHostExtensions
    {
        public static IApplicationBuilder UseServiceStack(this IApplicationBuilder app, AppHostBase appHost)
        {
            appHost.Init(app);
            return app.Use((ctx, next) => appHost.ProcessRequestAsync(ctx, next));
        }
    }
}
