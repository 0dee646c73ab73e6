using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Jallatix.WebAgent.Core;
using Jallatix.WebAgent.Core.Service;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using NLog;
using ServiceStack;
using Xunit;

namespace Jallatix.Tests.Agent
{
    // The agent's web host as HttpServiceHost and Startup build it, with ServiceAppHost made past its licence line
    // (the ServiceStack licence stays in force in the program); one per test assembly, shared by [Collection("Agent")],
    // which runs alone so that no other test's stand-in device is plugged in meanwhile.
    public sealed class AgentHost : IAsyncLifetime
    {
        public const string Url = "http://localhost:5870";
        private IWebHost _host;

        public ServiceAppHost AppHost { get; private set; }
        public ApiController Api => AppHost.Container.Resolve<ApiController>();
        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(60) };
        public JsonServiceClient Client { get; } = new JsonServiceClient(Url) { Timeout = TimeSpan.FromSeconds(60) };

        public async Task InitializeAsync()
        {
            LogManager.Setup().LoadConfigurationFromFile("NLog.Service.config", true);
            // ServiceAppHost() would run Licensing.RegisterLicense; set what AppHostBase's constructor sets instead.
            AppHost = (ServiceAppHost)RuntimeHelpers.GetUninitializedObject(typeof(ServiceAppHost));
            AppHost.ServiceName = "RALMEFEN Device Agent ServiceHost";
            AppHost.ServiceAssemblies = new List<Assembly> { typeof(DeviceParamsService).Assembly };
            _host = new WebHostBuilder()
                .UseKestrel()
                .UseContentRoot(Directory.GetCurrentDirectory())
                .ConfigureServices((context, services) => new Startup(context.Configuration).ConfigureServices(services))
                .Configure(app =>
                {
                    app.UseServiceStack(AppHost);
                    app.Run(context =>
                    {
                        context.Response.Redirect("/metadata");
                        return Task.FromResult(0);
                    });
                })
                .UseUrls(Url + "/")
                .Build();
            await _host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await _host.StopAsync();
            _host.Dispose();
            Http.Dispose();
            Client.Dispose();
        }
    }

    [CollectionDefinition("Agent", DisableParallelization = true)]
    public class AgentCollection : ICollectionFixture<AgentHost> { }
}
