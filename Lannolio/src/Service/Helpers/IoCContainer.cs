/*
 * A process-wide registry that keeps one instance per type under a lock, so Register for a type
 * must come before any Resolve of it.
 */
using System;
using System.Collections.Generic;

namespace Service.Helpers
{
    /// <summary>
    /// Holds one instance per type; the start registers them and the downloaders resolve them.
    /// </summary>
    public class IoCContainer
    {
        public static readonly IoCContainer IoC = new IoCContainer();

        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private readonly object _lock = new object();

        public void Register<T>(T instance)
        {
            lock (_lock)
            {
                // Keyed by the type argument, not by the instance's runtime type; a second
                // Register for the same type replaces the first.
                _instances[typeof(T)] = instance;
            }
        }

        public T Resolve<T>()
        {
            lock (_lock)
            {
                if (_instances.TryGetValue(typeof(T), out var instance))
                {
                    return (T)instance;
                }
            }
            // Reached only when nothing is registered for T, so a missing registration throws here
            // instead of yielding null.
            throw new InvalidOperationException("Nothing is registered for " + typeof(T).FullName);
        }
    }
}
