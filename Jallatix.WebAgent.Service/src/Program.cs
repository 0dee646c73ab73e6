using NLog;
using Topshelf;
using Topshelf.NLog;
using Jallatix.WebAgent.Core;

namespace Jallatix.WebAgent.Service;

public static class Program
{
    private static Logger Logger = LogManager.GetCurrentClassLogger();

    public static void Main(string[] args)
    {
        Logger.Debug($"Is interactive: {Environment.UserInteractive}");
        // Subscribed before logging and hosting are configured so failures during setup are still
        // reported.
        AppDomain.CurrentDomain.UnhandledException += UnhandledException;

        LogManager.Setup().LoadConfigurationFromFile("NLog.Service.config", true);

        HostFactory.Run(hostConfig =>
        {
            hostConfig.UseNLog();
            hostConfig.Service<HttpServiceHost>(serviceConfig =>
            {
                serviceConfig.ConstructUsing(() => new HttpServiceHost());
                // Start runs the web host until it shuts down, so it is not waited on; a fault in it
                // goes to the service exception handler. Stop is waited on, so Topshelf reports the
                // service as stopped only after the host has stopped.
                serviceConfig.WhenStarted(ws => ws.Start().ContinueWith(t => OnServiceException(t.Exception), TaskContinuationOptions.OnlyOnFaulted));
                serviceConfig.WhenStopped(ws => ws.Stop().GetAwaiter().GetResult());
            });
            hostConfig.OnException(OnServiceException);

            hostConfig.RunAsLocalSystem();
            // Must match WindowsServiceController.ServiceName, which the desktop helper uses to
            // find and start this service.
            hostConfig.SetServiceName("RALMEFEN Device Agent");
            hostConfig.SetDisplayName("RALMEFEN Device Agent");
            hostConfig.SetDescription("CYRIVIK RALMEFEN device communication and management service");
            hostConfig.StartAutomatically();
            // Restart delays are in minutes: first failure after 1, later failures after 2; counts
            // reset after one day without crashes.
            hostConfig.EnableServiceRecovery(service =>
            {
                service.RestartService(1);
                service.RestartService(2);
                service.RestartService(2);
                // Recovery applies only to crashes, not to a stop with a non-zero exit code.
                service.OnCrashOnly();
                service.SetResetPeriod(1);
            });
        });
    }

    private static void OnServiceException(Exception e)
    {
        Logger.Error(e);
        ErrorReporter.ReportError(e);
    }

    private static void UnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // This is a failsafe in case an exception gets thrown outside of our service start/run/stop calls
        ErrorReporter.ReportError(e.ExceptionObject as Exception);
    }
}
