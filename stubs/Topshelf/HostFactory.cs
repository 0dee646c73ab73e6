// Stand-in for the Topshelf package (not served here): runs the configured service in the console.
using System;

namespace Topshelf
{
    public static class HostFactory
    {
        public static void Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            configurator.Run();
        }
    }
}
