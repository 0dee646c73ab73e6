// Stand-in for the Topshelf.NLog package (not served here): routes the host's messages to NLog.
using NLog;

namespace Topshelf.NLog
{
    public static class NLogConfiguratorExtensions
    {
        public static void UseNLog(this HostConfigurator configurator)
        {
            var logger = LogManager.GetLogger("Topshelf");
            configurator.Log = message => logger.Info(message);
        }
    }
}
