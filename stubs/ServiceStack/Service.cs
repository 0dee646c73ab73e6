// Stand-in for the ServiceStack package (not served here): the Service base class and the request it sees.
using Microsoft.AspNetCore.Http;

namespace ServiceStack
{
    public interface IRequest
    {
        string RawUrl { get; }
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
    }
}
