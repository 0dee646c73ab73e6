// Stand-in for the ServiceStack package (not served here): Funq's IoC container, singletons only.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Funq
{
    public class Container
    {
        private readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

        public void AddSingleton<T>(T instance) => _instances[typeof(T)] = instance;

        public T Resolve<T>() => (T)(TryResolve(typeof(T)) ?? throw new InvalidOperationException("Required dependency of type " + typeof(T).Name + " could not be resolved."));

        public object TryResolve(Type type) =>
            _instances.TryGetValue(type, out var found) ? found : _instances.Values.FirstOrDefault(type.IsInstanceOfType);
    }
}
