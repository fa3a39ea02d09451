/*
 * Extends command sending with registration. Command handlers are tied to aggregate types, while
 * asynchronous and dynamic event subscribers are registered per tenant code. Registration can be
 * explicit, by scanning an assembly or an object instance, or through factories that build a
 * subscriber for each tenant code. Several of the subscriber scans take an event store tag and
 * report a bool result. SetServiceProvider and SetUnknownTenantHandler configure the dispatcher
 * itself.
 */
using System.Reflection;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.ReadModel;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.CQRS.Core.CQRS;

public interface IMessageDispatcher : ICommandSender
{
    void AddCommandHandlerFor<TCommand, TAggregate>()
        where TAggregate : Aggregate;

    /// <summary>
    /// Overload that takes a factory supplying the aggregate instance.
    /// </summary>
    void AddCommandHandlerFor<TCommand, TAggregate>(Func<TAggregate> aggregateFactory)
        where TAggregate : Aggregate;

    void AddSubscriberForAsync<TEvent>(ISubscribeToAsync<TEvent> subscriber, string? tenantCode);

    void AddDynamicSubscriberForEvent<T>(IDynamicEventSubscriber subscriber, string? tenantCode) where T : DomainEvent;

    void ClearHandlersAndSubscribers();

    [Obsolete("Use ScanAssemblyForCommandHandlers() and the new lazy subscriber APIs (SetServiceProvider + ScanAssemblyForAsyncSubscribers without IServiceCollection).")]
    void ScanAssembly(Assembly assembly, string? tenantCode);

    /// <summary>
    /// Command handler scanning receives an IServiceCollection, whereas the subscriber scans take
    /// none.
    /// </summary>
    void ScanAssemblyForCommandHandlers(Assembly assembly, IServiceCollection serviceCollection, bool isStrictMode = true);

    Task<bool> ScanAssemblyForAsyncSubscribers(Assembly assembly, string tenantCode, bool isStrictMode = true, string eventStoreTag = "");

    void ScanAssemblyForAsyncSubscribersPerTenantList(Assembly assembly, IEnumerable<string> tenantCodes, bool isStrictMode = true, string eventStoreTag = "");

    void ScanInstanceForCommandHandlers(object instance);

    void ScanInstanceForSubscribersPerTenant(object instance, string? tenantCode);

    void ScanInstanceForSubscribersPerTenantList(object instance, IEnumerable<string> tenantCodes);

    // Factory-based overload (synchronous factory): creates the instance on demand per tenant
    Task<bool> ScanInstanceForSubscribersPerTenantUsingFactory<TSubscriber>(Func<string, TSubscriber> subscriberFactory, string tenantCode, string eventStoreTag = "")
        where TSubscriber : class;

    /// <summary>
    /// The list variants take one factory for many tenant codes; the synchronous-factory list
    /// variant returns void, the async-factory one returns Task.
    /// </summary>
    void ScanInstanceForSubscribersPerTenantListUsingFactory<TSubscriber>(Func<string, TSubscriber> subscriberFactory, IEnumerable<string> tenantCodes, string eventStoreTag = "")
        where TSubscriber : class;

    // Async factory-based overload
    Task<bool> ScanInstanceForSubscribersPerTenantUsingFactory<TSubscriber>(Func<string, Task<TSubscriber>> subscriberFactory, string tenantCode, string eventStoreTag = "")
        where TSubscriber : class;

    Task ScanInstanceForSubscribersPerTenantListUsingFactory<TSubscriber>(Func<string, Task<TSubscriber>> subscriberFactory, IEnumerable<string> tenantCodes, string eventStoreTag = "")
        where TSubscriber : class;

    void SetServiceProvider(IServiceProvider serviceProvider, bool replaceExisting = false);

    void SetUnknownTenantHandler(Func<string, Task> handler);
}
