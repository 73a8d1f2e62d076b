namespace BrasaTor.Infrastructure
{
    /// <summary>
    /// Says whether a registered service is shared or created again on each request.
    /// </summary>
    public enum ServiceLifetime
    {
        Singleton,
        Transient
    }
}
