// Stand-in for the ServiceStack package (not served here): the Service base class and the request it sees.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace ServiceStack
{
    public interface IRequest
    {
        string RawUrl { get; }
        string AbsoluteUri { get; }
        string Verb { get; }
        object OriginalRequest { get; }
    }

    public abstract class Service
    {
        public IRequest Request { get; set; }
    }

    internal class NetCoreRequest : IRequest
    {
        private readonly HttpRequest _request;

        public NetCoreRequest(HttpRequest request) => _request = request;

        public string RawUrl => _request.PathBase + _request.Path + _request.QueryString;
        public string AbsoluteUri => _request.GetDisplayUrl();
        public string Verb => _request.Method.ToUpperInvariant();
        public object OriginalRequest => _request;
    }
}
