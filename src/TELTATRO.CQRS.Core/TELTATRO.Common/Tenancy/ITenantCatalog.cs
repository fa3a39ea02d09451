namespace TELTATRO.Common.Tenancy;

/// <summary>Where a tenant's event store is configured; the host hands its catalog in.</summary>
public interface ITenantCatalog
{
    /// <summary>
    /// The result is nullable, so check it, or call HasEventStoreConfiguration first.
    /// </summary>
    Task<EventStoreConfiguration?> GetEventStoreConfiguration(string tenantCode, string tag, CancellationToken cancellationToken);

    Task<bool> HasEventStoreConfiguration(string tenantCode, string tag, CancellationToken cancellationToken);
}
