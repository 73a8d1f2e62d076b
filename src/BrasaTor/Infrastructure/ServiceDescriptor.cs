/*
 * Records how one registered service is built, either from an implementation type or from a
 * factory, together with its lifetime. Each constructor fills one of ImplementationType and
 * Factory and leaves the other null, and CreateInstance checks Factory first.
 */
using System;

namespace BrasaTor.Infrastructure
{
    public class ServiceDescriptor
    {
        public Type ImplementationType { get; } 
        public Func<ServiceContainer, object> Factory { get; } 
        public ServiceLifetime Lifetime { get; }

        public ServiceDescriptor(Type implementationType, ServiceLifetime lifetime)
        {
            ImplementationType = implementationType;
            Lifetime = lifetime;
        }

        public ServiceDescriptor(Func<ServiceContainer, object> factory, ServiceLifetime lifetime)
        {
            Factory = factory;
            Lifetime = lifetime;
        }
    }
}
