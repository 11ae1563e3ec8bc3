using System;
using System.Collections.Concurrent;

namespace Replay.Common.Ioc
{
    /// <summary>
    /// The process-wide service container. The library registers nothing itself: the program that
    /// hosts it registers the implementations it wants before the first Resolve.
    /// </summary>
    public class Container : IContainer
    {
        private readonly ConcurrentDictionary<Type, Func<object>> _factories = new ConcurrentDictionary<Type, Func<object>>();

        public static Container Current { get; } = new Container();

        /// <summary>
        /// Registers (or replaces) the factory that Resolve calls for <typeparamref name="T"/>.
        /// </summary>
        public void Register<T>(Func<T> factory)
        {
            _factories[typeof(T)] = () => factory();
        }

        public T Resolve<T>()
        {
            Func<object> factory;
            if (!_factories.TryGetValue(typeof(T), out factory))
            {
                throw new InvalidOperationException("No implementation of " + typeof(T).FullName + " is registered.");
            }

            return (T)factory();
        }
    }
}
