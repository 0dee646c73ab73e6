// Stand-in for the Mindscape.Raygun4Net.AspNetCore package (not served here): registers the client from the RaygunSettings section.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Mindscape.Raygun4Net.AspNetCore
{
    public static class ApplicationBuilderExtensions
    {
        public static IServiceCollection AddRaygun(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddSingleton(new RaygunClient(configuration["RaygunSettings:ApiKey"]));
        }
    }
}
