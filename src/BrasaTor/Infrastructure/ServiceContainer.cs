/*
 * Resolves services by the type they were registered under, building each instance through
 * reflection or a registered factory. Registration stores one ServiceDescriptor per service type,
 * and a later registration for the same type replaces the earlier one. GetService looks up the
 * descriptor and returns either the cached singleton or a newly created instance. CreateInstance
 * picks the public constructor with the most parameters whose types are all registered, then fills
 * each parameter by calling GetService again, so every dependency follows its own lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BrasaTor.Infrastructure
{
    public class ServiceContainer
    {
        /// <summary>
        /// Keyed by the requested service type, not by the implementation type.
        /// </summary>
        private readonly Dictionary<Type, ServiceDescriptor> _services = new Dictionary<Type, ServiceDescriptor>();
        /// <summary>
        /// Singletons created so far, keyed like _services; an entry is added on first resolve and
        /// never removed.
        /// </summary>
        private readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();

        public void AddSingleton<TService, TImplementation>() where TImplementation : class, TService
        {
            _services[typeof(TService)] = new ServiceDescriptor(
                typeof(TImplementation), 
                ServiceLifetime.Singleton);
        }

        /// <summary>
        /// The factory receives this container so it can resolve its own dependencies, and its
        /// result is cached like any other singleton.
        /// </summary>
        public void AddSingleton<TService>(Func<ServiceContainer, object> factory)
        {
            _services[typeof(TService)] = new ServiceDescriptor(factory, ServiceLifetime.Singleton);
        }

        public void AddTransient<TService, TImplementation>() where TImplementation : class, TService
        {
            _services[typeof(TService)] = new ServiceDescriptor(
                typeof(TImplementation), 
                ServiceLifetime.Transient);
        }

        // Aggiungiamo anche il metodo senza interfaccia per i ViewModel
        public void AddTransient<TImplementation>() where TImplementation : class
        {
            _services[typeof(TImplementation)] = new ServiceDescriptor(
                typeof(TImplementation), 
                ServiceLifetime.Transient);
        }

        public T GetService<T>() where T : class
        {
            // The cast throws InvalidCastException when a factory returned an object that is not a
            // T.
            return (T)GetService(typeof(T));
        }

        public object GetService(Type serviceType)
        {
            if (!_services.TryGetValue(serviceType, out var descriptor))
            {
                throw new InvalidOperationException($"Service of type {serviceType.Name} is not registered");
            }

            if (descriptor.Lifetime == ServiceLifetime.Singleton)
            {
                if (_singletons.TryGetValue(serviceType, out var instance))
                {
                    return instance;
                }

                // The instance is cached only after creation succeeds, so if CreateInstance
                // throws, nothing is stored and the next call tries again.
                instance = CreateInstance(descriptor);
                _singletons[serviceType] = instance;
                return instance;
            }

            return CreateInstance(descriptor);
        }

        private object CreateInstance(ServiceDescriptor descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException(nameof(descriptor));
            }

            if (descriptor.Factory != null)
            {
                // A factory's result is returned as it is, without a type check.
                return descriptor.Factory(this);
            }

            var implementationType = descriptor.ImplementationType 
                ?? throw new InvalidOperationException("Implementation type is not specified in service descriptor");

            // Returns public instance constructors only, so a type that has only non-public
            // constructors fails here.
            var constructors = implementationType.GetConstructors();
            if (constructors.Length == 0)
            {
                throw new InvalidOperationException($"No public constructors found for type {implementationType.Name}");
            }

            // A constructor qualifies when every parameter type is registered under exactly that
            // type, so a parameterless constructor always qualifies. Example: given constructors
            // (), (IA) and (IA, IB) with only IA registered, (IA) is chosen.
            var constructor = constructors
                .Select(ctor => new
                {
                    Constructor = ctor,
                    Parameters = ctor.GetParameters(),
                    CanResolve = ctor.GetParameters().All(p => _services.ContainsKey(p.ParameterType))
                })
                .Where(x => x.CanResolve) // Filter constructors that we can resolve
                .OrderByDescending(x => x.Parameters.Length) // Try constructor with most parameters first
                .FirstOrDefault();

            if (constructor == null)
            {
                throw new InvalidOperationException(
                    $"No suitable constructor found for type {implementationType.Name}. " +
                    $"Make sure all constructor parameters are registered in the container.");
            }

            var parameters = new object[constructor.Parameters.Length];
            try
            {
                for (int i = 0; i < constructor.Parameters.Length; i++)
                {
                    var param = constructor.Parameters[i];
                    // GetService will handle nested dependencies resolution
                    parameters[i] = GetService(param.ParameterType);
                }

                // Invoke wraps an exception thrown inside the constructor in
                // TargetInvocationException, so the message built below carries that wrapper's
                // text, and the real error sits further down the InnerException chain; nested
                // failures add one wrapper per level.
                return constructor.Constructor.Invoke(parameters);
            }
            catch (Exception ex)
            {
                // Add context to the error
                throw new InvalidOperationException(
                    $"Failed to create instance of type {implementationType.Name}. " +
                    $"Error: {ex.Message}", ex);
            }
        }
    }
}
