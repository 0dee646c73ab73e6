// Stand-in for the ServiceStack package (not served here): CORS headers on every answer, preflight requests answered.
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace ServiceStack
{
    public class CorsFeature : IPlugin
    {
        private readonly string _allowedOrigins;
        private readonly string _allowedMethods;
        private readonly string _allowedHeaders;

        public CorsFeature(string allowedOrigins, string allowedMethods, string allowedHeaders)
        {
            _allowedOrigins = allowedOrigins;
            _allowedMethods = allowedMethods;
            _allowedHeaders = allowedHeaders;
        }

        public void Register(AppHostBase appHost) => appHost.PreRequestFilters.Add(ctx =>
        {
            var headers = ctx.Response.Headers;
            var origin = ctx.Request.Headers.Origin.ToString();
            if (_allowedOrigins == "*")
                headers.AccessControlAllowOrigin = "*";
            else if (_allowedOrigins.Split(',').Select(o => o.Trim()).Contains(origin, StringComparer.OrdinalIgnoreCase))
                headers.AccessControlAllowOrigin = origin;
            headers.AccessControlAllowMethods = _allowedMethods;
            headers.AccessControlAllowHeaders = _allowedHeaders;
            if (!HttpMethods.IsOptions(ctx.Request.Method))
                return false;
            ctx.Response.StatusCode = StatusCodes.Status200OK;
            return true;
        });
    }
}
