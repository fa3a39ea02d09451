using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Tenancy;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;

namespace TELTATRO.EventStore.Tests;

public class FactoryAndDispatcherTests
{
    private readonly ListErrorLogger _logger = new();
    private readonly Dictionary<string, string> _tenants = new() { ["A"] = ESEventStoreTests.NewServer(), ["B"] = ESEventStoreTests.NewServer() };

    private ESEventStoreFactory NewFactory() => new(new TenantCatalog(_tenants), new[] { typeof(Order).Assembly });

    [Fact]
    public async Task TheFactoryCreatesAStorePerTenantCachedByConnectionString()
    {
        _tenants["C"] = _tenants["A"];
        var factory = NewFactory();

        var a = await factory.Create("A", "", _logger);
        Assert.Same(a, await factory.Create("C", "", _logger));
        Assert.Same(a, factory.Create(new EventStoreConfiguration { ConnectionString = _tenants["A"] }, _logger));
        Assert.NotSame(a, await factory.Create("B", "", _logger));
        Assert.Equal(2, factory.CacheCount);
        Assert.Contains(_tenants["A"].Replace(":changeit", ""), a.AboutMe);
        Assert.True(await factory.CanCreateEventStoreFromTenant("B", ""));
        Assert.False(await factory.CanCreateEventStoreFromTenant("Z", ""));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => factory.Create("Z", "", _logger));
        Assert.Contains("No event store configuration found for tenant 'Z'", error.Message);
    }

    [Fact]
    public async Task TheMultipleTenantDispatcherUsesEachTenantsOwnStoreAndSubscribers()
    {
        var factory = NewFactory();
        var provider = new ServiceCollection().AddSingleton<Recorder>().AddSingleton<IEventStore, InMemoryEventStore>().BuildServiceProvider();
        var dispatcher = new MultipleTenantMessageDispatcher(factory, _logger, provider);
        dispatcher.AddCommandHandlerFor<PlaceOrder, Order>();
        // the catalog answers later: the scans are done when these calls return
        dispatcher.ScanAssemblyForAsyncSubscribersPerTenantList(typeof(Order).Assembly, new[] { "A", "B", "Z" });
        dispatcher.ScanInstanceForSubscribersPerTenantListUsingFactory(code => new OrderLog(provider.GetRequiredService<Recorder>()), new[] { "B" });
        var id = Guid.NewGuid();

        await dispatcher.SendCommand(new PlaceOrder { AggregateID = id, Quantity = 1 }, "A", default);
        await dispatcher.SendCommand(new PlaceOrder { AggregateID = id, Quantity = 2 }, "A", default);
        await dispatcher.SendCommand(new PlaceOrder { AggregateID = id, Quantity = 5 }, "B", default);

        var inA = await (await factory.Create("A", "", _logger)).FindEvents<Order>(id, "A", default);
        var inB = await (await factory.Create("B", "", _logger)).FindEvents<Order>(id, "B", default);
        Assert.Equal(new[] { 1, 3 }, inA.Cast<OrderPlaced>().Select(e => e.Quantity));
        Assert.Equal(new[] { 5 }, inB.Cast<OrderPlaced>().Select(e => e.Quantity));
        Assert.Empty(await new ESEventStore(_tenants["B"], new[] { typeof(Order).Assembly }, _logger).FindEvents<Order>(id, "A", default));
        Assert.Equal(new[] { "audit A 1", "audit A 3", "audit B 5", "log A 1", "log A 3", "log B 5", "log B 5" }, provider.GetRequiredService<Recorder>().Received.Order());
        Assert.Contains(_logger.Messages, m => m.Contains("Skipping 'OrderAudit' registration for tenant 'Z'"));
    }
}
