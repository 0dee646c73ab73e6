// Stand-in for the Mindscape.Raygun4Net.AspNetCore package (not served here): the client of the error-reporting service.
namespace Mindscape.Raygun4Net.AspNetCore
{
    public class RaygunClient : RaygunClientBase
    {
        public RaygunClient(string apiKey) : base(apiKey) { }
    }
}
