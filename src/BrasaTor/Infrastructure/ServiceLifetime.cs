/*
 * Singleton means one cached instance per container and service type; Transient means a new
 * instance on every resolve.
 */
namespace BrasaTor.Infrastructure
{
    public enum ServiceLifetime
    {
        Singleton,
        Transient
    }
}
