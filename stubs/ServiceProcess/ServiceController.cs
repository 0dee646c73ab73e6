// Stand-in for the System.ServiceProcess.ServiceController package (Windows' service manager, a host these machines lack):
// the services are those the Topshelf stand-in records, a file per service holding its process id; Running while that
// process lives, Stopped once it has gone without removing its file.
using System.Diagnostics;
using System.IO;
using System.Linq;
using Topshelf;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private ServiceController(string serviceName, ServiceControllerStatus status)
        {
            ServiceName = serviceName;
            Status = status;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status { get; }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(HostConfigurator.RunningServicesFolder))
                return new ServiceController[0];
            return Directory.GetFiles(HostConfigurator.RunningServicesFolder)
                .Select(f => new ServiceController(Path.GetFileName(f), IsRunning(f) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped))
                .ToArray();
        }

        private static bool IsRunning(string record)
        {
            try
            {
                using var process = Process.GetProcessById(int.Parse(File.ReadAllText(record).Trim()));
                return !process.HasExited;
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException)
            {
                return false;
            }
        }
    }
}
