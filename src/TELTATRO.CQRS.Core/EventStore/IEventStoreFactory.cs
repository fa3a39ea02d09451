/*
 * Creates event stores from either a tenant code and tag, asynchronously, or an explicit
 * configuration, and checks whether a tenant and tag can produce one.
 */
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;

namespace TELTATRO.CQRS.Core.EventStore;

public interface IEventStoreFactory
{
    Task<IEventStore> Create(string tenantCode, string tag, IErrorLogger errorLogger, bool tryResolveHostNameToIPv4 = true);

    IEventStore Create(EventStoreConfiguration configuration, IErrorLogger errorLogger, bool tryResolveHostNameToIPv4 = true);

    Task<bool> CanCreateEventStoreFromTenant(string tenantCode, string tag);
}
