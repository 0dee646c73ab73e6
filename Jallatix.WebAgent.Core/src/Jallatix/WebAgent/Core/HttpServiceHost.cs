/*
 * Hosts the ServiceStack web API on Kestrel. HttpServiceHost builds a web host that listens on
 * port 5870 on all addresses and uses Startup. Startup registers Raygun and mounts ServiceAppHost,
 * and redirects any request ServiceStack leaves unhandled to the /metadata page. ServiceAppHost
 * registers the license and discovers services in the assembly containing DeviceParamsService. It
 * also sets error output, CORS, server events, a shared ApiController and JSON rules for dates and
 * string builders.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Mindscape.Raygun4Net.AspNetCore;
using Funq;
using NLog;
using ServiceStack;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Jallatix.WebAgent.Core.Service;
using RALMEFEN.DeviceAgent.Common;
using Jallatix.WebAgent.Core;
using System.Threading.Tasks;
using System.Configuration;
using ServiceStack.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net.NetworkInformation;

namespace Jallatix.WebAgent.Core {
    public class Startup {
        public IConfiguration Configuration { get; }

        public Startup(IConfiguration configuration) {
            Configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services) {
            services.AddRaygun(Configuration);
        }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            // Registered before the catch-all below, so ServiceStack routes get the first chance
            // at each request.
            app.UseServiceStack(new ServiceAppHost());
            app.Run(context =>
            {
                context.Response.Redirect("/metadata");
                return Task.FromResult(0);
            });
        }
    }

        public class ServiceAppHost : AppHostBase {


            public ServiceAppHost() : base("RALMEFEN Device Agent ServiceHost", typeof(DeviceParamsService).Assembly) 
            {
                Licensing.RegisterLicense(System.Configuration.ConfigurationManager.AppSettings["servicestack:license"]);
            }

            public override void Configure(Container container) {
                // Errors, including inner exceptions, are written into HTTP responses.
                SetConfig(new HostConfig {
                    DebugMode = true,
                    WriteErrorsToResponse = true,
                    ReturnsInnerException = true
                });

                // Allows any origin with the listed verbs and only the Content-Type request
                // header.
                Plugins.Add(
                    new CorsFeature("*", "GET, POST, PUT, DELETE, PATCH, OPTIONS, HEAD", "Content-Type"));
                Plugins.Add(new ServerEventsFeature());

                var api = new ApiController();
                // One ApiController instance is shared by every service that resolves it from the
                // container.
                container.AddSingleton(api);

                // configure ServiceStack jsconfig
                JsConfig.ExcludeTypeInfo = true;

                // The ticks are relabelled as UTC without any conversion and printed with the
                // invariant culture's default pattern, so a local 10:00 is sent as 10:00 with no
                // offset.
                JsConfig<DateTime>.SerializeFn =
                    time => new DateTime(time.Ticks, DateTimeKind.Utc)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Same rule for nullable dates; a missing value serializes as null.
                JsConfig<DateTime?>.SerializeFn = time => time.HasValue
                    ? new DateTime(time.Value.Ticks, DateTimeKind.Utc)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : null;

                JsConfig<System.Text.StringBuilder>.SerializeFn = text => text.ToString();
            }
        }

        public class HttpServiceHost {
            static Logger Logger = LogManager.GetCurrentClassLogger();
            private IWebHost _appHost;

            /// <summary>
            /// RunAsync completes only when the host shuts down. Start failures are logged and not
            /// rethrown, and the host is stopped in every case.
            /// </summary>
            public async Task Start() {
                try {
                    _appHost = new WebHostBuilder()
                        .UseKestrel()
                        .UseContentRoot(Directory.GetCurrentDirectory())
                        .UseStartup<Startup>()
                        .UseUrls("http://+:5870/")
                        .Build();

                    await _appHost.RunAsync();
                }
                catch (Exception ex) {
                    Logger.Error(ex, "Unable to start Service API host");
                }
                finally {
                    await _appHost.StopAsync();
                }
            }

            /// <summary>
            /// Works only after Start has built the host.
            /// </summary>
            public async Task Stop() {
                await _appHost.StopAsync();
            }
        }
    }
