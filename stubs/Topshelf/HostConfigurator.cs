// Stand-in for the Topshelf package (not served here): host settings; the Windows-only ones are kept and logged.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    public class HostConfigurator
    {
        // Each running service leaves a file named after it, holding its process id, until it stops.
        public static readonly string RunningServicesFolder = Path.Combine(Path.GetTempPath(), "topshelf-services");

        internal Action<string> Log = Console.WriteLine;
        private Func<Action> _build;
        private Action<Exception> _onException;
        private string _serviceName = "Topshelf service", _displayName, _description, _account, _startMode, _recovery;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            _build = service.Build;
        }

        public void OnException(Action<Exception> callback) => _onException = callback;
        public void RunAsLocalSystem() => _account = "LocalSystem";
        public void SetServiceName(string name) => _serviceName = name;
        public void SetDisplayName(string name) => _displayName = name;
        public void SetDescription(string description) => _description = description;
        public void StartAutomatically() => _startMode = "Automatic";

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            var recovery = new ServiceRecoveryConfigurator();
            configure(recovery);
            _recovery = recovery.ToString();
        }

        internal void Run()
        {
            Log($"Windows service settings (not applied in the console): name '{_serviceName}', display name '{_displayName}', " +
                $"description '{_description}', account {_account}, start {_startMode}, recovery {_recovery}");
            AppDomain.CurrentDomain.UnhandledException += (s, e) => _onException?.Invoke(e.ExceptionObject as Exception);
            var stop = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });

            Action whenStopped;
            try
            {
                whenStopped = _build();
            }
            catch (Exception e)
            {
                Log($"The {_serviceName} service failed to start: {e.Message}");
                _onException?.Invoke(e);
                return;
            }
            var record = Path.Combine(RunningServicesFolder, _serviceName);
            Directory.CreateDirectory(RunningServicesFolder);
            File.WriteAllText(record, Environment.ProcessId.ToString());
            Log($"The {_serviceName} service is now running, press Control+C to exit.");

            stop.Wait();
            Log($"Stopping the {_serviceName} service");
            try
            {
                whenStopped();
            }
            catch (Exception e)
            {
                _onException?.Invoke(e);
            }
            finally
            {
                File.Delete(record);
            }
            Log($"The {_serviceName} service has stopped.");
        }
    }
}
