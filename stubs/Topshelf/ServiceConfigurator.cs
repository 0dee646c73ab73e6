// Stand-in for the Topshelf package (not served here): how the service object is made, started and stopped.
using System;

namespace Topshelf
{
    public class ServiceConfigurator<T> where T : class
    {
        private Func<T> _factory;
        private Action<T> _start, _stop;

        public void ConstructUsing(Func<T> factory) => _factory = factory;
        public void WhenStarted(Action<T> start) => _start = start;
        public void WhenStopped(Action<T> stop) => _stop = stop;

        // Makes and starts the service; returns how to stop it.
        internal Action Build()
        {
            var service = _factory();
            _start(service);
            return () => _stop(service);
        }
    }
}
